/*
 * Opens a USB device through WinUSB: kernel32 CreateFileW on its device path, WinUsb_Initialize,
 * then the first bulk IN and bulk OUT pipes of alternate setting 0, each with a 5 s transfer
 * timeout (PIPE_TRANSFER_TIMEOUT) so that a silent camera fails instead of hanging. Write and Read
 * move one bulk transfer each; a failing call throws Win32Exception with the Windows error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LicznikMigawki {
    internal class WinUsb : IDisposable {
        // USB_INTERFACE_DESCRIPTOR, 9 bytes; only bNumEndpoints (byte 4) is read.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct IfDesc { public byte bLength, bDescriptorType, bInterfaceNumber, bAlternateSetting, bNumEndpoints, bInterfaceClass, bInterfaceSubClass, bInterfaceProtocol, iInterface; }
        // WINUSB_PIPE_INFORMATION: PipeType (2 = bulk) at byte 0, PipeId (bit 7 set = IN) at byte 4.
        [StructLayout(LayoutKind.Sequential)]
        struct PipeInfo { public int PipeType; public byte PipeId; public ushort MaximumPacketSize; public byte Interval; }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sa, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_Initialize(IntPtr dev, out IntPtr h);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_Free(IntPtr h);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_QueryInterfaceSettings(IntPtr h, byte alt, out IfDesc d);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_QueryPipe(IntPtr h, byte alt, byte index, out PipeInfo p);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_SetPipePolicy(IntPtr h, byte pipe, uint policy, uint len, ref uint value);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_WritePipe(IntPtr h, byte pipe, byte[] buf, uint len, out uint done, IntPtr ov);
        [DllImport("winusb.dll", SetLastError = true)]
        static extern bool WinUsb_ReadPipe(IntPtr h, byte pipe, byte[] buf, uint len, out uint done, IntPtr ov);

        static readonly IntPtr ZLY = new IntPtr(-1);
        IntPtr dev = ZLY, h = IntPtr.Zero;
        byte pin, pout;

        public WinUsb(string path) {
            // GENERIC_READ|GENERIC_WRITE, FILE_SHARE_READ|FILE_SHARE_WRITE, OPEN_EXISTING,
            // FILE_FLAG_OVERLAPPED|FILE_ATTRIBUTE_NORMAL.
            dev = CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0x40000080, IntPtr.Zero);
            if (dev == ZLY) throw Blad("Otwarcie urządzenia USB " + path);
            try {
                if (!WinUsb_Initialize(dev, out h)) throw Blad("WinUsb_Initialize");
                IfDesc d;
                if (!WinUsb_QueryInterfaceSettings(h, 0, out d)) throw Blad("WinUsb_QueryInterfaceSettings");
                for (byte i = 0; i < d.bNumEndpoints; i++) {
                    PipeInfo p;
                    if (!WinUsb_QueryPipe(h, 0, i, out p)) throw Blad("WinUsb_QueryPipe");
                    if (p.PipeType != 2) continue;
                    if ((p.PipeId & 0x80) != 0) { if (pin == 0) pin = p.PipeId; } else if (pout == 0) pout = p.PipeId;
                }
                if (pin == 0 || pout == 0) throw new PtpError("WinUSB: urządzenie nie ma potoków bulk IN i OUT");
                uint ms = 5000;
                foreach (byte p in new[] { pin, pout }) if (!WinUsb_SetPipePolicy(h, p, 3, 4, ref ms)) throw Blad("WinUsb_SetPipePolicy");
            } catch { Dispose(); throw; }
        }

        static Win32Exception Blad(string co) { int e = Marshal.GetLastWin32Error(); return new Win32Exception(e, co + ": błąd Windows " + e); }

        public void Write(byte[] b) {
            uint n;
            if (!WinUsb_WritePipe(h, pout, b, (uint)b.Length, out n, IntPtr.Zero)) throw Blad("Zapis USB (potok 0x" + pout.ToString("X2") + ")");
        }

        /// <summary>One bulk transfer into b; returns the number of bytes received.</summary>
        public int Read(byte[] b) {
            uint n;
            if (!WinUsb_ReadPipe(h, pin, b, (uint)b.Length, out n, IntPtr.Zero)) throw Blad("Odczyt USB (potok 0x" + pin.ToString("X2") + ")");
            return (int)n;
        }

        public void Dispose() {
            if (h != IntPtr.Zero) { WinUsb_Free(h); h = IntPtr.Zero; }
            if (dev != ZLY) { CloseHandle(dev); dev = ZLY; }
        }
    }
}
