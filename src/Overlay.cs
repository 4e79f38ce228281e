using System;
using System.Runtime.InteropServices;

namespace Overlay
{
    /// <summary>
    /// The native pixel formats; the numbers are those of ManagedOverlayLib.PixelFormat.
    /// </summary>
    internal enum PixelFormat
    {
        R8G8B8 = 0,
        R5G6B5 = 1,
        R5G5B5 = 2,
        UYVY = 3,
        YUY2 = 4
    }

    /// <summary>
    /// Four ints: x, y, width, height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct Rectangle
    {
    }

    /// <summary>
    /// Eleven ints, the data pointer first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 44)]
    internal struct ImageRgb
    {
    }

    /// <summary>
    /// The native overlay manager; its member functions are in Module1. surface is the overlay
    /// device's surface, null when none is held; renderingCallback draws on it, null when none.
    /// </summary>
    internal unsafe struct OverlayManager
    {
        internal byte* surface;
        internal int width;
        internal int height;
        internal PixelFormat format;
        internal delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void> renderingCallback;
    }
}
