using System;
using System.Runtime.InteropServices;
using ManagedOverlayLib;
using Xunit;

namespace ManagedOverlayLib.Tests
{
    // Every test that changes the stand-in device's settings is in this one class, so none run at once.
    public unsafe class OverlayManagerTests : IDisposable
    {
        /// <summary>
        /// Saves the full format list before any test replaces it.
        /// </summary>
        private static readonly Overlay.PixelFormat[] AllFormats = OverlayDevice.AcceptedFormats;

        public void Dispose()
        {
            OverlayDevice.SupportsOverlay = true;
            OverlayDevice.AcceptedFormats = AllFormats;
        }

        [Fact]
        public void SupportAvailableIsTheDevicesAnswer()
        {
            using var manager = new OverlayManager();
            Assert.True(manager.SupportAvailable);

            OverlayDevice.SupportsOverlay = false;
            Assert.False(manager.SupportAvailable);
            // With support off the device returns E_FAIL, which surfaces as a COMException and
            // leaves the manager uninitialized.
            Assert.Throws<COMException>(() => manager.Reset(320, 240));
            Assert.False(manager.IsInitialized);
        }

        [Fact]
        public void ResetCreatesAHiddenSurfaceInTheFirstAcceptedFormat()
        {
            using var manager = new OverlayManager();
            manager.Reset(320, 240);
            Assert.True(manager.IsInitialized);
            Assert.Equal(320, manager.Width);
            Assert.Equal(240, manager.Height);
            Assert.Equal(PixelFormat.R8G8B8, manager.PixelFormat);
            Assert.True(OverlayDevice.ShownSurface == null);

            // The manager is expected to pick UYVY although YUY2 comes first in this array.
            OverlayDevice.AcceptedFormats = new[] { Overlay.PixelFormat.YUY2, Overlay.PixelFormat.UYVY };
            manager.Reset(320, 240);
            Assert.Equal(PixelFormat.UYVY, manager.PixelFormat);
        }

        [Fact]
        public void ResetAgainReleasesTheFirstSurface()
        {
            using var manager = new OverlayManager();
            // SurfaceCount is shared by all tests, so the test compares it with a snapshot instead
            // of with zero: two resets adding only one surface means the first one was released.
            int surfaces = OverlayDevice.SurfaceCount;
            manager.Reset(320, 240);
            manager.Reset(64, 32);
            Assert.Equal(surfaces + 1, OverlayDevice.SurfaceCount);
            Assert.Equal(64, manager.Width);
            Assert.Equal(32, manager.Height);
        }

        [Fact]
        public void ShowOverlayShowsAndHidesTheSurface()
        {
            using var manager = new OverlayManager();
            manager.Reset(320, 240);
            manager.ShowOverlay();
            Assert.True(OverlayDevice.ShownSurface != null);
            manager.ShowOverlay(false);
            Assert.True(OverlayDevice.ShownSurface == null);
            manager.ShowOverlay(true);
            Assert.True(OverlayDevice.ShownSurface != null);
        }

        [Fact]
        public void ShowOverlayDrawsThroughTheRenderingCallbackFirst()
        {
            using var manager = new OverlayManager();
            manager.Reset(4, 2);
            int calls = 0;
            // Starts at -1 so that a zero passed by the manager can be told apart from no call.
            IntPtr seenUserData = -1;
            manager.RenderingCallback = (surface, userData) =>
            {
                calls++;
                seenUserData = userData;
                // A 4x2 surface in the default R8G8B8 format is 4 * 2 * 3 = 24 bytes; writing i +
                // 1 makes every byte non-zero and distinct.
                for (int i = 0; i < 4 * 2 * 3; i++)
                {
                    ((byte*)surface)[i] = (byte)(i + 1);
                }
            };
            manager.ShowOverlay();
            Assert.Equal(1, calls);
            Assert.Equal(IntPtr.Zero, seenUserData);
            for (int i = 0; i < 4 * 2 * 3; i++)
            {
                // The shown surface is the memory the callback wrote, so drawing reached the
                // displayed surface.
                Assert.Equal((byte)(i + 1), OverlayDevice.ShownSurface[i]);
            }

            manager.ShowOverlay(false);
            manager.RenderingCallback = null;
            // With the callback cleared, showing again must not call the old one, so calls stays
            // 1.
            manager.ShowOverlay();
            Assert.Equal(1, calls);
        }

        [Fact]
        public void DisposeRestoresTheDisplayOnce()
        {
            int surfaces = OverlayDevice.SurfaceCount;
            var manager = new OverlayManager();
            manager.Reset(320, 240);
            manager.ShowOverlay();
            manager.Dispose();
            Assert.True(OverlayDevice.ShownSurface == null);
            Assert.Equal(surfaces, OverlayDevice.SurfaceCount);
            // A second Dispose must complete without throwing.
            manager.Dispose();
        }

        [Fact]
        public void CallsWithoutASurfaceFail()
        {
            using var manager = new OverlayManager();
            // Assert.Throws matches the exact type, so PixelFormat must throw a plain Exception
            // here.
            Assert.Throws<Exception>(() => manager.PixelFormat);
            Assert.Throws<COMException>(() => manager.ShowOverlay());
            // A zero width makes the device return E_INVALIDARG, which becomes an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => manager.Reset(0, 240));
            Assert.False(manager.IsInitialized);
        }
    }
}
