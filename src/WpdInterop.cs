/*
 * Declares the Windows Portable Devices COM interfaces used to list connected devices, open one,
 * and exchange property bags and commands with it. Every method is PreserveSig, so failures come
 * back as HRESULT ints that the caller must check, rather than as exceptions. COM calls are
 * dispatched by vtable slot. Each interface therefore keeps its methods in native order, including
 * ones declared only with placeholder IntPtr arguments. Reordering or dropping any member sends
 * every later call to the wrong native method.
 */
using System;
using System.Runtime.InteropServices;

namespace LicznikMigawki {
    // PROPVARIANT: vt, potem 3 zarezerwowane ushort, wartosc na offsecie +8.
    // Sizeof = 24 na x64.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct PropVariant {
        /// <summary>
        /// Pack = 4 with four ushorts gives 8 bytes ahead of p, so p sits at offset 8 in both
        /// 32-bit and 64-bit processes. In a 32-bit process the struct is 16 bytes, and p together
        /// with p2 covers the 8-byte value area.
        /// </summary>
        public ushort vt;
        public ushort r1, r2, r3;
        public IntPtr p;   // vt=0x1F -> PWSTR, vt=0x40 -> FILETIME (8B od poczatku)
        public IntPtr p2;  // druga polowka buforu FILETIME
    }

    [ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDeviceManager {
        // GetDevices: 1. wywolanie count=0 -> count = liczba PWSTR
        [PreserveSig] int GetDevices(IntPtr ids, ref uint count);
        [PreserveSig] int RefreshDeviceList();
        /// <summary>
        /// buf is a raw pointer, so a caller can first pass IntPtr.Zero to learn the needed length
        /// through size, then allocate that much and call again.
        /// </summary>
        [PreserveSig] int GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        [PreserveSig] int GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, IntPtr buf, ref uint size);
        /// <summary>
        /// The five IntPtr arguments only hold this method's vtable slot, so GetPrivateDevices
        /// still reaches the right native entry.
        /// </summary>
        [PreserveSig] int GetDeviceProperty(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e);
        [PreserveSig] int GetPrivateDevices(IntPtr ids, ref uint count);
    }

    [ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDeviceValues {
        [PreserveSig] int GetCount(ref uint c);
        [PreserveSig] int GetAt(uint i, IntPtr key, IntPtr val);
        [PreserveSig] int SetValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int SetStringValue(ref PropertyKey k, [MarshalAs(UnmanagedType.LPWStr)] string v);
        /// <summary>
        /// String and buffer getters hand back native memory through an out IntPtr; the caller
        /// reads it with Marshal and frees it with Marshal.FreeCoTaskMem.
        /// </summary>
        [PreserveSig] int GetStringValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetUnsignedIntegerValue(ref PropertyKey k, uint v);
        [PreserveSig] int GetUnsignedIntegerValue(ref PropertyKey k, out uint v);
        [PreserveSig] int SetSignedIntegerValue(ref PropertyKey k, int v);
        [PreserveSig] int GetSignedIntegerValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetUnsignedLargeIntegerValue(ref PropertyKey k, ulong v);
        [PreserveSig] int GetUnsignedLargeIntegerValue(ref PropertyKey k, out ulong v);
        [PreserveSig] int SetSignedLargeIntegerValue(ref PropertyKey k, long v);
        [PreserveSig] int GetSignedLargeIntegerValue(ref PropertyKey k, out long v);
        [PreserveSig] int SetFloatValue(ref PropertyKey k, float v);
        [PreserveSig] int GetFloatValue(ref PropertyKey k, out float v);
        [PreserveSig] int SetErrorValue(ref PropertyKey k, int v);
        [PreserveSig] int GetErrorValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetKeyValue(ref PropertyKey k, ref PropertyKey v);
        [PreserveSig] int GetKeyValue(ref PropertyKey k, out PropertyKey v);
        /// <summary>
        /// v is a Win32 BOOL: a 4-byte int where any nonzero value means true.
        /// </summary>
        [PreserveSig] int SetBoolValue(ref PropertyKey k, int v);
        [PreserveSig] int GetBoolValue(ref PropertyKey k, out int v);
        [PreserveSig] int SetIUnknownValue(ref PropertyKey k,
            [MarshalAs(UnmanagedType.IUnknown)] object v);
        [PreserveSig] int GetIUnknownValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetGuidValue(ref PropertyKey k, ref Guid v);
        [PreserveSig] int GetGuidValue(ref PropertyKey k, out Guid v);
        [PreserveSig] int SetBufferValue(ref PropertyKey k,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] v, uint cb);
        [PreserveSig] int GetBufferValue(ref PropertyKey k, out IntPtr v, out uint cb);
        [PreserveSig] int SetIPortableDeviceValuesValue(ref PropertyKey k, IPortableDeviceValues v);
        [PreserveSig] int GetIPortableDeviceValuesValue(ref PropertyKey k, out IPortableDeviceValues v);
        [PreserveSig] int SetIPortableDevicePropVariantCollectionValue(ref PropertyKey k,
            IPortableDevicePropVariantCollection v);
        [PreserveSig] int GetIPortableDevicePropVariantCollectionValue(ref PropertyKey k,
            out IPortableDevicePropVariantCollection v);
        /// <summary>
        /// Collection types declared as IntPtr come back as raw COM references, which the caller
        /// must release with Marshal.Release.
        /// </summary>
        [PreserveSig] int SetIPortableDeviceKeyCollectionValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetIPortableDeviceKeyCollectionValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int SetIPortableDeviceValuesCollectionValue(ref PropertyKey k, IntPtr v);
        [PreserveSig] int GetIPortableDeviceValuesCollectionValue(ref PropertyKey k, out IntPtr v);
        [PreserveSig] int RemoveValue(ref PropertyKey k);
        [PreserveSig] int CopyValuesFromPropertyStore(IntPtr s);
        [PreserveSig] int CopyValuesToPropertyStore(IntPtr s);
        [PreserveSig] int Clear();
    }

    [ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDevicePropVariantCollection {
        [PreserveSig] int GetCount(ref uint c);
        /// <summary>
        /// GetAt copies item i into the caller's struct; pointer members such as p then belong to
        /// the caller, who releases them, for example with PropVariantClear.
        /// </summary>
        [PreserveSig] int GetAt(uint i, ref PropVariant v);
        [PreserveSig] int Add(ref PropVariant v);
        [PreserveSig] int GetType(out ushort vt);
        [PreserveSig] int ChangeType(ushort vt);
        [PreserveSig] int Clear();
        [PreserveSig] int RemoveAt(uint i);
    }

    [ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPortableDevice {
        /// <summary>
        /// Open must succeed, with an ID from IPortableDeviceManager.GetDevices, before SendCommand
        /// or the other calls are used.
        /// </summary>
        [PreserveSig] int Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues clientInfo);
        /// <summary>
        /// The command and its arguments travel in parameters; the device's answer arrives as a new
        /// property bag in results.
        /// </summary>
        [PreserveSig] int SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results);
        [PreserveSig] int Content(out IntPtr content);
        [PreserveSig] int Capabilities(out IntPtr caps);
        [PreserveSig] int Cancel();
        [PreserveSig] int Close();
        [PreserveSig] int Advise(uint flags, IntPtr cb, IntPtr p, out IntPtr cookie);
        [PreserveSig] int Unadvise(IntPtr cookie);
        [PreserveSig] int GetPnPDeviceID(out IntPtr id);
    }
}
