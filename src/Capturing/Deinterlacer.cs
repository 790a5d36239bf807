/*
 * Deinterlaces in place by copying each even row over the odd row below it, keeping one field at
 * half the vertical resolution.
 */
namespace CameraViewer.Capturing
{
	using System.Drawing;
	using System.Drawing.Imaging;

	public static class Deinterlacer
	{
		public static unsafe void Bob(Bitmap image)
		{
			BitmapData data = image.LockBits(
				new Rectangle(0, 0, image.Width, image.Height),
				ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

			int stride = data.Stride;
			int height = image.Height;
			int rowLength = image.Width * 3;

			// With height 5, row 0 goes to row 1 and row 2 to row 3, while row 4 stays as it is.
			for (int i = 0; i + 1 < height; i += 2)
			{
				byte* src = (byte*)data.Scan0.ToPointer() + i * stride;
				byte* dst = (byte*)data.Scan0.ToPointer() + (i + 1) * stride;
				for (int j = 0; j < rowLength; j++)
				{
					*dst++ = *src++;
				}
			}

			image.UnlockBits(data);
		}
	}
}
