namespace CameraViewer.Tests
{
	using System;
	using System.Drawing;
	using System.Linq;
	using System.Threading;
	using System.Windows.Forms;
	using CameraViewer.Capturing;
	using Xunit;

	public class CaptureTests
	{
		/// <summary>
		/// Receives WM_DEVICECHANGE as the OS delivers it to the capturer's window.
		/// </summary>
		private class DeviceChangeCapturer : Capturer
		{
			/// <summary>
			/// Plug runs as the base-constructor argument, so the variable is set before Capturer's
			/// constructor runs.
			/// </summary>
			public DeviceChangeCapturer(string devices)
				: base(Plug(devices))
			{
			}

			private static Form Plug(string devices)
			{
				Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", devices);
				return new Form();
			}

			public void DeviceChange(string devices)
			{
				Plug(devices);
				// WndProc is called directly rather than posted, so the rebuild has finished when
				// DeviceChange returns.
				Message m = Message.Create(this.Handle, 0x219, new IntPtr(7), IntPtr.Zero);
				this.WndProc(ref m);
			}
		}

		[Fact]
		public void DeviceChange_RebuildsTheListKeepingOrFallingBackOnTheSelection()
		{
			var capturer = new DeviceChangeCapturer("A:32x24;B:64x48");
			// Selecting B and then inserting C ahead of it shows that the selection follows the
			// camera, not the index: B moves from 1 to 2.
			capturer.SelectDevice(1);

			capturer.DeviceChange("C:16x12;A:32x24;B:64x48");
			Assert.Equal(new[] { "C", "A", "B" }, capturer.DeviceNames);
			Assert.Equal(2, capturer.SelectedDevice);
			Assert.Equal(64, capturer.Width);

			// With B gone the selection falls back to index 0, here C at 16 pixels wide.
			capturer.DeviceChange("C:16x12;A:32x24");
			Assert.Equal(0, capturer.SelectedDevice);
			Assert.Equal(16, capturer.Width);

			capturer.DeviceChange(string.Empty);
			Assert.False(capturer.Ready);
			Assert.Empty(capturer.DeviceNames);
			Assert.Null(capturer.GetPreviewImage());

			capturer.DeviceChange("B:64x48");
			Assert.True(capturer.Ready);
			Assert.Equal(0, capturer.SelectedDevice);
			Assert.Equal(64, capturer.GetPreviewImage().Width);

			// A camera whose graph fails to open (the stand-in can't draw 0x0) leaves later changes
			// handled.
			capturer.DeviceChange("Broken:0x0");
			capturer.DeviceChange("A:32x24");
			Assert.Equal(32, capturer.GetPreviewImage().Width);
			capturer.Suspend();
		}

		/// <summary>
		/// The brightest channel value along the middle row of the stand-in's bottom band, where
		/// its white square moves.
		/// </summary>
		private static int BottomBandBrightest(Bitmap picture)
		{
			// For 48 rows the band covers rows 42 to 47 and this picks row 45; the band is black
			// apart from the white square, so one channel is enough.
			int y = picture.Height - (picture.Height / 16);
			return Enumerable.Range(0, picture.Width).Max(x => (int)picture.GetPixel(x, y).G);
		}

		[Fact]
		public void Still_IsTheCamerasSizeUprightAndAveragedOverFrameAverageCount()
		{
			// 162 pixels of 3 bytes make rows padded to 488 bytes.
			var capturer = new DeviceChangeCapturer("A:162x48");
			Bitmap still = capturer.Capture();
			Assert.Equal(new Size(162, 48), still.Size);
			ViewerTests.AssertColor(ViewerTests.Green, still.GetPixel(2, 2));
			ViewerTests.AssertColor(ViewerTests.Red, still.GetPixel(159, 2));

			// A count below 1 is kept as 1: one frame, with its square white.
			capturer.CurrentSettings.FrameAverageCount = 0;
			Assert.Equal(255, BottomBandBrightest(capturer.Capture()));

			// Four frames spread the square over four places, each white in one frame of four.
			capturer.CurrentSettings.FrameAverageCount = 4;
			// The 48-row camera has 6-pixel squares, so 27 places along 162 pixels; 255 / 4 is 63,
			// and the range allows 55 to 71.
			int brightest = BottomBandBrightest(capturer.Capture());
			Assert.InRange(brightest, 255 / 4 - 8, 255 / 4 + 8);
			capturer.Suspend();
		}

