// Stands in for libwdi's wdi-simple.exe, the WinUSB driver installer in driver/ beside the program:
// binds WinUSB to the --vid/--pid it is given (hex, e.g. 0x04A9) in the stand-in camera's state
// (kam_wiaz of the stand-in library) and exits 0; its other options are ignored.
using System;
using System.Runtime.InteropServices;

static class WdiSimple {
    [DllImport("kamera")]
    static extern void kam_wiaz(ushort vid, ushort pid);

    static int Main(string[] a) {
        int v = Array.IndexOf(a, "--vid"), p = Array.IndexOf(a, "--pid");
        kam_wiaz(Convert.ToUInt16(a[v + 1], 16), Convert.ToUInt16(a[p + 1], 16));
        return 0;
    }
}
