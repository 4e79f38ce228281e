/*
 * Runs the overlay manager once: it creates a surface of the requested size, prints its format,
 * installs a callback that fills every surface byte with 0x80, then shows and hides the overlay
 * before the using block disposes the manager.
 */
using System;
using ManagedOverlayLib;

namespace OverlayDemo
{
    /// <summary>
    /// Usage: OverlayDemo [width height], 320 240 by default.
    /// </summary>
    public static class Program
    {
        public static unsafe void Main(string[] args)
        {
            // Both sizes are read only when at least two arguments are given, so a single argument
            // is ignored and 320 by 240 is used.
            int width = args.Length > 1 ? int.Parse(args[0]) : 320;
            int height = args.Length > 1 ? int.Parse(args[1]) : 240;
            using (OverlayManager overlay = new OverlayManager())
            {
                Console.WriteLine("SupportAvailable: {0}", overlay.SupportAvailable);
                overlay.Reset(width, height);
                Console.WriteLine("Width: {0}, Height: {1}, PixelFormat: {2}", overlay.Width, overlay.Height, overlay.PixelFormat);
                // R8G8B8 takes 3 bytes a pixel and every other format 2, so a 320x240 R8G8B8
                // surface spans 230400 bytes.
                int bytesPerPixel = overlay.PixelFormat.Equals(PixelFormat.R8G8B8) ? 3 : 2;
                overlay.RenderingCallback = (surface, userData) =>
                {
                    new Span<byte>((void*)surface, overlay.Width * overlay.Height * bytesPerPixel).Fill(0x80);
                    Console.WriteLine("Drew on a {0}x{1} surface", overlay.Width, overlay.Height);
                };
                overlay.ShowOverlay();
                overlay.ShowOverlay(false);
            }
        }
    }
}
