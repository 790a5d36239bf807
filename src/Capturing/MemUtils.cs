/*
 * Copies len bytes between raw addresses; both regions must span len bytes.
 */
namespace CameraViewer.Capturing
{
	using System;

	public static class MemUtils
	{
		public unsafe static void Copy(IntPtr src, IntPtr dst, int len)
		{
			Buffer.MemoryCopy(src.ToPointer(), dst.ToPointer(), len, len);
		}
	}
}
