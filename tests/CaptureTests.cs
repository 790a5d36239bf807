namespace CameraViewer.Tests
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using CameraViewer.Capturing;
	using Xunit;

	[Collection("Process")]
	public class CaptureTests
	{
		/// <summary>
		/// Receives WM_DEVICECHANGE as the OS delivers it to the capturer's window.
		/// </summary>
		private class DeviceChangeCapturer : Capturer
		{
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
				Message m = Message.Create(this.Handle, 0x219, new IntPtr(7), IntPtr.Zero);
				this.WndProc(ref m);
			}
		}

		[Fact]
		public void DeviceChange_RebuildsTheListKeepingOrFallingBackOnTheSelection()
		{
			var capturer = new DeviceChangeCapturer("A:32x24;B:64x48");
			capturer.SelectDevice(1);

			capturer.DeviceChange("C:16x12;A:32x24;B:64x48");
			Assert.Equal(new[] { "C", "A", "B" }, capturer.DeviceNames);
			Assert.Equal(2, capturer.SelectedDevice);
			Assert.Equal(64, capturer.Width);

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
			capturer.Suspend();
		}

		[Fact]
		public void NoCamera_PreviewShowsTheNotice()
		{
			Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", null);
			using (var form = new ViewerForm())
			{
				new PreviewPresenter(form).Update();
				var shot = new Bitmap(form.PreviewBox.Width, form.PreviewBox.Height);
				form.PreviewBox.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
				ViewerTests.AssertColor(Color.Black, ViewerTests.Pixel(shot, 0.1, 0.1));
				bool text = false;
				for (int x = 0; x < shot.Width; ++x)
				{
					text |= shot.GetPixel(x, shot.Height / 2).GetBrightness() > 0.9;
				}

				Assert.True(text, "the notice's white text crosses the middle row");
			}
		}

		[Fact]
		public void UnknownDevicePath_Throws()
		{
			Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", "A:32x24");
			Assert.Throws<ArgumentException>(() => new Capture("no such path"));
		}
	}
}
