/*
 * Readings through the Windows camera driver with the stand-ins of stubs/ loaded as
 * stubs/start.sh loads them: each camera of stubs/kamery.txt read by a click on "Read shutter
 * count", and the rules these readings rest on (device info, event records).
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
    public class StandinsWpd {
        /// <summary>
        /// Reads the Text of any private control field of MainForm by its field name, so each
        /// assertion names the field it checks.
        /// </summary>
        static string Tekst(MainForm f, string pole) { return Pomoc.Pole<Control>(f, pole).Text; }

        // The serial comes from 0xD1AF (r6, r5, r), CSC 6 (80d), CAMINFODATA (5d4) or the device info (6d, below).
        [Theory]
        [InlineData("r6", "048213", "Canon EOS R6;083021001234;48213;", "(property 0xD1AC).", "RequestDevicePropValue(0xD1AC): 0x2001", "Shutter wear: low · 16% of approx. 300 000 (manufacturer data)")]
        [InlineData("r5", "≤ 31 000", "Canon EOS R5;032021004567;<=31000;electronic 5742", "at most 31 000 shots (Canon reports it in steps of 1000). Electronic shutter: 5 742. Total: 36 742.", "0xD167 [16] 10-00-00-00", "of approx. 500 000")]
        [InlineData("r", "061527", "Canon EOS R;023021000456;61527;", "(property 0xD167).", "0xD167 [4] 57-F0-00-00", "of approx. 200 000")]
        [InlineData("80d", "027514", "Canon EOS 80D;053021007788;27514;memory 0x1015", "from the camera memory", "Licznik z 0x1015: 27514", "of approx. 100 000")]
        [InlineData("5d4", "096302", "Canon EOS 5D Mark IV;012021002345;96302;GetTotalShootCount", "(service routine GetTotalShootCount).", "<Serial>012021002345</Serial>", "of approx. 150 000")]
        [InlineData("m11", "008351", "Leica M11;5432101;8351;firmware 2.1.0", "(Leica statistics).", "\"ShutterCount\":8351", null)]
        public void ReadingEndsInCountSerialRowAndLog(string kamera, string cyfry, string wiersz, string uwaga, string log, string zuzycie) {
            using (MainForm f = Pomoc.Odczyt(kamera)) {
                // wiersz holds camera;serial;count;notes, which is the tail of the CSV row; for
                // r6, w[0] is "Canon EOS R6" and w[1] is "083021001234".
                string[] w = wiersz.Split(';');
                Assert.Equal(cyfry, Tekst(f, "digits"));
                Assert.Equal("Camera: " + w[0] + "\nSerial number: " + w[1], Tekst(f, "facts"));
                Assert.Contains("DONE", Tekst(f, "terazTyt"));
                Assert.Contains(uwaga, Tekst(f, "note"));
                // Row 0 is the header and each row starts with the date, so only the part after a
                // separator is compared.
                Assert.EndsWith(";" + wiersz, Pomoc.Csv()[1]);
                Assert.Contains(log, Pomoc.Log(f));
                // The wear bar must be hidden exactly when no wear text is expected, as in the m11
                // case.
                Assert.Equal(zuzycie != null, Pomoc.Pole<Control>(f, "pasek").Visible);
                if (zuzycie != null) Assert.Contains(zuzycie, Tekst(f, "zuzycie"));
            }
        }

        [Fact]
        public void CanonThatDropsTheConnectionGetsTheHelpAfterSaving() {
            using (MainForm f = Pomoc.Odczyt("6d")) {
                Assert.EndsWith(";Canon EOS 6D;2931004567;;camera dropped the connection", Pomoc.Csv()[1]);
                Assert.Contains("The camera dropped the connection when asked for the count.", Tekst(f, "note"));
                Assert.Contains("RequestDevicePropValue(0xD1AC): Polecenie WPD 12: błąd 0x8007001F", Pomoc.Log(f));
                // Single also proves that exactly one modal dialog was answered; its recorded text
                // begins with the dialog title.
                Assert.StartsWith("Camera connection lost", Pomoc.Dialogi.Single());
            }
        }

        [Fact]
        public void FujifilmReadsD154ThenExplainsTheElectronicShutter() {
            using (MainForm f = Pomoc.Odczyt("xt3")) {
                Assert.Equal("012840", Tekst(f, "digits"));
                Assert.EndsWith(";Fujifilm X-T3;93A12345;12840;mechanical shutter, firmware 4.01", Pomoc.Csv()[1]);
                Assert.Contains("Mechanical shutter count read from the camera.", Tekst(f, "note"));
                Button es = Pomoc.Pole<Button>(f, "fujiEs");
                Assert.True(es.Visible);
                // The explanation opens as a modal dialog, which Pomoc's closing timer records and
                // closes.
                es.PerformClick();
                Assert.StartsWith("Fujifilm electronic shutter", Pomoc.Dialogi.Single());
            }
        }

        [Fact]
        public void LeicaOtherThanM11GetsItsMessage() {
            using (MainForm f = Pomoc.Odczyt("sl")) {
                Assert.EndsWith(";Leica SL (Typ 601);4876543;;unsupported Leica", Pomoc.Csv()[1]);
                Assert.Contains("For now I can only read the Leica M11", Tekst(f, "note"));
                // The log must not show the session call, so an unsupported Leica model stops
                // before any Leica session is tried.
                Assert.DoesNotContain("LEOpenLESession", Pomoc.Log(f));
            }
        }

        [Fact]
        public void CanonWithoutADriverGetsTheDriverHint() {
            using (MainForm f = Pomoc.Odczyt("7d")) {
                Assert.Contains("I can see a Canon device, but Windows has no driver for it. See README.txt (Zadig).", Tekst(f, "note"));
                Assert.Contains("SOMETHING WENT WRONG", Tekst(f, "terazTyt"));
                // With no driver only the brand is known, so serial, count and notes stay empty.
                Assert.EndsWith(";Canon;;;", Pomoc.Csv()[1]);
                Assert.DoesNotContain("Urządzenie:", Pomoc.Log(f));
            }
        }

        [Fact]
        public void ReadAnotherCameraStartsACopyWithAutoThatReadsAtOnce() {
            using (MainForm f = Pomoc.Odczyt("r6"))
                Assert.Equal("Read another camera", Pomoc.Pole<Button>(f, "go").Text);
            // The copy the click starts (the program with --auto), with the same camera plugged in.
            string exe = typeof(MainForm).Assembly.Location, csv = Path.Combine(Path.GetDirectoryName(exe), "results", "results.csv");
            // Deleting the file first makes the wait below end only on the copy's own row, not on
            // the row the window just wrote.
            File.Delete(csv);
            // The copy gets the KAMERA and config variables that Pomoc.Nowy set, because a process
            // started without the shell inherits this process's environment; it keeps running, so
            // it is killed at the end.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --auto") { UseShellExecute = false }))
                try {
                    // Polls every 100 ms for up to 30 seconds.
                    for (int i = 0; i < 300 && !File.Exists(csv); i++) Thread.Sleep(100);
                    Assert.EndsWith(";Canon EOS R6;083021001234;48213;", File.ReadAllLines(csv)[1]);
                } finally { p.Kill(); }
        }

        /// <summary>
        /// Builds a device info block in the layout the parser reads; a naglowek above zero
        /// prepends a 12-byte container header with length 0, type 2, code 0x1001 and transaction
        /// 1.
        /// </summary>
        static byte[] DeviceInfo(int naglowek, string producent) {
            var b = new List<byte>();
            // Writes v little-endian in n bytes, so liczba(0x1001, 2) gives 01 10.
            Action<uint, int> liczba = (v, n) => { for (int i = 0; i < n; i++) b.Add((byte)(v >> 8 * i)); };
            // A string is one count byte of UTF-16 units including the terminator, then each unit
            // in two bytes; "1.8.1" becomes 6 followed by 12 bytes.
            Action<string> napis = s => { b.Add((byte)(s.Length + 1)); foreach (char c in s + "\0") liczba(c, 2); };
            if (naglowek > 0) { liczba(0, 4); liczba(2, 2); liczba(0x1001, 2); liczba(1, 4); }   // USB container header
            liczba(100, 2); liczba(11, 4); liczba(100, 2); napis("microsoft.com: 1.0"); liczba(0, 2);
            // Five arrays, each a count of 1 and one 16-bit code, sit between the functional mode
            // and the strings, and the parser must walk past them.
            for (int i = 0; i < 5; i++) { liczba(1, 4); liczba(0x1001, 2); }
            // Manufacturer, model, version and serial come last, in the order ParseDeviceInfo
            // returns them.
            napis(producent); napis("Canon EOS R6"); napis("1.8.1"); napis("00000000000012AB");
            return b.ToArray();
        }

        [Theory]
        [InlineData(0)]
        [InlineData(12)]
        public void DeviceInfoIsReadWithOrWithoutAContainerHeader(int naglowek) {
            // The bare block and the block behind the header must both parse to the same four
            // strings.
            Assert.Equal(new[] { "Canon Inc.", "Canon EOS R6", "1.8.1", "00000000000012AB" }, Reader.ParseDeviceInfo(DeviceInfo(naglowek, "Canon Inc.")));
            // The same block with the manufacturer "Nikon" must give null instead of strings.
            Assert.Null(Reader.ParseDeviceInfo(DeviceInfo(naglowek, "Nikon")));
        }

        [Fact]
        public void EventRecordsKeepTheLastC189ValueUpToTheEnd() {
            // Each record is a run of 32-bit little-endian words: its byte length, the event code,
            // then for 0xC189 the property code and the remaining bytes as its value.
            var b = new List<byte>();
            Action<uint[]> rekord = w => { foreach (uint v in w) b.AddRange(BitConverter.GetBytes(v)); };
            // At 16 bytes the record has four words, so the value of 0xD1AC is the single word
            // 1000.
            rekord(new uint[] { 16, 0xC189, 0xD1AC, 1000 });
            rekord(new uint[] { 12, 0xC18A, 0xD1AC });          // another event type: walked, not kept
            rekord(new uint[] { 16, 0xC189, 0xD1AC, 2000 });    // a later value replaces the first
            // At 20 bytes the record leaves two words, so 0xD167 keeps an 8-byte value.
            rekord(new uint[] { 20, 0xC189, 0xD167, 7, 8 });
            rekord(new uint[] { 8, 0 });                        // end of the queue
            // This record sits after the end record, so it must never be read.
            rekord(new uint[] { 16, 0xC189, 0xD1AF, 5 });
            var p = new Dictionary<uint, byte[]>();
            // Four records are walked before the end record, and that count includes the other
            // event type.
            Assert.Equal(4, Reader.ParseEvents(b.ToArray(), p));
            // The value is 2000 and not 1000 because the later record overwrites the key.
            Assert.Equal(2000u, BitConverter.ToUInt32(p[0xD1AC], 0));
            Assert.Equal(new byte[] { 7, 0, 0, 0, 8, 0, 0, 0 }, p[0xD167]);
            Assert.False(p.ContainsKey(0xD1AF));
            // a record running past the data ends the walk
            Assert.Equal(0, Reader.ParseEvents(b.Take(12).ToArray(), p));
        }
    }
}
