/*
 * Enumerates five pixel layouts, each pinned to an explicit integer from 0 to 4.
 */
namespace ManagedOverlayLib
{
	public enum PixelFormat
	{
		YUY2 = 4,
		UYVY = 3,
		R5G5B5 = 2,
		R5G6B5 = 1,
		R8G8B8 = 0
	}
}
