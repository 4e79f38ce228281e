/*
 * Declares a callback type that unmanaged code can invoke with an overlay surface pointer and an
 * opaque user-data pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace ManagedOverlayLib
{
	/// <summary>
	/// Cdecl makes the marshalled function pointer follow the caller-cleans-stack convention native
	/// callers expect.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void RenderingDelegate(IntPtr overlaySurface, IntPtr userData);
}
