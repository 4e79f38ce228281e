/*
 * Declares a public Blitter class that has no members.
 */
namespace ManagedOverlayLib
{
	public class Blitter
	{
	}
}
