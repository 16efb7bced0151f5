/*
 * PTP over WinUSB in the containers of the USB Still Image class (PIMA 15740): every container is
 * u32 length (header included), u16 type (1 command, 2 data, 3 response), u16 operation or
 * response code, u32 transaction id, then the u32 parameters or the data, all little-endian.
 * Cmd sends the command and, when data is given, one data container with the same code and id,
 * then reads containers (each over as many bulk reads as its length needs): the camera's data
 * container when it sends one, then the response. UsbPtp is Reader's IPtp over it, as Wpd over WPD.
 */
using System;
using System.IO;

namespace LicznikMigawki {
    internal static class PtpWinUsb {
        static uint tid;
        /// <summary>Parameters of the last response; overwritten by every Cmd.</summary>
        public static uint[] Params = new uint[0];

        public static uint Cmd(WinUsb u, ushort op, uint[] prms, byte[] data) { byte[] d; return Cmd(u, op, prms, data, out d); }

        // got: the camera's data phase, empty when it sent none.
        public static uint Cmd(WinUsb u, ushort op, uint[] prms, byte[] data, out byte[] got) {
            // OpenSession carries transaction id 0; the ids of the session count from 1.
            if (op == 0x1002) tid = 0;
            uint t = tid++;
            u.Write(Kontener(1, op, t, prms, new byte[0]));
            if (data != null) u.Write(Kontener(2, op, t, new uint[0], data));
            got = new byte[0];
            byte[] c = Odbierz(u);
            if (BitConverter.ToUInt16(c, 4) == 2) {
                got = new byte[c.Length - 12]; Array.Copy(c, 12, got, 0, got.Length);
                c = Odbierz(u);
            }
            if (BitConverter.ToUInt16(c, 4) != 3) throw new PtpError("PTP przez USB: kontener typu " + BitConverter.ToUInt16(c, 4) + " zamiast odpowiedzi");
            Params = new uint[(c.Length - 12) / 4];
            for (int i = 0; i < Params.Length; i++) Params[i] = BitConverter.ToUInt32(c, 12 + 4 * i);
            return BitConverter.ToUInt16(c, 6);
        }

        static byte[] Kontener(ushort typ, ushort kod, uint t, uint[] prms, byte[] data) {
            byte[] c = new byte[12 + 4 * prms.Length + data.Length];
            BitConverter.GetBytes(c.Length).CopyTo(c, 0);
            BitConverter.GetBytes(typ).CopyTo(c, 4);
            BitConverter.GetBytes(kod).CopyTo(c, 6);
            BitConverter.GetBytes(t).CopyTo(c, 8);
            for (int i = 0; i < prms.Length; i++) BitConverter.GetBytes(prms[i]).CopyTo(c, 12 + 4 * i);
            data.CopyTo(c, 12 + 4 * prms.Length);
            return c;
        }

        static byte[] Odbierz(WinUsb u) {
            var m = new MemoryStream();
            byte[] b = new byte[1 << 16];
            do {
                int n = u.Read(b);
                if (n == 0) throw new PtpError("PTP przez USB: pusty odczyt");
                m.Write(b, 0, n);
            } while (m.Length < 12 || m.Length < BitConverter.ToUInt32(m.GetBuffer(), 0));
            return m.ToArray();
        }
    }

    /// <summary>PTP przez WinUSB: sesja 1 otwarta w konstruktorze, zamknięta w Dispose.</summary>
    internal class UsbPtp : IPtp {
        WinUsb u;

        public UsbPtp(string path, Action<string> log) {
            u = new WinUsb(path);
            try { log("OpenSession: 0x" + PtpWinUsb.Cmd(u, 0x1002, new uint[] { 1 }, null).ToString("X4")); } catch { u.Dispose(); throw; }
            LastParams = new uint[0];
        }

        public uint[] LastParams { get; private set; }

        uint Tx(ushort op, uint[] args, byte[] data, out byte[] got) {
            uint r = PtpWinUsb.Cmd(u, op, args, data, out got);
            LastParams = PtpWinUsb.Params;
            return r;
        }

        public uint Command(ushort op, params uint[] args) { byte[] d; return Tx(op, args, null, out d); }
        public uint Read(ushort op, out byte[] data, params uint[] args) { return Tx(op, args, null, out data); }
        public uint Write(ushort op, byte[] data, params uint[] args) { byte[] d; return Tx(op, args, data, out d); }

        /// <summary>CloseSession (0x1003) errors are swallowed, so Dispose never throws.</summary>
        public void Dispose() {
            try { PtpWinUsb.Cmd(u, 0x1003, new uint[0], null); } catch { }
            u.Dispose();
        }
    }
}
