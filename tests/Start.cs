/*
 * The start and the window's own jobs: validity shown, an expired build refused, brand
 * tips, the technical-details toggle, and Save of a reading.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LicznikMigawki.Tests {
    /// <summary>
    /// Each test starts from Pomoc's fresh config folder, so Ochrona sees a first start unless the
    /// test changes its fields.
    /// </summary>
    public class Start {
        [Fact]
        public void FreshStartShowsVersionAndValidity() {
            using (MainForm f = Pomoc.Okno()) {
                DateTime do_ = Ochrona.WaznaDo.Value;
                // The expiry is the earlier of today plus 30 days and a fixed cut-off; away from
                // that cut-off it is today plus 30.
                Assert.Equal(DateTime.Today.AddDays(30) < new DateTime(2027, 1, 13) ? DateTime.Today.AddDays(30) : new DateTime(2027, 1, 13), do_);
                string w = Pomoc.Pole<Label>(f, "wersjaLbl").Text;
                Assert.Contains("version 0.9.5", w);
                // With more than 5 days left, the label names the end date; otherwise it says
                // "valid for". With 30 days left it shows "valid until" and the date as
                // dd.MM.yyyy.
                Assert.Contains((do_ - DateTime.Today).TotalDays > 5 ? "valid until " + do_.ToString("dd.MM.yyyy") : "valid for", w);
                Assert.Contains("WHAT NOW?", Pomoc.Pole<Label>(f, "terazTyt").Text);
            }
        }

        // The state file is written by Ochrona's own Zapisz; the latest time seen only moves forward,
        // so a clock set back (the last case) does not bring back used days.
        [Theory]
        [InlineData(-31, 0, false)]
        [InlineData(-29, 0, true)]
        [InlineData(0, 61, false)]
        public void ValidityCountsFromTheFirstStartAndTheLatestTimeSeen(int pierwszy, int ostatni, bool dziala) {
            Pomoc.Nowy();
            // The first Sprawdz sets up Ochrona's state; the fields below then overwrite it by
            // reflection, and Zapisz persists them before the second check.
            Assert.True(Ochrona.Sprawdz());
            // A pierwszy of -31 is past the 30 days and is refused, while -29 is inside and runs;
            // with ostatnie 61 days ahead the check is expected to refuse even though the first
            // start is today.
            Pomoc.Ustaw(typeof(Ochrona), "pierwsze", DateTime.Now.AddDays(pierwszy));
            Pomoc.Ustaw(typeof(Ochrona), "ostatnie", DateTime.Now.AddDays(ostatni));
            Pomoc.Wywolaj(typeof(Ochrona), "Zapisz");
            Assert.Equal(dziala, Ochrona.Sprawdz());
            // A refusal answers exactly one expiry dialog; Nowy cleared the list, so dialogs from
            // earlier tests are not counted.
            Assert.Equal(dziala ? 0 : 1, Pomoc.Dialogi.Count(d => d.StartsWith("This version has expired") && d.Contains("30 days from its first launch")));
        }

        [Theory]
        [InlineData(0, "Turn off Wi-Fi in the camera menu.")]
        [InlineData(1, "USB Tether Shooting Auto")]
        [InlineData(2, "Close Leica FOTOS and Lightroom.")]
        public void BrandButtonsPutTheirTipsInStep1(int marka, string rada) {
            using (MainForm f = Pomoc.Okno()) {
                // The buttons in marki are taken by index 0, 1 and 2; a click must add that
                // brand's tip to the step-1 controls and store the index in marka.
                Pomoc.Pole<System.Collections.Generic.List<Przycisk>>(f, "marki")[marka].PerformClick();
                var punkty = Pomoc.Pole<System.Collections.Generic.List<Control>>(f, "punkty");
                Assert.Contains(punkty, c => c.Text.Contains(rada));
                Assert.Equal(marka, Pomoc.Pole<int>(f, "marka"));
            }
        }

        [Fact]
        public void TechnicalDetailsShowsAndHidesTheLog() {
            using (MainForm f = Pomoc.Okno()) {
                LinkLabel l = Pomoc.Pole<LinkLabel>(f, "szczegoly");
                TextBox log = Pomoc.Pole<TextBox>(f, "logBox");
                // OnLinkClicked is invoked by reflection on the first link in place of a mouse
                // click; the two calls open the log and then close it.
                Pomoc.Wywolaj(l, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links[0]));
                Assert.True(log.Visible);
                Assert.StartsWith("▾", l.Text);
                Pomoc.Wywolaj(l, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links[0]));
                Assert.False(log.Visible);
            }
        }

        /// <summary>
        /// Worked cases: "&lt;=1000" of 400 000 shows "&lt;1%"; 60000 of 100 000 shows 60% and
        /// "medium"; 100001 shows 100% and "above typical life"; "EOS R5" without its brand shows
        /// no bar.
        /// </summary>
        [Theory]
        [InlineData("Canon EOS R6 Mark II", "<=1000", "Shutter wear: low · <1% of approx. 400 000 (manufacturer data)")]
        [InlineData("FUJIFILM X-T30 II", "60000", "Shutter wear: medium · 60% of approx. 100 000 (estimate)")]
        [InlineData("Canon EOS R8", "100001", "Shutter wear: above typical life · 100% of approx. 100 000 (estimate)")]
        [InlineData("Canon EOS R6", "0", "Shutter wear: low · 0% of approx. 300 000 (manufacturer data)")]
        [InlineData("EOS R5", "1000", null)]
        public void WearIsShownAgainstTheRatedLifeOfAModelNamedWithItsBrand(string model, string wynik, string zuzycie) {
            using (MainForm f = Pomoc.Okno()) {
                // Setting model and result directly and then calling PoOdczycie checks the wear
                // text without any camera.
                Pomoc.Ustaw(f, "model", model);
                Pomoc.Ustaw(f, "result", wynik);
                Pomoc.Wywolaj(f, "PoOdczycie");
                Assert.Equal(zuzycie != null, Pomoc.Pole<PasekZuzycia>(f, "pasek").Visible);
                if (zuzycie != null) Assert.Equal(zuzycie, Pomoc.Pole<Label>(f, "zuzycie").Text);
            }
        }

        [Fact]
        public void SaveWritesOneRowUnderOneHeaderAndALog() {
            using (MainForm f = Pomoc.Okno()) {
                // No KAMERA is set, so the click finds no camera; Run then makes a second pass.
                Pomoc.Czytaj(f);
                Pomoc.Wywolaj(f, "Run");
                string[] csv = Pomoc.Csv();
                // The header may begin with a byte order mark, so it is trimmed before comparing.
                Assert.Equal("date;camera;serial number;shutter count;notes", csv[0].TrimStart('\uFEFF'));
                // Two passes leave the header once and two rows, so a later write appends without
                // adding a second header.
                Assert.Equal(3, csv.Length);
                Assert.Equal(1, csv.Count(r => r.StartsWith("date;") || r.StartsWith("\uFEFFdate;")));
                Assert.EndsWith(";;;;", csv[1]);
                string[] logi = Directory.GetFiles(Path.Combine(Pomoc.Wyniki, "logs"));
                Assert.NotEmpty(logi);
                // Log file names are eight digits, a dash, six digits and " reading.txt".
                Assert.All(logi, l => Assert.Matches(@"^\d{8}-\d{6} reading\.txt$", Path.GetFileName(l)));
                Assert.Contains("NO CAMERA FOUND", Pomoc.Pole<Label>(f, "terazTyt").Text);
            }
        }
    }
}
