namespace CameraViewer.Capturing
{
	using System;
	using System.Runtime.InteropServices;

	public static class MemUtils
	{
		[DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
		private unsafe static extern bool CopyMemory(byte* dst, byte* src, int len);

		/// <summary>
		/// Takes the source before the destination, the reverse order of CopyMemory.
		/// </summary>
		public unsafe static void Copy(IntPtr src, IntPtr dst, int len)
		{
			CopyMemory((byte*)dst.ToPointer(), (byte*)src.ToPointer(), len);
		}
	}
}
