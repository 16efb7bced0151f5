/*
 * Talks to the Belteto server: Pobierz fetches the notices document off the UI thread and hands
 * back the parsed answer (or null on any failure); the problem report goes to the same address.
 * Wersja compares dotted version numbers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace LicznikMigawki {
    // Komunikat z serwera; brakujące pola zostają puste.
    internal class Komunikat {
        public string Rodzaj = string.Empty, Tytul = string.Empty, Tekst = string.Empty, Link = string.Empty, Przycisk = string.Empty;
    }

    internal static class Serwer {
        /// <summary>
        /// The one server setting: the product's address unless BELTETO_SERWER names another.
        /// </summary>
        public static readonly string Adres = Environment.GetEnvironmentVariable("BELTETO_SERWER") ?? "https://belteto.pro/shutter-count/api/";

        internal class Odpowiedz {
            public string Blokada = string.Empty, Najnowsza = string.Empty, Pobieranie = string.Empty;
            public List<Komunikat> Lista = new List<Komunikat>();
        }

        /// <summary>Pobiera komunikaty w tle; wynik null przy każdym błędzie.</summary>
        public static void Pobierz(Action<Odpowiedz> gotowe) {
            ThreadPool.QueueUserWorkItem(delegate {
                Odpowiedz o = null;
                try {
                    using (WebClient w = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                        o = new JavaScriptSerializer().Deserialize<Odpowiedz>(w.DownloadString(Adres + "komunikaty"));
                    if (o.Lista == null) o.Lista = new List<Komunikat>();
                } catch { o = null; }
                gotowe(o);
            });
        }
    }

    internal static class Wersja {
        /// <summary>Porównuje wersje liczbowo część po części: "0.9.5" &lt; "0.10"; brakująca część to 0.</summary>
        public static int Porownaj(string a, string b) {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int u = 0, v = 0;
                if (i < x.Length) int.TryParse(x[i], out u);
                if (i < y.Length) int.TryParse(y[i], out v);
                if (u != v) return u.CompareTo(v);
            }
            return 0;
        }
    }
}
