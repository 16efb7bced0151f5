/*
 * Sends PTP operations to a camera through the raw-command interface of the Windows Portable
 * Devices driver. Every call goes through Send, which builds a property bag holding the command
 * category and a command id, lets the caller add fields, and turns a failing HRESULT into
 * PtpError. Command sends an operation with no data phase. Read and Write open a transfer context,
 * move data against it and close it with an end command. All three finish in Resp, which
 * overwrites LastParams and returns the response code, so callers must read LastParams right after
 * the call they need it for.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LicznikMigawki
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyKey { public Guid fmtid; public uint pid; public PropertyKey(Guid g, uint p) { fmtid = g; pid = p; } }

    /// <summary>
    /// Thrown by Check and by the reader for rejected responses. Callers catch this type alone when
    /// a step is allowed to fail.
    /// </summary>
    internal class PtpError : Exception { public PtpError(string m) : base(m) { } }

    /// <summary>PTP przez WPD.</summary>
    internal class Wpd : IPtp
    {
        static readonly Guid CAT = new Guid("4d545058-1a2e-4106-a357-771e0819fc56");
        /// <summary>
        /// Builds keys in the CAT set. The fields below use it for the opcode, parameters,
        /// response, transfer context and transfer sizes.
        /// </summary>
        static PropertyKey K(uint pid) { return new PropertyKey(CAT, pid); }
        static readonly Guid COMMON = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        static readonly Guid CLIENT = new Guid("204d9f0c-2292-4080-9f42-40664e70f859");
        static PropertyKey KCATEGORY = new PropertyKey(COMMON, 1001);
        static PropertyKey KCOMMAND = new PropertyKey(COMMON, 1002);
        static PropertyKey KHRESULT = new PropertyKey(COMMON, 1003);
        static PropertyKey KOPCODE = K(1001), KPARAMS = K(1002), KRESP = K(1003), KRESPPARAMS = K(1004), KCONTEXT = K(1006), KTOTAL = K(1007), KTOREAD = K(1008), KREAD = K(1009), KTOWRITE = K(1010), KDATA = K(1012), KOPTIMAL = K(1013);
        /// <summary>
        /// Command ids written into KCOMMAND by Send. Read and Write each use a start id, a data id
        /// and the end id.
        /// </summary>
        const uint CMD_NO_DATA = 12, CMD_READ = 13, CMD_WRITE = 14, CMD_READ_DATA = 15, CMD_WRITE_DATA = 16, CMD_END = 17;
        IPortableDevice dev;

        public Wpd(string id)
        {
            dev = Create<IPortableDevice>("728a21c5-3d9e-48d7-9810-864848f0f404");
            var cv = NewValues();
            var ck = new PropertyKey(CLIENT, 2);
            cv.SetStringValue(ref ck, "Licznik migawki Belteto");
            ck = new PropertyKey(CLIENT, 3); cv.SetUnsignedIntegerValue(ref ck, 1);
            ck = new PropertyKey(CLIENT, 4); cv.SetUnsignedIntegerValue(ref ck, 0);
            ck = new PropertyKey(CLIENT, 5); cv.SetUnsignedIntegerValue(ref ck, 0);
            ck = new PropertyKey(CLIENT, 8); cv.SetUnsignedIntegerValue(ref ck, 0x20000);
            Check(dev.Open(id, cv), "Otwarcie aparatu");
            // Starts empty so that LastParams is never null before the first command.
            LastParams = new uint[0];
        }

        public static T Create<T>(string clsid) { return (T)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(clsid))); }
        static IPortableDeviceValues NewValues() { return Create<IPortableDeviceValues>("0c15d503-d017-47ce-9016-7b3f978721cc"); }
        /// <summary>
        /// A negative int is a failing HRESULT, and the message shows it as eight hex digits, e.g.
        /// -2147024891 gives 0x80070005.
        /// </summary>
        static void Check(int hr, string what) { if (hr < 0) throw new PtpError(what + ": błąd 0x" + hr.ToString("X8")); }

        IPortableDeviceValues Send(uint cmd, Action<IPortableDeviceValues> fill)
        {
            var p = NewValues();
            Guid cat = CAT; p.SetGuidValue(ref KCATEGORY, ref cat);
            p.SetUnsignedIntegerValue(ref KCOMMAND, cmd);
            fill(p);
            IPortableDeviceValues r;
            Check(dev.SendCommand(0, p, out r), "Polecenie WPD " + cmd);
            // Two checks are made: the return of SendCommand itself, and the HRESULT the driver
            // stores in the result bag. That entry is checked only when it can be read.
            int hr; if (r.GetErrorValue(ref KHRESULT, out hr) >= 0) Check(hr, "Polecenie WPD " + cmd);
            return r;
        }

        static void SetOp(IPortableDeviceValues p, ushort op, uint[] args)
        {
            p.SetUnsignedIntegerValue(ref KOPCODE, op);
            var c = Create<IPortableDevicePropVariantCollection>("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");
            // Each argument becomes a 32-bit unsigned PropVariant (vt 19) whose value sits in the
            // p field.
            foreach (uint a in args) { var v = new PropVariant { vt = 19, p = (IntPtr)unchecked((int)a) }; c.Add(ref v); }
            p.SetIPortableDevicePropVariantCollectionValue(ref KPARAMS, c);
        }

        public uint[] LastParams { get; private set; }
        uint Resp(IPortableDeviceValues r)
        {
            var l = new List<uint>();
            IPortableDevicePropVariantCollection prms;
            if (r.GetIPortableDevicePropVariantCollectionValue(ref KRESPPARAMS, out prms) >= 0 && prms != null)
            {
                uint n = 0; prms.GetCount(ref n);
                // Entries that cannot be fetched are skipped, so LastParams can be shorter than
                // the reported count.
                for (uint i = 0; i < n; i++) { var v = new PropVariant(); if (prms.GetAt(i, ref v) >= 0) l.Add((uint)(long)v.p); }
            }
            LastParams = l.ToArray();
            // A missing response code yields 0, which every caller treats as a rejection because
            // they accept only 0x2001.
            uint resp; return r.GetUnsignedIntegerValue(ref KRESP, out resp) >= 0 ? resp : 0;
        }

        public uint Command(ushort op, params uint[] args)
        {
            return Resp(Send(CMD_NO_DATA, delegate(IPortableDeviceValues p) { SetOp(p, op, args); }));
        }

        public uint Read(ushort op, out byte[] data, params uint[] args)
        {
            var r = Send(CMD_READ, delegate(IPortableDeviceValues p) { SetOp(p, op, args); });
            IntPtr s; Check(r.GetStringValue(ref KCONTEXT, out s), "Kontekst transferu");
            string ctx = Marshal.PtrToStringUni(s); Marshal.FreeCoTaskMem(s);
            ulong total; r.GetUnsignedLargeIntegerValue(ref KTOTAL, out total);
            // Uses the chunk size the driver suggests, falling back to 1 << 18 = 262144 bytes when
            // it is missing or zero.
            uint opt; if (r.GetUnsignedIntegerValue(ref KOPTIMAL, out opt) < 0 || opt == 0) opt = 1 << 18;
            var l = new List<byte>();
            while ((ulong)l.Count < total)
            {
                // For example, total 600000 with opt 262144 reads 262144, then 262144, then 75712
                // bytes.
                uint want = (uint)Math.Min((ulong)opt, total - (ulong)l.Count);
                IPortableDeviceValues d;
                // A failed data command still ends the transfer before its error is passed on.
                try { d = Send(CMD_READ_DATA, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); p.SetUnsignedIntegerValue(ref KTOREAD, want); p.SetBufferValue(ref KDATA, new byte[want], want); }); }
                catch { try { Send(CMD_END, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); }); } catch { } throw; }
                uint got; d.GetUnsignedIntegerValue(ref KREAD, out got);
                IntPtr b; uint n;
                // A zero read count or an unreadable buffer ends the loop early, and the returned
                // data is then shorter than total without any error.
                if (got == 0 || d.GetBufferValue(ref KDATA, out b, out n) < 0) break;
                // Copies the smaller of the reported read count and the buffer length, then frees
                // the native buffer.
                byte[] c = new byte[Math.Min(got, n)];
                Marshal.Copy(b, c, 0, c.Length); Marshal.FreeCoTaskMem(b);
                l.AddRange(c);
            }
            // The end command is sent even after an early stop. Its response supplies the return
            // code and LastParams.
            var z = Send(CMD_END, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); });
            data = l.ToArray();
            return Resp(z);
        }

        public uint Write(ushort op, byte[] data, params uint[] args)
        {
            // The total size is announced up front, so data must be non-null.
            var r = Send(CMD_WRITE, delegate(IPortableDeviceValues p) { SetOp(p, op, args); p.SetUnsignedLargeIntegerValue(ref KTOTAL, (ulong)data.Length); });
            IntPtr s; Check(r.GetStringValue(ref KCONTEXT, out s), "Kontekst transferu");
            string ctx = Marshal.PtrToStringUni(s); Marshal.FreeCoTaskMem(s);
            // Unlike Read, the whole payload goes in a single data command with no chunking.
            Send(CMD_WRITE_DATA, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); p.SetUnsignedIntegerValue(ref KTOWRITE, (uint)data.Length); p.SetBufferValue(ref KDATA, data, (uint)data.Length); });
            return Resp(Send(CMD_END, delegate(IPortableDeviceValues p) { p.SetStringValue(ref KCONTEXT, ctx); }));
        }

        /// <summary>
        /// Errors from Close are swallowed, so Dispose never throws.
        /// </summary>
        public void Dispose() { try { if (dev != null) dev.Close(); } catch { } }
    }
}
