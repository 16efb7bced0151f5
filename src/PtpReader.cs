/*
 * Lists portable devices and reads a camera's shutter count, serial number and model over an IPtp
 * connection. Run parses the device-info block, puts the camera into remote and event modes and
 * gathers property-change events into a dictionary keyed by property code. When no counter
 * arrives, RunService falls back to service procedures. RunMon opens a memory monitor and reads
 * fixed addresses, and RunProcs asks for the total shot count and a text information block. Every
 * other result lands in public static fields, which Run resets before the device-info read, so
 * only one reading may run at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LicznikMigawki
{
    internal class CameraInfo { public string Id, Name, Description, Maker; }

    internal static class Reader
    {
        /// <summary>
        /// Property codes used both as keys in the event dictionary and as arguments to
        /// RequestDevicePropValue.
        /// </summary>
        public const uint ShutterCounter = 0xD1AC;
        public const uint ShutterReleaseCounter = 0xD167;
        public const uint SerialNumber = 0xD1AF;
        const ushort OC_SetRemoteMode = 0x9114, OC_SetEventMode = 0x9115, OC_GetEvent = 0x9116, OC_RequestDevicePropValue = 0x9127;
        const ushort OC_GetDeviceInfo = 0x1001;
        const ushort EventProcInit = 0x9050, EventProcEnd = 0x9051, EventProc = 0x9052, GetProcReturn = 0x9053, GetProcData = 0x905B;

        /// <summary>Szuka aparatów przez WPD.</summary>
        public static List<CameraInfo> ListCameras()
        {
            var r = new List<CameraInfo>();
            var m = Wpd.Create<IPortableDeviceManager>("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
            m.RefreshDeviceList();
            // The first call passes no buffer and only fills the count n. With zero devices the
            // list comes back empty and nothing is allocated.
            uint n = 0; m.GetDevices(IntPtr.Zero, ref n);
            if (n == 0) return r;
            // Holds n native string pointers. Each string is freed as it is read, and the array
            // itself is freed in finally.
            IntPtr p = Marshal.AllocHGlobal(IntPtr.Size * (int)n);
            try
            {
                if (m.GetDevices(p, ref n) < 0) return r;
                for (int i = 0; i < n; i++)
                {
                    IntPtr s = Marshal.ReadIntPtr(p, i * IntPtr.Size);
                    string id = Marshal.PtrToStringUni(s);
                    Marshal.FreeCoTaskMem(s);
                    r.Add(new CameraInfo
                    {
                        Id = id,
                        Name = Str(m.GetDeviceFriendlyName, id),
                        Description = Str(m.GetDeviceDescription, id),
                        Maker = Str(m.GetDeviceManufacturer, id)
                    });
                }
            }
            finally { Marshal.FreeHGlobal(p); }
            return r;
        }

        delegate int StrFn(string id, IntPtr buf, ref uint size);
        static string Str(StrFn f, string id)
        {
            // Uses the same two-call pattern. The size is in characters, so n = 10 allocates 22
            // bytes: UTF-16 characters plus a terminator. A failing second call gives an empty
            // string.
            uint n = 0; f(id, IntPtr.Zero, ref n);
            if (n == 0) return string.Empty;
            IntPtr b = Marshal.AllocHGlobal((int)n * 2 + 2);
            try { return f(id, b, ref n) >= 0 ? Marshal.PtrToStringUni(b) : string.Empty; }
            finally { Marshal.FreeHGlobal(b); }
        }

        /// <summary>Kolejki zdarzeń: 12-bajtowy nagłówek (rozmiar, typ kontenera, zdarzenie) i parametry.</summary>
        public static int ParseEvents(byte[] d, Dictionary<uint, byte[]> props)
        {
            int n = 0, ofs = 0;
            // Each record starts with a 32-bit size and a 32-bit type. The walk stops at a size
            // under 8, at a record running past the end, or at an 8-byte record of type 0.
            while (d != null && ofs + 8 <= d.Length)
            {
                uint sz = BitConverter.ToUInt32(d, ofs), type = BitConverter.ToUInt32(d, ofs + 4);
                if (sz < 8 || ofs + sz > d.Length || (sz == 8 && type == 0)) break;
                // Only 0xC189 records are stored, with the code at byte 8 and the rest as the
                // value, e.g. size 16 gives a 4-byte value. A later record for the same code
                // replaces an earlier one. The returned count includes every record walked.
                if (type == 0xC189 && sz >= 12)
                {
                    uint code = BitConverter.ToUInt32(d, ofs + 8);
                    byte[] val = new byte[sz - 12];
                    Array.Copy(d, ofs + 12, val, 0, val.Length);
                    props[code] = val;
                }
                ofs += (int)sz; n++;
            }
            return n;
        }

        static string H(uint v) { return "0x" + v.ToString("X4"); }

        // Numer seryjny z DeviceInfo: szesnastkowy ciąg z wiodącymi zerami, zamieniany na dziesiętny.
        static string SerialFromDeviceInfo(string s)
        {
            s = s.Trim();
            string b = s.TrimStart('0');
            // Needs at least 16 characters and 1 to 8 significant hex digits, so the value fits a
            // uint. "00000000000012AB" becomes "12AB", which gives "4779". All zeros gives an
            // empty string.
            if (s.Length < 16 || b.Length == 0 || b.Length > 8) return string.Empty;
            try { uint dec = Convert.ToUInt32(b, 16); return dec.ToString(); }
            catch { return string.Empty; }
        }
        public static string[] ParseDeviceInfo(byte[] d, string maker = "Canon")
        {
            if (d == null) return null;
            // Tries the data as starting directly at the device-info fields and as following a
            // 12-byte container header.
            foreach (int o in new[] { 0, 12 })
                try
                {
                    int q = o + 8;
                    // Reads a string as one count byte followed by that many UTF-16 units. It
                    // drops null characters and advances q.
                    Func<string> s = delegate { int n = d[q]; var b = new StringBuilder(); for (int i = 0; i < n; i++) { char c = (char)BitConverter.ToUInt16(d, q + 1 + 2 * i); if (c != 0) b.Append(c); } q += 1 + 2 * n; return b.ToString(); };
                    // Skips an array of a 32-bit count plus 16-bit entries. A count over 2000
                    // throws, which rejects a misaligned offset.
                    Action skip = delegate { uint n = BitConverter.ToUInt32(d, q); if (n > 2000) throw new Exception(); q += 4 + 2 * (int)n; };
                    s(); q += 2; skip(); skip(); skip(); skip(); skip(); // operacje, zdarzenia, właściwości, formaty przechwytywania, formaty obrazów
                    var f = new[] { s(), s(), s(), s() };
                    // Accepted only when the first string contains maker, ignoring case. Run uses
                    // the four strings as maker, model, firmware and serial. A read past the end
                    // throws, and the next offset is tried. The result is null when neither offset
                    // fits.
                    if (f[0].IndexOf(maker, StringComparison.OrdinalIgnoreCase) >= 0 && q <= d.Length) return f;
                }
                catch (Exception) { }
            return null;
        }

        /// <summary>Procedura serwisowa: nazwa w ASCII, wynik w pierwszym parametrze odpowiedzi.</summary>
        static uint Proc(IPtp w, string name, Action<string> log)
        {
            // The ASCII name is followed by five zero bytes.
            byte[] b = new byte[name.Length + 5];
            Encoding.ASCII.GetBytes(name, 0, name.Length, b, 0);
            uint r = w.Write(EventProc, b, 0, 0);
            // The result is taken from LastParams straight after Write, because the next call
            // overwrites it. It is 0 when no parameter came back.
            uint p = w.LastParams.Length > 0 ? w.LastParams[0] : 0;
            log("Procedura " + name + ": " + H(r) + ", wynik " + p);
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
            return p;
        }

        static byte[] Hex(string h)
        {
            var r = new byte[h.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
            return r;
        }

        /// <summary>Procedura serwisowa z danymi: wysyła gotowy pakiet, a wynik odbiera osobnym odczytem.</summary>
        static byte[] ProcWithData(IPtp w, string name, byte[] payload, Action<string> log)
        {
            // Unlike Proc, the parameters are 0, 1, and the result comes from a separate
            // GetProcReturn read. A null read result becomes an empty array.
            uint r = w.Write(EventProc, payload, 0, 1);
            uint pn = w.LastParams.Length > 1 ? w.LastParams[1] : 0;
            log("Procedura " + name + ": " + H(r) + ", danych " + pn);
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
            byte[] d; r = w.Read(GetProcReturn, out d, 0, 0, 1);
            log("  dane " + H(r) + ": " + BitConverter.ToString(d ?? new byte[0]));
            return d ?? new byte[0];
        }

        static void ProcNoData(IPtp w, string name, int pad, Action<string> log)
        {
            // The name is followed by a terminator and pad zero bytes. MonOpen and MonClose use a
            // pad of 28.
            byte[] b = new byte[name.Length + 1 + pad];
            Encoding.ASCII.GetBytes(name, 0, name.Length, b, 0);
            uint r = w.Write(EventProc, b, 0, 0);
            log("Procedura " + name + ": " + H(r));
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
        }

        static byte[] MonRead(IPtp w, uint addr, uint len, Action<string> log)
        {
            // A fixed request template. The address is written at byte 46 and the length at byte
            // 66, four bytes each in BitConverter's byte order.
            byte[] p = Hex("4d6f6e52656164416e6447657444617461000300000002000000020000000000000000000000000000000200000000000000000000000000000000000000020000000000000000000000000000000000000000000000");
            BitConverter.GetBytes(addr).CopyTo(p, 46);
            BitConverter.GetBytes(len).CopyTo(p, 66);
            return ProcWithData(w, "MonReadAndGetData(0x" + addr.ToString("X4") + ", " + len + ")", p, log);
        }

        /// <summary>
        /// Null until some route yields a value, so callers can tell "not read" from a count of 0.
        /// </summary>
        public static uint? MonCount, TotalShoot;
        public static string ProcSerial = string.Empty;
        public static ushort MonAddr = 0x1015;
        public static uint[] MonValues;

        // Modele, które zrywają połączenie przy pytaniu o licznik – czytane od razu procedurami serwisowymi.
        static readonly string[] ProcFirst = { "80D", "5D Mark IV", "77D", "9000D" };

        public static string DeviceSerial = string.Empty, DeviceModel = string.Empty;

        static void RunMon(IPtp w, Action<string> log, bool noInit = false)
        {
            // Ensures MonClose is sent only after MonOpen succeeded.
            bool opened = false;
            try
            {
                // Sends EventProcInit three times and aborts the routine on any code other than
                // 0x2001. With noInit none are sent, and finally skips EventProcEnd.
                for (int attempt = 0; attempt < (noInit ? 0 : 3); attempt++)
                {
                    uint rEI = w.Command(EventProcInit);
                    log("EventProcInit: " + H(rEI));
                    if (rEI != 0x2001) throw new PtpError("aparat nie ma procedur serwisowych (" + H(rEI) + ")");
                }
                try
                {
                    // Both queries are optional, and a PtpError here is only logged. Only the
                    // second answer is used.
                    ProcWithData(w, "FA_GetProperty(CSC 1)",
                        Hex("46415f47657450726f706572747900020000004353430001000002000000000000000000000000435343000000000000000000000000000000000000000000"), log);
                    byte[] csc6 = ProcWithData(w, "FA_GetProperty(CSC 6)",
                        Hex("46415f47657450726f706572747900020000004353430006000001000000000000000000000000435343000000000000000000000000000000000000000000"), log);
                    // Odpowiedź to dwa 32-bitowe składniki, starszy pierwszy.
                    if (csc6.Length == 8 && ProcSerial == string.Empty)
                    {
                        // For example, parts 0 and 123456 give "000000123456". The serial is set
                        // only while ProcSerial is still empty.
                        ProcSerial = ((((ulong)BitConverter.ToUInt32(csc6, 0)) << 32) | BitConverter.ToUInt32(csc6, 4)).ToString("D12");
                        log("Numer seryjny z CSC 6: " + ProcSerial);
                    }
                }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }

                // If MonOpen fails, control jumps to the outer catch with opened still false.
                ProcNoData(w, "MonOpen", 28, log); opened = true;
                // One model reads its counter from 0x1001 and every other model from 0x1015.
                // MonAddr records which address gave the count.
                ushort addr = DeviceModel.EndsWith("1D X Mark II") ? (ushort)0x1001 : (ushort)0x1015;
                byte[] c = MonRead(w, addr, 10, log);
                if (c.Length >= 10)
                {
                    // Bytes 2 to 9 are OR-ed into the low byte. For example, 01 02 03 followed by
                    // zeros gives 0x010203 = 66051.
                    int ofs = 0; for (int i = 2; i < 10; i++) ofs |= c[i];
                    MonCount = (uint)(c[0] << 16) | (uint)(c[1] << 8) | (uint)ofs;
                    MonAddr = addr;
                    log("Licznik z 0x" + addr.ToString("X4") + ": " + MonCount);
                }
                // The other addresses are read only so they appear in the log, and their results
                // are discarded.
                foreach (ushort src in new ushort[] { 0x1001, 0x100B, 0x1015 }) if (src != addr) MonRead(w, src, 10, log);
                byte[] raw = MonRead(w, 0x1188, 48, log);
                if (raw.Length >= 48)
                {
                    uint[] v = new uint[8];
                    // Eight big-endian 32-bit values are read from bytes 16 to 47.
                    for (int i = 0; i < 8; i++) v[i] = ((uint)raw[16 + 4 * i] << 24) | ((uint)raw[17 + 4 * i] << 16) | ((uint)raw[18 + 4 * i] << 8) | raw[19 + 4 * i];
                    MonValues = v;
                    log("Liczby z 0x1188 (od bajtu 16): " + string.Join(", ", Array.ConvertAll(v, x => x.ToString())));
                }
            }
            catch (Exception e) { log("Procedury Mon: " + e.Message); }
            finally
            {
                if (opened) { try { ProcNoData(w, "MonClose", 28, log); } catch (Exception e) { log("MonClose: " + e.Message); } }
                // EventProcEnd is sent even when an EventProcInit failed, unless noInit is set.
                if (!noInit) { try { log("EventProcEnd: " + H(w.Command(EventProcEnd))); } catch (Exception e) { log("EventProcEnd: " + e.Message); } }
            }
        }

        static void RunService(IPtp w, Action<string> log)
        {
            // One model family skips service procedures entirely. Models matched by the second
            // test go straight to RunProcs.
            if (DeviceModel.Contains("PowerShot")) { log("PowerShot: bez procedur serwisowych."); return; }
            // Poza EOS M najpierw odczyt pamięci Mon; procedury serwisowe, gdy nie dał licznika.
            if (!DeviceModel.Contains("EOS M"))
            {
                RunMon(w, log);
                if (MonCount != null) return;
            }
            RunProcs(w, log);
        }

        static void RunProcs(IPtp w, Action<string> log)
        {
            // open becomes true only after all three inits succeed. Otherwise
            // TerminateAdjustmentSystem and EventProcEnd are not sent.
            bool open = false;
            try
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    uint rEI = w.Command(EventProcInit);
                    log("EventProcInit: " + H(rEI));
                    if (rEI != 0x2001) throw new PtpError("aparat nie ma procedur serwisowych (" + H(rEI) + ")");
                }
                open = true;
                try { Proc(w, "FA.Create", log); }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }
                try { Proc(w, "InitializeAdjustmentFunction", log); }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }
                // The only required step. If it is rejected, TotalShoot stays null and the outer
                // catch is reached, but the closing steps still run.
                uint n = Proc(w, "GetTotalShootCount", log);
                TotalShoot = n;
                try
                {
                    Proc(w, "GetCameraInformationData", log);
                    // Parametry niosą nazwę "CAMINFODATA" w ASCII.
                    byte[] info; uint gr = w.Read(GetProcData, out info, 0x494D4143, 0x444F464E, 4281409, 0, 0);
                    // The block is decoded as UTF-8, trailing nulls are trimmed, and the whole
                    // text is logged.
                    string t = Encoding.UTF8.GetString(info ?? new byte[0]).TrimEnd('\0');
                    log("CAMINFODATA: " + H(gr) + ", " + t.Length + " znaków");
                    log(t);
                    var m = System.Text.RegularExpressions.Regex.Match(t, "<TotalShoot>(\\d+)</TotalShoot>");
                    // Tag values override TotalShoot and ProcSerial. A count too large for uint
                    // throws, is caught below, and leaves the earlier TotalShoot in place.
                    if (m.Success) TotalShoot = uint.Parse(m.Groups[1].Value);
                    m = System.Text.RegularExpressions.Regex.Match(t, "<Serial>([^<]+)</Serial>");
                    if (m.Success) ProcSerial = m.Groups[1].Value.Trim();
                }
                catch (Exception e) { log("CAMINFODATA: " + e.Message); }
            }
            catch (Exception e) { log("Procedury: " + e.Message); }
            finally
            {
                if (open)
                {
                    try { Proc(w, "TerminateAdjustmentSystem", log); } catch (Exception e) { log("TerminateAdjustmentSystem: " + e.Message); }
                    try { log("EventProcEnd: " + H(w.Command(EventProcEnd))); } catch (Exception e) { log("EventProcEnd: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Set when the camera stops answering during probing or polling. Run then returns without
        /// restoring the camera modes.
        /// </summary>
        public static bool Lost;

        public static Dictionary<uint, byte[]> Run(CameraInfo cam, Action<string> log, UsbDev usb = null)
        {
            var props = new Dictionary<uint, byte[]>();
            IPtp w;
            // Uses UsbPtp when a USB device is given, and otherwise Wpd by device id. The using
            // block disposes it on every exit, including early returns and exceptions.
            if (usb != null) w = new UsbPtp(usb.Path, log);
            else w = new Wpd(cam.Id);
            using (w)
            {
                byte[] e;
                uint r;
                // The static state is reset before the Read, so no values from the previous run
                // remain when it throws.
                DeviceSerial = string.Empty; DeviceModel = string.Empty; Lost = false; TotalShoot = null; ProcSerial = string.Empty; MonValues = null; MonCount = null; MonAddr = 0x1015;
                try { r = w.Read(OC_GetDeviceInfo, out e); log("GetDeviceInfo: " + H(r) + ", " + (e == null ? 0 : e.Length) + " B");
                    var di = ParseDeviceInfo(e);
                    if (di != null)
                    {
                        DeviceSerial = SerialFromDeviceInfo(di[3]);
                        DeviceModel = (di[1] ?? string.Empty).Trim();
                        log("Dane urządzenia: " + di[0] + " | " + di[1] + " | firmware " + di[2] + " | SN " + di[3]);
                    }
                }
                catch (Exception x) { log("GetDeviceInfo: " + x.Message); }

                // This model skips remote mode, events and EventProcInit, and only runs RunMon
                // with noInit.
                if (DeviceModel.EndsWith("1D X Mark II")) { log("1D X Mark II: od razu odczyt pamięci (bez trybu zdalnego i EventProcInit)."); RunMon(w, log, true); return props; }
                // Falls back to mode 0x15 when 1 is rejected. Errors are only logged.
                try { r = w.Command(OC_SetRemoteMode, 1); log("SetRemoteMode(1): " + H(r)); if (r != 0x2001) { r = w.Command(OC_SetRemoteMode, 0x15); log("SetRemoteMode(0x15): " + H(r)); } }
                catch (Exception x) { log("SetRemoteMode: " + x.Message); }
                try { r = w.Command(OC_SetEventMode, 1); log("SetEventMode(1): " + H(r)); } catch (Exception x) { log("SetEventMode: " + x.Message); }
                // Three reads drain queued events into props before any request. Exceptions here
                // are not caught and leave Run after disposing w.
                for (int i = 0; i < 3; i++) { r = w.Read(OC_GetEvent, out e); log("GetEvent: " + H(r) + ", zdarzeń " + ParseEvents(e, props)); }
                // An entry X matches only when the model ends with " X" or "-X", not when X is
                // merely the tail of a longer number.
                bool first = Array.Exists(ProcFirst, x => DeviceModel.EndsWith(" " + x) || DeviceModel.EndsWith("-" + x));
                // Service procedures are used only when no counter arrived in the early events.
                if (first && !props.ContainsKey(ShutterCounter) && !props.ContainsKey(ShutterReleaseCounter))
                {
                    log("Ten model zrywa połączenie przy pytaniu o 0xD1AC: czytam procedurami serwisowymi.");
                    RunService(w, log);
                    try { w.Command(OC_SetEventMode, 0); w.Command(OC_SetRemoteMode, 0); } catch (Exception) { }
                    return props;
                }
                // If the release counter is already present without the shutter counter, only the
                // serial number is requested.
                uint[] probe = props.ContainsKey(ShutterReleaseCounter) && !props.ContainsKey(ShutterCounter) ? new[] { SerialNumber } : new[] { ShutterCounter, ShutterReleaseCounter, SerialNumber };
                foreach (uint p in probe)
                {
                    // An exception counts as a lost connection and stops the probing.
                    try { r = w.Command(OC_RequestDevicePropValue, p); log("RequestDevicePropValue(" + H(p) + "): " + H(r)); }
                    catch (Exception x) { log("RequestDevicePropValue(" + H(p) + "): " + x.Message); Lost = true; break; }
                }
                // Polls at most four times, 300 ms apart (about 1.2 s), until both the counter and
                // the serial are present.
                for (int i = 0; i < 4 && !Lost && (!props.ContainsKey(ShutterCounter) || !props.ContainsKey(SerialNumber)); i++)
                {
                    System.Threading.Thread.Sleep(300);
                    try { r = w.Read(OC_GetEvent, out e); }
                    catch (Exception x) { log("GetEvent: " + x.Message); Lost = true; break; }
                    log("GetEvent: " + H(r) + ", zdarzeń " + ParseEvents(e, props));
                }
                if (Lost) return props;
                // Service procedures run only when neither counter is in props.
                if (!props.ContainsKey(ShutterCounter) && !props.ContainsKey(ShutterReleaseCounter)) RunService(w, log);
                // Przywrócenie trybów aparatu.
                try { w.Command(OC_SetEventMode, 0); w.Command(OC_SetRemoteMode, 0); } catch (Exception) { }
            }
            return props;
        }
    }
}
