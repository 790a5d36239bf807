using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace CameraViewer {
	public static class ImageUtilities {
		#region Drawing Methods
		/// <summary>
		/// Draws a rectangle.
		/// </summary>
		/// <param name="graphics">The graphics instance used for drawing.</param>
		/// <param name="pen">The pen used to draw the lines.</param>
		/// <param name="rect">The rectangle to draw.</param>
		public static void DrawRectangle(Graphics graphics, Pen pen, RectangleF rect) {
			graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
		}
		/// <summary>
		/// Draws a rectangle with a 3D effect.
		/// </summary>
		/// <param name="graphics">The graphics instance used for drawing.</param>
		/// <param name="rect">The rectangle to draw.</param>
		/// <param name="highlight">The highlight color.</param>
		/// <param name="shadow">The shadow color.</param>
		/// <param name="outwards">Indicates whether the effect should appear above or below the rectangle.</param>
		public static void Emboss(Graphics graphics, RectangleF rect, Color highlight, Color shadow, bool outwards) {
			Pen highPen = new Pen(highlight);
			Pen shadPen = new Pen(shadow);
			if (outwards) {
				graphics.DrawLine(shadPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
				graphics.DrawLine(shadPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
				graphics.DrawLine(highPen, rect.Left, rect.Top, rect.Right, rect.Top);
				graphics.DrawLine(highPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
			} else {
				graphics.DrawLine(highPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
				graphics.DrawLine(highPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
				graphics.DrawLine(shadPen, rect.Left, rect.Top, rect.Right, rect.Top);
				graphics.DrawLine(shadPen, rect.Left, rect.Top, rect.Left, rect.Bottom);
			}
			highPen.Dispose();
			shadPen.Dispose();
		}
		#endregion

		/// <summary>
		/// Saves the specified image to the specified stream using a jpeg compression.
		/// </summary>
		/// <param name="src">The image to compress.</param>
		/// <param name="dst">A stream to which the bitmap will be saved.</param>
		/// <param name="quality">The quality level to use.</param>
		public static void Compress(Bitmap src, Stream dst, long quality) {
			// Bounds are inclusive: 0 and 100 are both accepted.
			if (quality < 0 || quality > 100) {
				throw new ArgumentException("Quality must be in the range 0 - 100");
			}
			// set up parameters
			EncoderParameter qualityParameter = new EncoderParameter(Encoder.Quality, quality);
			EncoderParameters eps = new EncoderParameters(1);
			eps.Param[0] = qualityParameter;
			// get manager
			ImageCodecInfo info = FindCodecInfo("image/jpeg");
			// save using arguments
			src.Save(dst, info, eps);
		}
		/// <summary>
		/// Find the image manager for the specified mime type.
		/// </summary>
		/// <param name="mimeType">The mime type.</param>
		/// <returns>The codec info.</returns>
		private static ImageCodecInfo FindCodecInfo(string mimeType) {
			// Returns the first encoder with an exact mime type match, or null when none is
			// installed.
			ImageCodecInfo[] infos = ImageCodecInfo.GetImageEncoders();
			foreach (ImageCodecInfo info in infos) {
				if (info.MimeType == mimeType) {
					return info;
				}
			}
			return null;
		}

		/// <summary>
		/// Zooms an image to fit the specified output size.
		/// </summary>
		/// <param name="src">An image to zoom.</param>
		/// <param name="outputSize">The desired output size.</param>
		/// <returns>The zoomed image.</returns>
		public static Bitmap Zoom(Bitmap src, Size outputSize) {
			// The picture is letterboxed: ZoomToRect keeps its aspect ratio and the black clear
			// fills the unused bars.
			Rectangle drawRect = ZoomToRect(src.Size, new Rectangle(0, 0, outputSize.Width, outputSize.Height));
			Bitmap result = new Bitmap(outputSize.Width, outputSize.Height, PixelFormat.Format24bppRgb);
			Graphics g = Graphics.FromImage(result);
			g.Clear(Color.Black);
			g.DrawImage(src, drawRect);
			g.Dispose();
			g = null;
			return result;
		}
		/// <summary>
		/// Calculates a rectangle that fits within the specified rectangle and maintains an aspect ratio.
		/// </summary>
		/// <param name="size">The size whose aspect ratio is kept.</param>
		/// <param name="rect">The rectangle to fit into.</param>
		/// <returns>The centered rectangle.</returns>
		public static Rectangle ZoomToRect(Size size, Rectangle rect) {
			// A zero height in either size gives an infinite or NaN aspect, so callers should pass
			// non-empty sizes.
			float imageAspect = (float)size.Width / size.Height;
			float outputAspect = (float)rect.Width / rect.Height;
			Rectangle ret = new Rectangle();
			// Example: a 200x100 image into a 100x100 rect gives aspects 2 and 1, so width stays
			// 100, height becomes 100 * 0.5 = 50 and Y is offset by 25 to center it.
			if (imageAspect > outputAspect) { // wider than tall - x is correct
				ret.X = rect.X;
				ret.Width = rect.Width;
				float scale = outputAspect / imageAspect;
				// The cast truncates, so the fitted side can be one pixel short and the centering
				// offset rounds down.
				ret.Height = (int)(rect.Height * scale);
				ret.Y = rect.Y + (rect.Height - ret.Height)/2;
			} else { // taller than wide - y is correct
				ret.Y = rect.Y;
				ret.Height = rect.Height; 
				float scale = imageAspect / outputAspect;
				ret.Width = (int)(rect.Width * scale);
				ret.X = rect.X + (rect.Width - ret.Width)/2;
			}
			return ret;
		}
		/// <summary>
		/// Copies one bitmap into another, discarding any previous contents.
		/// </summary>
		/// <param name="image">The image to copy from.</param>
		/// <param name="result">The image to copy into. This must have the same dimensions as image, or 
		/// else the copied section may be cropped.</param>
		public static void CopyImage(Bitmap image, Bitmap result) {
			if (image == null) {
				return;
			}
			using (Graphics g = Graphics.FromImage(result)) {
				// SourceCopy replaces destination pixels, alpha included, instead of blending over
				// them, which is what discards the previous contents.
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImageUnscaled(image, 0, 0);
			}
		}

		/// <summary>
		/// Produces a resampled bitmap that keeps the aspect ratio.
		/// </summary>
		/// <param name="src">The image to resample.</param>
		/// <param name="newWidth">The desired new width.</param>
		/// <returns>The resampled image.</returns>
		public static Bitmap ResampleKeepAspect(Bitmap src, int newWidth) {
			// Integer math multiplies before dividing so precision is kept; e.g. 640x480 to width
			// 320 gives 480 * 320 / 640 = 240.
			return Resample(src, newWidth, src.Height * newWidth / src.Width);
		}

		/// <summary>
		/// Produces a resampled bitmap.
		/// </summary>
		/// <param name="src">The image to resample.</param>
		/// <param name="newWidth">The desired new width.</param>
		/// <param name="newHeight">The desired new height.</param>
		/// <returns>The resampled image.</returns>
		public static Bitmap Resample(Bitmap src, int newWidth, int newHeight) {
			// The result keeps the source pixel format, unlike Zoom, which always produces 24bpp.
			Bitmap result = new Bitmap(newWidth, newHeight, src.PixelFormat);
			Graphics g = Graphics.FromImage(result);
			g.DrawImage(src, new Rectangle(0, 0, result.Width, result.Height));
			g.Dispose(); g = null;
			return result;
		}

		/// <summary>
		/// Averages two bitmaps by merging their color channels.
		/// </summary>
		/// <param name="src1">The source image 1.</param>
		/// <param name="src2">The source image 2.</param>
		/// <param name="dst">The destination image where the result will be stored.</param>
		/// <param name="factor">The weight of the source image 1.</param>
		unsafe public static void Blend(Bitmap src1, Bitmap src2, Bitmap dst, float factor) {
			// factor weights src1 and 1 - factor weights src2; factor is expected in 0..1 so the
			// sum stays within a byte.
			float inv = 1 - factor;
			if (src1.Width != src2.Width || src1.Width != dst.Width)
				throw new ArgumentException("All bitmaps must have the same dimensions");
			if (src1.Height != src2.Height || src1.Height != dst.Height)
				throw new ArgumentException("All bitmaps must have the same dimensions");
			// All three are locked as 24bpp, so sources in other formats are converted while
			// locked.
			BitmapData data1 = src1.LockBits(new Rectangle(new Point(0, 0), src1.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			BitmapData data2 = src2.LockBits(new Rectangle(new Point(0, 0), src2.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			BitmapData data3 = dst.LockBits(new Rectangle(new Point(0, 0), dst.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			// Same size and format give all three the same stride, so the loop walks the buffers,
			// row padding included, as one flat run.
			int bytes = data1.Stride * src1.Height; // bytes = stride * height
			byte* ptr1 = (byte*)data1.Scan0.ToPointer();
			byte* ptr2 = (byte*)data2.Scan0.ToPointer();
			byte* pdst = (byte*)data3.Scan0.ToPointer();
			for (int i = 0; i < bytes; ++i) {
				byte value1 = *ptr1;
				byte value2 = *ptr2;
				// Example: values 200 and 100 with factor 0.25 give 200 * 0.25 + 100 * 0.75 = 125;
				// the cast truncates fractions.
				*pdst = (byte)(value1 * factor + value2 * inv);
				++ptr1;
				++ptr2;
				++pdst;
			}
			// Unlocking must happen for every lock, or the bitmaps stay pinned and later use of
			// them fails.
			src1.UnlockBits(data1);
			src2.UnlockBits(data2);
			dst.UnlockBits(data3);
		}
		/// <summary>
		/// Draws a rectangle with rounded corners.
		/// </summary>
		/// <param name="graphics">The graphics context to use for drawing.</param>
		/// <param name="pen">The pen to use for drawing.</param>
		/// <param name="rect">The rectangle to draw.</param>
		/// <param name="radius">The corner radius</param>
		public static void DrawRoundedRect(Graphics graphics, Pen pen, Rectangle rect, float radius) {
			RectangleF baseRect = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
			GraphicsPath gp = ImageUtilities.GetRoundedRect(baseRect, radius);
			graphics.DrawPath(pen, gp);
			gp.Dispose();
		}
		/// <summary>
		/// Fills a rectangle with rounded corners.
		/// </summary>
		/// <param name="graphics">The graphics context to use for drawing.</param>
		/// <param name="brush">The brush to use for filling.</param>
		/// <param name="rect">The rectangle to fill.</param>
		/// <param name="radius">The corner radius</param>
		public static void FillRoundedRect(Graphics graphics, Brush brush, Rectangle rect, float radius) {
			RectangleF baseRect = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
			GraphicsPath gp = ImageUtilities.GetRoundedRect(baseRect, radius);
			graphics.FillPath(brush, gp);
			gp.Dispose();
		}
		/// <summary>
		/// Gets a rectangle with rounded corners.
		/// </summary>
		/// <param name="baseRect">The rectangle.</param>
		/// <param name="radius">The corner radius.</param>
		/// <returns>The path representing the rounded rectangle.</returns>
		public static GraphicsPath GetRoundedRect(RectangleF baseRect, float radius) {
			// A zero or negative radius falls back to a plain rectangle, since AddArc needs a
			// positive size.
			if (radius <= 0.0F) {
				GraphicsPath roundedRect = new GraphicsPath();
				roundedRect.AddRectangle(baseRect);
				roundedRect.CloseFigure();
				return roundedRect;
			}
			float diameter = radius * 2.0F;
			SizeF arcSize = new SizeF(diameter, diameter);
			// The arc box starts at the top-left corner and is moved to each corner in turn; the
			// arcs go clockwise so the path joins them with straight edges.
			RectangleF arc = new RectangleF(baseRect.Location, arcSize);
			GraphicsPath path = new GraphicsPath();
			// top left arc  
			path.AddArc(arc, 180, 90);
			// top right arc  
			arc.X = baseRect.Right - diameter;
			path.AddArc(arc, 270, 90);
			// bottom right arc
			arc.Y = baseRect.Bottom - diameter;
			// Angle 0 is the right-hand point of the ellipse, so this quarter runs from right to
			// bottom.
			path.AddArc(arc, 0, 90);
			// bottom left arc
			arc.X = baseRect.Left;
			path.AddArc(arc, 90, 90);

			path.CloseFigure();
			return path;
		}
	}
}
