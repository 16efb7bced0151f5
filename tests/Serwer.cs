/*
 * The Belteto server's jobs: notices at start shown as cards, the block of an old
 * version, the problem report; and the rules under them (version order, at most two cards,
 * notices held back during a reading). SerwerTestowy runs the stand-in stubs/serwer.py.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace LicznikMigawki.Tests {
    // The stand-in for the whole run, on a free loopback port. Serwer.Adres is read once per
    // process, so Uruchom must run before any window asks the server (Pomoc.Nowy).
    public static class SerwerTestowy {
        static readonly string dokument = Path.Combine(Path.GetTempPath(), "lm-serwer-" + Guid.NewGuid().ToString("N") + ".json");
        public static readonly string Zgloszenia = dokument + ".zgloszenia";
        public static readonly string Stuby = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        static Process proces;

        public static void Uruchom() {
            if (proces != null) return;
            Podaj("{}");
            ProcessStartInfo ps = new ProcessStartInfo("python3", $"\"{Stuby}/serwer.py\" 0 \"{dokument}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            ps.EnvironmentVariables["BELTETO_ZGLOSZENIA"] = Zgloszenia;
            proces = Process.Start(ps);
            // It prints its address once it listens; the rest of its output is drained.
            string adres = null;
            ManualResetEvent jest = new ManualResetEvent(false);
            proces.OutputDataReceived += (s, e) => { if (adres == null) { adres = e.Data; jest.Set(); } };
            proces.ErrorDataReceived += delegate { };
            proces.BeginOutputReadLine(); proces.BeginErrorReadLine();
            Assert.True(jest.WaitOne(10000));
            Environment.SetEnvironmentVariable("BELTETO_SERWER", adres);
            EventHandler stop = delegate { try { proces.Kill(); File.Delete(dokument); File.Delete(Zgloszenia); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += stop; AppDomain.CurrentDomain.DomainUnload += stop;
        }

        public static void Podaj(string json) { File.WriteAllText(dokument, json); }
    }

    public class SerwerBelteto : IDisposable {
        public SerwerBelteto() { SerwerTestowy.Uruchom(); }
        public void Dispose() { SerwerTestowy.Podaj("{}"); }

        static void Czekaj(Func<bool> warunek) {
            for (int i = 0; i < 1500 && !warunek(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        static List<Karta> Karty(MainForm f) { return Pomoc.Pole<List<Karta>>(f, "banery"); }
        static string[] Tytuly(MainForm f) { return Karty(f).Select(b => b.Controls["t"].Text).ToArray(); }
        static string Plik(string n) { return File.ReadAllText(Path.Combine(SerwerTestowy.Stuby, n)); }

        // Starts the program with the stand-in serving this document and waits for its cards.
        static MainForm Okno(string json) {
            SerwerTestowy.Podaj(json);
            MainForm f = Pomoc.Okno();
            Czekaj(() => Tytuly(f).Length > 0);
            return f;
        }

        [Fact]
        public void NoticesAtStartAreCardsAndTheCloseMarkRemovesOne() {
            using (MainForm f = Okno(Plik("komunikaty.json"))) {
                // An update above 0.9.5 and two notices: the update card and the first notice.
                Assert.Equal(new[] { "NEW VERSION 0.9.7 IS AVAILABLE", "CANON OVER USB" }, Tytuly(f));
                Assert.All(Karty(f), b => Assert.NotNull(b.Controls["b"]));
                Karta k = Karty(f)[0];
                Pomoc.Wywolaj(k.Controls["x"], "OnClick", EventArgs.Empty);
                Assert.Equal(new[] { "CANON OVER USB" }, Tytuly(f));
                Assert.True(k.IsDisposed);
            }
        }

        [Fact]
        public void ABlockClosesTheProgramAndRefusesTheNextStart() {
            SerwerTestowy.Podaj(Plik("blokada.json"));
            using (MainForm f = Pomoc.Okno()) {
                Czekaj(() => Pomoc.Dialogi.Count > 0);
                Assert.False(f.Visible);
            }
            Assert.False(Ochrona.Sprawdz());
            Assert.Equal(2, Pomoc.Dialogi.Count(d => d.StartsWith("This version has expired") && d.Contains("out of date")));
        }

        [Fact]
        public void AReportIsSentWithItsDataAndTheDialogSaysSo() {
            using (MainForm f = Pomoc.Okno()) {
                string opis = "No count " + Guid.NewGuid().ToString("N"), dane = null, stan = null;
                // Pomoc's closer waits while this timer fills the dialog and clicks Send.
                Timer zamykacz = Pomoc.Pole<Timer>(typeof(Pomoc), "zamykacz"), t = new Timer { Interval = 10 };
                t.Tick += delegate {
                    OknoZgloszenia z = Application.OpenForms.OfType<OknoZgloszenia>().FirstOrDefault();
                    if (z == null) return;
                    t.Stop();
                    TextBox[] pola = z.Controls.OfType<TextBox>().ToArray();
                    dane = pola[2].Text; pola[0].Text = opis; pola[1].Text = "ja@example.com";
                    z.Controls.OfType<Przycisk>().First(p => p.Text == "Send").PerformClick();
                    stan = z.Controls.OfType<Label>().Last().Text;
                    z.Close();
                };
                zamykacz.Stop(); t.Start();
                try { Pomoc.Pole<Przycisk>(f, "zglos").PerformClick(); } finally { t.Dispose(); zamykacz.Start(); }
                Assert.StartsWith("Aparat: ", dane);
                Assert.Equal("Sent. Thank you!", stan);
                string w = File.ReadAllText(SerwerTestowy.Zgloszenia);
                Assert.Contains("wariant: EN legacy\nemail: ja@example.com\nopis: " + opis + "\ndane: Aparat: \nNumer seryjny: ", w.Replace("\r", string.Empty));
            }
        }

        [Theory]
        [InlineData("0.9.5", "0.10", -1)]
        [InlineData("0.9.10", "0.9.9", 1)]
        [InlineData("0.9.5", "0.9.5", 0)]
        [InlineData("0.9.5", "0.9.5.0", 0)]
        public void VersionsCompareNumericallyPartByPart(string a, string b, int znak) {
            Assert.Equal(znak, Math.Sign(Wersja.Porownaj(a, b)));
        }

        [Fact]
        public void AtMostTwoCardsAndNoUpdateCardForTheRunningVersion() {
            using (MainForm f = Okno("{\"Najnowsza\":\"0.9.5\",\"Lista\":[{\"Tytul\":\"A\"},{\"Tytul\":\"B\"},{\"Tytul\":\"C\"}]}"))
                Assert.Equal(new[] { "A", "B" }, Tytuly(f));
        }

        [Fact]
        public void ANoticeArrivingDuringAReadingIsShownAfterIt() {
            using (MainForm f = Okno(Plik("komunikaty.json"))) {
                string[] wTrakcie = null;
                Serwer.Odpowiedz o = new Serwer.Odpowiedz { Lista = { new Komunikat { Tytul = "Later", Tekst = "t" } } };
                // Posted now, it is handled by the first DoEvents inside the reading.
                f.BeginInvoke((Action)(() => { Pomoc.Wywolaj(f, "Komunikaty", o); wTrakcie = Tytuly(f); }));
                Pomoc.Czytaj(f);
                Assert.Equal(2, wTrakcie.Length);
                Assert.Equal(new[] { "LATER" }, Tytuly(f));
            }
        }
    }
}
