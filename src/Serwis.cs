/*
 * Reads cameras in their service USB modes over WinUSB. Each read is one exchange: the program
 * writes a 4-byte request to the bulk OUT pipe, the u32 little-endian code of the exchange (the
 * service device's PID), and reads one answer of at least a fixed size from bulk IN. In the answers
 * numbers are u32 little-endian and texts ASCII padded with zero bytes:
 *   CanonDcp, 04A9:3086, request 0x00003086, answer 24 B: count @0, serial @4 (20 B).
 *   Canon10D, 04A9:3083, request 0x00003083, answer 56 B: count @0, serial @4 (20 B), model @24
 *     (32 B, with the brand, e.g. "Canon EOS 10D"; empty when unknown).
 *   FujiService, 04CB:FF80, request 0x0000FF80, the service log, 112 B: model @0 (32 B), serial
 *     @32 (32 B), bytes 64-99 zero, mechanical count @100, electronic count @104 and total @108,
 *     each 0xFFFFFFFF when the model keeps no such count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LicznikMigawki {
    internal static class Serwis {
        public static byte[] Zapytaj(WinUsb u, uint kod, int min, Action<string> log) {
            u.Write(BitConverter.GetBytes(kod));
            byte[] b = new byte[512];
            int n = u.Read(b);
            log("Żądanie serwisowe 0x" + kod.ToString("X4") + ": " + n + " B: " + BitConverter.ToString(b, 0, n));
            if (n < min) throw new PtpError("odpowiedź serwisowa 0x" + kod.ToString("X4") + " za krótka (" + n + " B, potrzeba " + min + ")");
            return b;
        }

        public static string Tekst(byte[] b, int ofs, int len) { return Encoding.ASCII.GetString(b, ofs, len).Split('\0')[0].Trim(); }
    }

    internal static class CanonDcp {
        internal class Model {
            public string Name;
            // Switch901F: PTP 0x901F(3), after which the camera disconnects; otherwise 0x91FE with
            // the SetUSBToDCPMode string, with the FA_ prefix when Fa is set.
            public bool Switch901F, Fa;
            public Model(string name, bool switch901F, bool fa) { Name = name; Switch901F = switch901F; Fa = fa; }
        }

        // PIDs from Debian's usb.ids and libgphoto2's camera list (30D and 1D Mark III are only in the latter).
        static readonly Model E350 = new Model("Canon EOS 350D", true, false);
        public static readonly Dictionary<ushort, Model> Models = new Dictionary<ushort, Model> {
            { 0x3113, new Model("Canon EOS 30D", false, false) },
            { 0x30EE, E350 }, { 0x30EF, E350 },
            { 0x3110, new Model("Canon EOS 400D", true, false) },
            { 0x3147, new Model("Canon EOS-1D Mark III", false, true) },
        };

        static string Plik() {
            string kat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belteto");
            Directory.CreateDirectory(kat);
            return Path.Combine(kat, "tryb-serwisowy.txt");
        }

        /// <summary>Zapamiętuje PID przełączanego modelu (aparat w trybie serwisowym ma PID 0x3086).</summary>
        public static void Remember(ushort pid) { File.WriteAllText(Plik(), pid.ToString("X4")); }

        /// <summary>Null when no model was remembered or the file holds no known PID.</summary>
        public static Model Recall() {
            try { return Models[Convert.ToUInt16(File.ReadAllText(Plik()).Trim(), 16)]; } catch (Exception) { return null; }
        }

        public static uint Read(WinUsb u, Model m, Action<string> log, out string sn) {
            byte[] b = Serwis.Zapytaj(u, 0x3086, 24, log);
            uint n = BitConverter.ToUInt32(b, 0);
            sn = Serwis.Tekst(b, 4, 20);
            log(m.Name + " (tryb serwisowy): licznik " + n + ", SN " + sn);
            return n;
        }
    }

    internal static class Canon10D {
        public static uint Read(WinUsb u, Action<string> log, out string model, out string sn) {
            byte[] b = Serwis.Zapytaj(u, 0x3083, 56, log);
            uint n = BitConverter.ToUInt32(b, 0);
            sn = Serwis.Tekst(b, 4, 20);
            model = Serwis.Tekst(b, 24, 32);
            log("EOS 10D: " + model + ", licznik " + n + ", SN " + sn);
            return n;
        }
    }

    internal static class FujiService {
        internal class Result {
            public string Model, Serial;
            public uint Mech;
            public uint? Elec, Total;
            public bool TotalChecked;
        }

        static uint? Pole(byte[] b, int ofs) { uint v = BitConverter.ToUInt32(b, ofs); return v == 0xFFFFFFFF ? (uint?)null : v; }

        public static Result Read(WinUsb u, Action<string> log) {
            byte[] b = Serwis.Zapytaj(u, 0xFF80, 112, log);
            var r = new Result { Model = Serwis.Tekst(b, 0, 32), Serial = Serwis.Tekst(b, 32, 32), Mech = BitConverter.ToUInt32(b, 100), Elec = Pole(b, 104), Total = Pole(b, 108) };
            r.TotalChecked = r.Elec != null && r.Total == r.Mech + r.Elec;
            log("Dziennik: " + r.Model + " | SN " + r.Serial + " | mechaniczna @100 " + r.Mech + " | elektroniczna @104 " + (r.Elec == null ? "brak" : r.Elec.ToString()) + " | suma @108 " + (r.Total == null ? "brak" : r.Total.ToString()));
            return r;
        }
    }
}
