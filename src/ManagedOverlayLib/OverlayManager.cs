/*
 * Wraps a native overlay manager behind a managed IDisposable, with each property and method
 * forwarding to a Module1 function that takes the stored native pointer. The constructor allocates
 * and zeroes the native object. Dispose(true) then restores its state, deletes it and nulls the
 * pointer, so a second Dispose does nothing. The rendering callback delegate is held in a field
 * beside the function pointer handed to native code.
 */
using System;
using System.Runtime.InteropServices;

namespace ManagedOverlayLib
{
    public unsafe class OverlayManager : IDisposable
    {
        /// <summary>
        /// Creates the native manager, with no surface yet; Dispose frees it.
        /// </summary>
        public OverlayManager()
        {
            // Allocates unmanaged memory the size of the native struct, and the next line zeroes
            // it so later native calls start from a default value.
            impl_ = (Overlay.OverlayManager*)Marshal.AllocHGlobal(sizeof(Overlay.OverlayManager));
            *impl_ = default;
        }
        /// <summary>
        /// Same teardown as Dispose(true): restore state before delete, then null impl_ so a
        /// repeated call skips both native calls.
        /// </summary>
        private void Delete()
        {
            Overlay.OverlayManager* nativeThis = impl_;
            if (nativeThis != null)
            {
                Module1.OverlayManager_RestoreState(nativeThis);
                Module1.delete(nativeThis);
            }
            impl_ = null;
        }
        public bool SupportAvailable
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                return Module1.SupportAvailable(impl_);
            }
        }
        public bool IsInitialized
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                return Module1.IsInitialized(impl_);
            }
        }
        public void Reset(Int32 width, Int32 height)
        {
            Module1.Reset(impl_, width, height);
        }
        public void ShowOverlay([MarshalAsAttribute(UnmanagedType.U1)] bool show)
        {
            Module1.ShowOverlay(impl_, show);
        }
        public void ShowOverlay()
        {
            Module1.ShowOverlay(impl_, true);
        }
        public Enum PixelFormat
        {
            get
            {
                // Maps each known native format to its managed counterpart, and any other value
                // falls through to the exception below.
                switch (Module1.PixelFormat(impl_))
                {
                    case Overlay.PixelFormat.R8G8B8: return ManagedOverlayLib.PixelFormat.R8G8B8;
                    case Overlay.PixelFormat.R5G6B5: return ManagedOverlayLib.PixelFormat.R5G6B5;
                    case Overlay.PixelFormat.R5G5B5: return ManagedOverlayLib.PixelFormat.R5G5B5;
                    case Overlay.PixelFormat.UYVY: return ManagedOverlayLib.PixelFormat.UYVY;
                    case Overlay.PixelFormat.YUY2: return ManagedOverlayLib.PixelFormat.YUY2;
                }
                throw new Exception("Unknown pixel format returned by native overlay manager");
            }
        }
        public Int32 Width
        {
            get
            {
                return Module1.Width(impl_);
            }
        }
        public Int32 Height
        {
            get
            {
                return Module1.Height(impl_);
            }
        }
        public RenderingDelegate RenderingCallback
        {
            get
            {
                return renderingCallback;
            }
            set
            {
                renderingCallback = value;
                // Null becomes IntPtr.Zero; otherwise the renderingCallback field keeps the
                // delegate reachable so the function pointer given to native code stays valid.
                Module1.SetRenderingCallback(impl_, value == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(value));
            }
        }
        private RenderingDelegate renderingCallback;
        private Overlay.OverlayManager* impl_;
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
        {
            // When disposing is false it returns at once and leaves the native object in place.
            if (!disposing)
            {
                return;
            }
            Overlay.OverlayManager* nativeThis = impl_;
            if (nativeThis != null)
            {
                Module1.OverlayManager_RestoreState(nativeThis);
                Module1.delete(nativeThis);
            }
            impl_ = null;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