		[Theory]
		[InlineData(Alignment.Normal, 0, 0)]
		[InlineData(Alignment.UpsideDown, 1, 1)]
		[InlineData(Alignment.FlipHorizontal, 1, 0)]
		[InlineData(Alignment.FlipVertical, 0, 1)]
		public void Alignment_PutsTheGreenCornerWhereItBelongsInStillAndPreview(Alignment alignment, int right, int bottom)
		{
			var capturer = new DeviceChangeCapturer("A:64x48");
			capturer.CurrentSettings.Alignment = alignment;
			// In the 64x48 picture the green quarter covers x 0 to 15 and y 0 to 5, so 2 is inside
			// it and 61 and 45 are its mirror positions.
			int x = right == 1 ? 61 : 2;
			int y = bottom == 1 ? 45 : 2;
			ViewerTests.AssertColor(ViewerTests.Green, capturer.Capture().GetPixel(x, y));
			ViewerTests.AssertColor(ViewerTests.Green, capturer.GetPreviewImage().GetPixel(x, y));
			capturer.Suspend();
		}

		[Fact]
		public void Settings_SurviveADeviceChangeAndANewCameraGetsTheDefaults()
		{
			var capturer = new DeviceChangeCapturer("A:64x48");
			capturer.CurrentSettings.Alignment = Alignment.UpsideDown;
			capturer.CurrentSettings.FrameAverageCount = 3;

			capturer.DeviceChange("B:32x24;A:64x48");
			// Inserting B before A moves A to index 1, and its settings move with it.
			Assert.Equal(1, capturer.SelectedDevice);
			Assert.Equal(Alignment.UpsideDown, capturer.CurrentSettings.Alignment);
			Assert.Equal(3, capturer.CurrentSettings.FrameAverageCount);
			// (61, 45) is the green corner turned upside down, so A's preview still uses the kept
			// alignment.
			ViewerTests.AssertColor(ViewerTests.Green, capturer.GetPreviewImage().GetPixel(61, 45));
			Assert.Equal(Alignment.Normal, capturer.DeviceSettings[0].Alignment);
			Assert.Equal(1, capturer.DeviceSettings[0].FrameAverageCount);
			capturer.Suspend();
		}

		[Fact]
		public void Suspend_HoldsThePictureAndResumeBringsFramesBack()
		{
			var capturer = new DeviceChangeCapturer("A:64x48");
			capturer.Capture();
			capturer.Suspend();
			// Row 45 crosses the bottom band, where the square moves every frame, so equal rows
			// 200 ms apart mean no frame reached the preview.
			int[] before = Enumerable.Range(0, 64).Select(x => capturer.GetPreviewImage().GetPixel(x, 45).ToArgb()).ToArray();
			Thread.Sleep(200);
			int[] after = Enumerable.Range(0, 64).Select(x => capturer.GetPreviewImage().GetPixel(x, 45).ToArgb()).ToArray();
			Assert.Equal(before, after);

			Bitmap none = new Bitmap(1, 1);
			// none starts as a 1x1 bitmap, so the later Null check passes only if Capture returned
			// null.
			var waiting = new Thread(() => none = capturer.Capture()) { IsBackground = true };
			waiting.Start();
			Assert.True(waiting.Join(10000), "a still asked for while suspended gives up");
			Assert.Null(none);

			capturer.Resume();
			var still = new Thread(() => capturer.Capture()) { IsBackground = true };
			still.Start();
			Assert.True(still.Join(5000), "a still arrives after Resume");
			capturer.Suspend();
		}

		[Fact]
		public void UnknownDevicePath_Throws()
		{
			Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "A:32x24");
			// Only camera A exists, so no device has this path.
			Assert.Throws<ArgumentException>(() => new Capture("no such path"));
		}
	}
}
