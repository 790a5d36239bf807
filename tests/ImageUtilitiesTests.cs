/*
 * Checks the static ImageUtilities helpers on small solid or patterned bitmaps: JPEG compression,
 * fitting a size into a rectangle, letterboxing, resampling, pixel copy and blend, and outline,
 * emboss and rounded-rectangle drawing. Filled and Draw build the inputs, and results are read
 * back at pixels chosen by worked geometry: inside a shape, on an edge or at a corner.
 */
namespace CameraViewer.Tests
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using Xunit;

	public class ImageUtilitiesTests
	{
		/// <summary>
		/// A new bitmap cleared to one colour, 24-bit RGB unless another format is asked for.
		/// </summary>
		private static Bitmap Filled(int width, int height, Color color, PixelFormat format = PixelFormat.Format24bppRgb)
		{
			var bitmap = new Bitmap(width, height, format);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(color);
			}

			return bitmap;
		}

		private static void Draw(Bitmap bitmap, Action<Graphics> draw)
		{
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				draw(g);
			}
		}

		/// <summary>
		/// Encodes into a fresh stream and returns only its byte count, the measure the quality
		/// check compares.
		/// </summary>
		private static long JpegLength(Bitmap picture, long quality)
		{
			using (var stream = new MemoryStream())
			{
				ImageUtilities.Compress(picture, stream, quality);
				return stream.Length;
			}
		}

		[Fact]
		public void Compress_WritesAJpegThatDecodesBackSmallerAtLowerQuality()
		{
			var stream = new MemoryStream();
			ImageUtilities.Compress(Filled(64, 48, Color.FromArgb(200, 100, 50)), stream, 90);
			stream.Position = 0;
			var decoded = new Bitmap(stream);
			Assert.Equal(ImageFormat.Jpeg, decoded.RawFormat);
			Assert.Equal(new Size(64, 48), decoded.Size);
			ViewerTests.AssertColor(Color.FromArgb(200, 100, 50), decoded.GetPixel(32, 24));

			// Seeded noise gives the encoder detail to drop, so the length falls clearly with
			// quality, unlike with a flat picture.
			var random = new Random(1);
			var detailed = new Bitmap(64, 48, PixelFormat.Format24bppRgb);
			for (int i = 0; i < 64 * 48; ++i)
			{
				detailed.SetPixel(i % 64, i / 64, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
			}

			Assert.True(JpegLength(detailed, 0) < JpegLength(detailed, 100));
			// Quality is bounded to 0 through 100, and either neighbour throws.
			Assert.Throws<ArgumentException>(() => JpegLength(detailed, -1));
			Assert.Throws<ArgumentException>(() => JpegLength(detailed, 101));
		}

		[Fact]
		public void ZoomToRect_CentresTheKeptAspectInAWiderAndATallerTarget()
		{
			// 4:3 into 200x75: the height limits, scale 25 gives 100x75, centred at x 10 + 50 =
			// 60. Into 100x300 the width limits, and y is 20 + 112.5, landing on 132.
			Assert.Equal(new Rectangle(60, 20, 100, 75), ImageUtilities.ZoomToRect(new Size(4, 3), new Rectangle(10, 20, 200, 75)));
			Assert.Equal(new Rectangle(10, 132, 100, 75), ImageUtilities.ZoomToRect(new Size(4, 3), new Rectangle(10, 20, 100, 300)));
		}

		[Fact]
		public void Zoom_LetterboxesOntoBlackAtTheOutputSize()
		{
			// A 40x30 picture scaled by 50/30 is about 67 wide, spanning roughly x 17 to 83 of
			// 100, so x 5 and 95 fall in black bars and x 50 is red.
			Bitmap zoomed = ImageUtilities.Zoom(Filled(40, 30, Color.Red), new Size(100, 50));
			Assert.Equal(new Size(100, 50), zoomed.Size);
			Assert.Equal(PixelFormat.Format24bppRgb, zoomed.PixelFormat);
			Assert.Equal(Color.Black.ToArgb(), zoomed.GetPixel(5, 25).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), zoomed.GetPixel(50, 25).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), zoomed.GetPixel(95, 25).ToArgb());
		}

		[Fact]
		public void Resample_GivesTheAskedSizeAndKeepAspectDerivesTheHeight()
		{
			Bitmap source = Filled(640, 480, Color.Red, PixelFormat.Format32bppArgb);
			// 100x50 ignores the 4:3 aspect, and the source's 32-bit ARGB format is kept.
			Bitmap resampled = ImageUtilities.Resample(source, 100, 50);
			Assert.Equal(new Size(100, 50), resampled.Size);
			Assert.Equal(PixelFormat.Format32bppArgb, resampled.PixelFormat);
			// 320 x 480 / 640 gives the 240 height.
			Assert.Equal(new Size(320, 240), ImageUtilities.ResampleKeepAspect(source, 320).Size);
		}

		[Fact]
		public void CopyImage_ReplacesTheDestinationsPixelsAndIgnoresANullSource()
		{
			Bitmap destination = Filled(8, 8, Color.Blue, PixelFormat.Format32bppArgb);
			ImageUtilities.CopyImage(null, destination);
			Assert.Equal(Color.Blue.ToArgb(), destination.GetPixel(4, 4).ToArgb());

			// Half-transparent red must arrive with alpha 128 unchanged; drawing it over the blue
			// would have blended the two.
			ImageUtilities.CopyImage(Filled(8, 8, Color.FromArgb(128, 255, 0, 0), PixelFormat.Format32bppArgb), destination);
			Assert.Equal(Color.FromArgb(128, 255, 0, 0).ToArgb(), destination.GetPixel(4, 4).ToArgb());
		}

		[Fact]
		public void Blend_WeightsTheFirstByFactorAndTheSecondByTheRest()
		{
			// Three pixels of 24 bits make rows padded to 12 bytes.
			Bitmap blended = Filled(3, 3, Color.Black);
			// 0.25 x 200 + 0.75 x 100 = 125 in each channel.
			ImageUtilities.Blend(Filled(3, 3, Color.FromArgb(200, 200, 200)), Filled(3, 3, Color.FromArgb(100, 100, 100)), blended, 0.25f);
			for (int i = 0; i < 9; ++i)
			{
				Assert.Equal(Color.FromArgb(125, 125, 125).ToArgb(), blended.GetPixel(i % 3, i / 3).ToArgb());
			}

			// A second source of another width, or a destination of another height, throws.
			Assert.Throws<ArgumentException>(() => ImageUtilities.Blend(Filled(3, 3, Color.Red), Filled(4, 3, Color.Red), blended, 0.5f));
			Assert.Throws<ArgumentException>(() => ImageUtilities.Blend(Filled(3, 3, Color.Red), Filled(3, 3, Color.Red), Filled(3, 4, Color.Red), 0.5f));
		}

		[Fact]
		public void DrawRectangleAndEmboss_DrawTheOutlineWithTheHighlightOnTheOutwardsEdges()
		{
			Bitmap drawn = Filled(20, 20, Color.Gray);
			Draw(drawn, g => ImageUtilities.DrawRectangle(g, Pens.Black, new RectangleF(2, 2, 10, 10)));
			// The 10x10 rectangle from 2 has edges at x 2 and 12; the centre stays gray, so only
			// the outline is drawn.
			Assert.Equal(Color.Black.ToArgb(), drawn.GetPixel(2, 7).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), drawn.GetPixel(12, 7).ToArgb());
			Assert.Equal(Color.Gray.ToArgb(), drawn.GetPixel(7, 7).ToArgb());

			Bitmap outwards = Filled(20, 20, Color.Gray);
			// With true the top and left edges take the first colour and the bottom and right the
			// second; false swaps them.
			Draw(outwards, g => ImageUtilities.Emboss(g, new RectangleF(2, 2, 10, 10), Color.White, Color.Black, true));
			Bitmap inwards = Filled(20, 20, Color.Gray);
			Draw(inwards, g => ImageUtilities.Emboss(g, new RectangleF(2, 2, 10, 10), Color.White, Color.Black, false));
			foreach (Point edge in new[] { new Point(7, 2), new Point(2, 7) })
			{
				Assert.Equal(Color.White.ToArgb(), outwards.GetPixel(edge.X, edge.Y).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), inwards.GetPixel(edge.X, edge.Y).ToArgb());
			}

			foreach (Point edge in new[] { new Point(7, 12), new Point(12, 7) })
			{
				Assert.Equal(Color.Black.ToArgb(), outwards.GetPixel(edge.X, edge.Y).ToArgb());
				Assert.Equal(Color.White.ToArgb(), inwards.GetPixel(edge.X, edge.Y).ToArgb());
			}
		}

		[Fact]
		public void RoundedRect_LeavesTheCornersUnpaintedUnlessTheRadiusIsZero()
		{
			// 19x19 keeps the outline's right and bottom edges inside the 20x20 bitmap.
			var rect = new Rectangle(0, 0, 19, 19);
			Bitmap outlined = Filled(20, 20, Color.White);
			Draw(outlined, g => ImageUtilities.DrawRoundedRect(g, Pens.Black, rect, 5));
			Assert.Equal(Color.Black.ToArgb(), outlined.GetPixel(10, 0).ToArgb());
			// A radius of 5 curves away from (0, 0), leaving that corner white.
			Assert.Equal(Color.White.ToArgb(), outlined.GetPixel(0, 0).ToArgb());

			Bitmap filled = Filled(20, 20, Color.White);
			Draw(filled, g => ImageUtilities.FillRoundedRect(g, Brushes.Black, rect, 5));
			Assert.Equal(Color.Black.ToArgb(), filled.GetPixel(10, 10).ToArgb());
			Assert.Equal(Color.White.ToArgb(), filled.GetPixel(0, 0).ToArgb());

			Bitmap square = Filled(20, 20, Color.White);
			Draw(square, g => ImageUtilities.FillRoundedRect(g, Brushes.Black, rect, 0));
			// With radius 0 the shape is a plain square and reaches the corner.
			Assert.Equal(Color.Black.ToArgb(), square.GetPixel(0, 0).ToArgb());
		}
	}
}
