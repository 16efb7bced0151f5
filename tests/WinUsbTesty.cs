/*
 * Readings over WinUSB and in service mode: Canon service mode after the switch through WPD or
 * WinUSB, a camera already in service mode, the EOS 10D, the Fujifilm service log, a Canon over
 * UsbPtp, the driver install question; and the rules under them (PTP containers through UsbPtp,
 * Remember/Recall across a new process).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LicznikMigawki.Tests {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets the stub installer copied in
    /// and then removed.
    /// </summary>
    public class WinUsbTesty : IDisposable {
        // InstallWinUsb looks beside the running executable (testhost here), as start.sh puts it beside the program.
        static readonly string Sterownik = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "driver");

        public WinUsbTesty() {
            SerwerTestowy.Uruchom();
            Directory.CreateDirectory(Sterownik);
            File.Copy(Path.Combine(SerwerTestowy.Stuby, "out", "wdi-simple.exe"), Path.Combine(Sterownik, "wdi-simple.exe"), true);
        }
        /// <summary>
        /// Deleting the driver folder leaves no installer behind for the tests that follow.
        /// </summary>
        public void Dispose() { Directory.Delete(Sterownik, true); }

        /// <summary>
        /// Joins the card title and note with a newline, so StartsWith("DONE\n") checks the title
        /// alone.
        /// </summary>
        static string Karta(MainForm f) { return Pomoc.Pole<Label>(f, "terazTyt").Text + "\n" + Pomoc.Pole<Label>(f, "note").Text; }
        // The one row of results.csv without its date and time.
        static string Wiersz() { string[] c = Pomoc.Csv(); Assert.Equal(2, c.Length); return c[1].Substring("yyyy-MM-dd HH:mm;".Length); }

        [Theory]
        [InlineData("400d-3086", "0x901F(3): 0x2001", "Canon EOS 400D;1320412345;23456;", "service memory")]
        [InlineData("400d-winusb", "Przełączenie: 0x2001", "Canon EOS 400D;1320412345;23456;", "service memory")]
        [InlineData("10d-winusb", "EOS 10D: Canon EOS 10D, licznik 41230", "Canon EOS 10D;0510203040;41230;", "service memory")]
        [InlineData("fuji-ff80", "suma @108 15050", "Fujifilm X-T3;93A12345;12840;service mode: mechanical 12840, electronic 2210, total 15050", "electronic: 2 210,  total: 15 050.")]
        [InlineData("fuji-suma", "Uwaga: suma @108 różni się", "Fujifilm X-T4;1BA54321;15320;service mode: mechanical 15320, electronic 4120, total 19800", "electronic: 4 120,  total: 19 800.")]
        [InlineData("fuji-mech", "elektroniczna @104 brak", "Fujifilm X-Pro2;52B11111;30412;service mode: mechanical 30412, electronic not recorded", "does not record electronic shutter shots")]
        [InlineData("5d2", "Brak aparatu w Windows, łączę się przez WinUSB", "Canon EOS 5D Mark II;1920304050;143877;", "property 0xD1AC")]
        public void ReadsOverWinUsbAndInServiceMode(string kamera, string wLogu, string wiersz, string karta) {
            using (MainForm f = Pomoc.Odczyt(kamera)) {
                // Wiersz also asserts that results.csv holds exactly the header and one row.
                Assert.Equal(wiersz, Wiersz());
                Assert.Contains(wLogu, Pomoc.Log(f));
                Assert.StartsWith("DONE\n", Karta(f));
                Assert.Contains(karta, Karta(f));
                // No dialog at all may have been answered.
                Assert.Empty(Pomoc.Dialogi);
            }
        }

        [Fact]
        public void ServiceModeWithNothingRememberedSaysItDoesNotKnowTheModel() {
            using (MainForm f = Pomoc.Odczyt("serwis-3086")) {
                Assert.StartsWith("SOMETHING WENT WRONG\n", Karta(f));
                Assert.Contains("in service mode, but I don't know which model", Karta(f));
                // Only the brand is written; serial, count and notes stay empty.
                Assert.Equal("Canon;;;", Wiersz());
            }
        }

        // Remember here, Recall in a new program process started as "Read another camera" starts it.
        [Fact]
        public void AfterARestartTheRememberedModelReadsTheServiceModeCamera() {
            // Nowy supplies the camera and a fresh config folder; Sprawdz runs as Main does before
            // Remember stores its value in that folder.
            Pomoc.Nowy("serwis-3086");
            Assert.True(Ochrona.Sprawdz());
            CanonDcp.Remember(0x3110);
            string exe = typeof(MainForm).Assembly.Location, wyniki = Path.Combine(Path.GetDirectoryName(exe), "results"), csv = Path.Combine(wyniki, "results.csv");
            if (Directory.Exists(wyniki)) Directory.Delete(wyniki, true);
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --auto") { UseShellExecute = false })) {
                // Waits up to 30 seconds for a data row beyond the header.
                for (int i = 0; i < 300 && !(File.Exists(csv) && File.ReadAllLines(csv).Length > 1); i++) Thread.Sleep(100);
                // The copy keeps its window open, so it is killed and awaited before the file is
                // read.
                p.Kill(); p.WaitForExit();
            }
            // The remembered value leads to the same 400D row as the 400d cases above.
            Assert.EndsWith(";Canon EOS 400D;1320412345;23456;", File.ReadAllLines(csv)[1]);
            Directory.Delete(wyniki, true);
        }

        [Theory]
        [InlineData(DialogResult.Yes, "Fujifilm X-T3;93A12345;12840;service mode: mechanical 12840, electronic 2210, total 15050", "wdi-simple: kod 0")]
        [InlineData(DialogResult.No, "Fujifilm in service mode;;;no WinUSB driver", "Run Zadig")]
        public void ServiceDeviceWithoutWinUsbAsksToInstallTheDriver(DialogResult odpowiedz, string wiersz, string dalej) {
            using (MainForm f = Pomoc.Odczyt("fuji-serwis", odpowiedz)) {
                Assert.StartsWith("Install the driver?", Pomoc.Dialogi.Single());
                // With Yes the reading goes on in service mode; with No the row holds only a
                // placeholder name and the missing-driver note.
                Assert.Equal(wiersz, Wiersz());
                // The follow-up text may appear in the log or on the card, so both are searched.
                Assert.Contains(dalej, Pomoc.Log(f) + Karta(f));
            }
        }

        [Fact]
        public void UsbPtpCarriesResponseParametersAndBothDataPhases() {
            Pomoc.Nowy("5d2");
            var log = new List<string>();
            // With 5d2 plugged in, exactly one device is listed for 0x04A9; log.Add collects
            // UsbPtp's messages.
            using (UsbPtp p = new UsbPtp(SetupApi.List(0x04A9).Single().Path, log.Add)) {
                byte[] info;
                // Read returns the response code and hands the data-in phase back through info.
                Assert.Equal(0x2001u, p.Read(0x1001, out info));
                Assert.Equal("Canon EOS 5D Mark II", Reader.ParseDeviceInfo(info)[1]);
                // EventProc with the procedure name as data out; its result comes in response parameter 1.
                Assert.Equal(0x2001u, p.Write(0x9052, Encoding.ASCII.GetBytes("GetTotalShootCount\0")));
                // LastParams holds the response parameters of the last operation, here the count
                // 143877 and 0.
                Assert.Equal(new uint[] { 143877, 0 }, p.LastParams);
                Assert.Equal(0x2005u, p.Command(0x9999));
                Assert.Empty(p.LastParams);
            }
            // Only opening the session writes to the log; Read, Write and Command log nothing.
            Assert.Equal(new[] { "OpenSession: 0x2001" }, log);
        }
    }
}
