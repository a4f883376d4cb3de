/*
 * Declares the user32 and gdi32 calls and the structs they take, for device contexts, DIB
 * sections, key state, window placement and layered-window updates. Callers pair each acquire call
 * with its release call.
 */
using System;
using System.Runtime.InteropServices;

// Small P/Invoke surface kept in one place so the rest of the program uses
// normal C# method calls.
internal static class Gdi {
    /// <summary>
    /// A DC from GetDC goes back through ReleaseDC with the same window, while one from
    /// CreateCompatibleDC is freed with DeleteDC instead.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")]
    internal static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("gdi32.dll")]
    internal static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    internal static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")]
    internal static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(IntPtr value);
    /// <summary>
    /// The out pointer gives direct access to the bitmap's pixel memory, and the returned handle is
    /// a GDI object that needs DeleteObject once it is selected out of its DC.
    /// </summary>
    [DllImport("gdi32.dll")]
    internal static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage,
        out IntPtr pixels, IntPtr section, uint offset);
    /// <summary>
    /// SetLastError lets a failed update be read through Marshal.GetLastWin32Error, and Pt serves
    /// here as destination point, size and source origin.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UpdateLayeredWindow(IntPtr window, IntPtr dc, ref Pt point, ref Pt size,
        IntPtr buffer, ref Pt source, uint color, ref Blend blend, uint flags);
    // Blend is the Win32 BLENDFUNCTION struct whose fields control per-pixel
    // opacity.
    internal struct Pt { internal int x, y; internal Pt(int x, int y) { this.x = x; this.y = y; } }
    /// <summary>
    /// Field order follows BITMAPINFOHEADER: size holds the struct's own byte count, and a negative
    /// height gives top-down rows.
    /// </summary>
    internal struct BitmapHeader {
        internal uint size; internal int width; internal int height; internal ushort planes;
        internal ushort bits; internal uint compression; internal uint bytes; internal int dpiX;
        internal int dpiY; internal uint colors; internal uint important;
    }
    internal struct BitmapInfo { internal BitmapHeader header; internal uint color; }
    internal struct Blend { internal byte operation, flags, opacity, alpha; }
}
