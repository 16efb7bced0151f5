/*
 * Decides at startup whether this build may run, combining a fixed build date with a first-launch
 * time kept in a per-user state file. Sprawdz loads the state through Wczytaj, moves the latest
 * observed time forward, saves it with Zapisz and compares it with the earlier of two limits,
 * setting WaznaDo on the way. Zablokuj writes a lasting block flag through the same file. Both
 * paths end in the modal dialog built by Okno when the build may not run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LicznikMigawki
{
    /// <summary>
    /// Ograniczenie ważności wersji programu. Kompilacja zawiera datę,
    /// której nie da się zmienić bez ponownej kompilacji. Wersja działa
    /// przez Dni dni od pierwszego uruchomienia, lecz nie dłużej niż
    /// MaksOdKompilacji dni od daty kompilacji. Po upływie ważności start
    /// programu pokazuje okno z prośbą o pobranie nowej wersji.
    /// </summary>
    internal static class Ochrona
    {
        // Data kompilacji tej wersji.
        private const string DataKompilacji = "2026-11-14";
        /// <summary>
        /// Days allowed from the date of the first recorded launch.
        /// </summary>
        private const int Dni = 30;
        // Drugie ograniczenie: wersja działa najwyżej 60 dni od daty kompilacji.
        private const int MaksOdKompilacji = 60;
        /// <summary>
        /// Inserted into both dialog messages and the dialog's button caption.
        /// </summary>
        private const string Domena = "belteto.pro";

        /// <summary>Data ostatniego dnia, w którym ta wersja jeszcze działa; pusta, gdy nie sprawdzono ważności lub data kompilacji jest nieczytelna.</summary>
        public static DateTime? WaznaDo;

        // Stan programu: pierwsze uruchomienie i najpóźniejsza zaobserwowana
        // godzina. Nieczytelny plik stanu zaczyna liczenie od nowa.
        private static DateTime pierwsze, ostatnie;
        /// <summary>
        /// Once written as set, it stays set until the state file can no longer be read.
        /// </summary>
        private static bool blokada;

        /// <summary>
        /// Always returns the second argument, so every message is shown in English.
        /// </summary>
        private static string L(string pl, string en) { return en; }

        private static string PlikStanu()
        {
            string kat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belteto");
            // Failures are ignored, so a later write may fail silently in Zapisz.
            try { Directory.CreateDirectory(kat); } catch { }
            return Path.Combine(kat, "lm-0.9.5.dat");
        }

        /// <summary>
        /// XOR undoes itself, so the same call both encodes values for Zapisz and decodes them in
        /// Wczytaj.
        /// </summary>
        private static long Szyfr(long v) { return v ^ 99342898998221L; }

        private static bool Wczytaj()
        {
            try
            {
                // Expects up to three numbers separated by '|': first launch, latest time seen and
                // the block flag.
                string[] linie = File.ReadAllText(PlikStanu()).Trim().Split('|');
                // A missing file, a bad number or ticks outside the DateTime range all throw, so
                // the method returns false.
                pierwsze = new DateTime(Szyfr(Convert.ToInt64(linie[0])), DateTimeKind.Local);
                ostatnie = new DateTime(Szyfr(Convert.ToInt64(linie[1])), DateTimeKind.Local);
                // A file with only two fields reads as not blocked.
                blokada = (linie.Length > 2) && Szyfr(Convert.ToInt64(linie[2])) == 1;
                return true;
            }
            catch { return false; }
        }

        private static void Zapisz()
        {
            try { File.WriteAllText(PlikStanu(), Szyfr(pierwsze.Ticks) + "|" + Szyfr(ostatnie.Ticks) + "|" + Szyfr(blokada ? 1 : 0)); }
            catch { }
        }

        /// <returns>true — program może działać; false — ta wersja straciła ważność lub została zablokowana</returns>
        public static bool Sprawdz()
        {
            DateTime kompiluj;
            if (!DateTime.TryParseExact(DataKompilacji, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out kompiluj))
                return true;
            DateTime teraz = DateTime.Now;
            // An unreadable or missing file restarts the count from now and clears the block.
            if (!Wczytaj()) { pierwsze = teraz; ostatnie = teraz; blokada = false; }
            // The stored time only moves forward, so setting the clock back does not bring back
            // days already used.
            if (teraz > ostatnie) ostatnie = teraz;
            if (pierwsze > ostatnie) pierwsze = ostatnie;
            // Saved before the verdict so the new latest time is kept even when the build has
            // expired.
            Zapisz();
            // Example: first launch ten days after the build date gives 40 days after it from the
            // launch and 60 from the build, so WaznaDo is 40 days after the build date.
            DateTime odStartu = pierwsze.Date.AddDays(Dni), odKompilacji = kompiluj.Date.AddDays(MaksOdKompilacji);
            WaznaDo = odStartu < odKompilacji ? odStartu : odKompilacji;
            if (blokada) { Okno(false); return false; }
            // The comparison is inclusive, so the program still runs on the WaznaDo day itself.
            if (ostatnie.Date <= WaznaDo) return true;
            Okno(true);
            return false;
        }

        /// <summary>Ustawia blokadę tej wersji i pokazuje okno z informacją.</summary>
        public static void Zablokuj()
        {
            // A readable file keeps its existing times; only the flag changes.
            if (!Wczytaj()) pierwsze = ostatnie = DateTime.Now;
            blokada = true;
            Zapisz();
            Okno(false);
        }

        private static void Okno(bool wygasla)
        {
            string tekst = wygasla
                ? L("Każda wersja programu działa 30 dni od pierwszego uruchomienia. Pobierz aktualną wersję ze strony " + Domena + ", to zajmie minutę.",
                    "Each version of the program works for 30 days from its first launch. Download the current version from " + Domena + ", it takes a minute.")
                : L("Ta wersja programu jest już nieaktualna. Pobierz nową wersję ze strony " + Domena + ", to zajmie minutę.",
                    "This version of the program is out of date. Download the new version from " + Domena + ", it takes a minute.");
            using (OknoInfo okno = new OknoInfo(L("Ta wersja straciła ważność", "This version has expired"), tekst,
                L("Otwórz ", "Open ") + Domena, "https://belteto.pro/shutter-count/canon-usb.html"))
                okno.ShowDialog();
        }
    }
}
