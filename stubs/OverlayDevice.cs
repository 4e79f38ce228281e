// Stand-in for the overlay hardware, which this machine lacks. It answers whether overlays are
// supported and which formats it accepts (both settable by a test), creates a surface as plain
// pixel memory, shows, hides and releases it, and tells which surface is shown.
using System;
using System.Runtime.InteropServices;

internal static unsafe class OverlayDevice
{
    internal const int E_FAIL = unchecked((int)0x80004005);
    internal const int E_INVALIDARG = unchecked((int)0x80070057);

    internal static bool SupportsOverlay = true;
    internal static Overlay.PixelFormat[] AcceptedFormats =
    {
        Overlay.PixelFormat.R8G8B8, Overlay.PixelFormat.R5G6B5, Overlay.PixelFormat.R5G5B5,
        Overlay.PixelFormat.UYVY, Overlay.PixelFormat.YUY2
    };
    internal static byte* ShownSurface;
    internal static int SurfaceCount;

    internal static int CreateSurface(int width, int height, Overlay.PixelFormat format, byte** surface)
    {
        if (width < 1 || height < 1)
        {
            return E_INVALIDARG;
        }
        if (!SupportsOverlay || Array.IndexOf(AcceptedFormats, format) < 0)
        {
            return E_FAIL;
        }
        int bytesPerPixel = format == Overlay.PixelFormat.R8G8B8 ? 3 : 2;
        *surface = (byte*)Marshal.AllocHGlobal(width * height * bytesPerPixel);
        SurfaceCount++;
        return 0;
    }

    internal static int ShowSurface(byte* surface, bool show)
    {
        if (surface == null)
        {
            return E_FAIL;
        }
        ShownSurface = show ? surface : null;
        return 0;
    }

    internal static void ReleaseSurface(byte* surface)
    {
        Marshal.FreeHGlobal((IntPtr)surface);
        SurfaceCount--;
    }
}
