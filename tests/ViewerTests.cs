// DIRECTSHOW_DEVICES and WinForms are process-wide, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CameraViewer.Tests
{
	using System;
	using System.Drawing;
	using System.Linq;
	using System.Threading;
	using System.Windows.Forms;
	using CameraViewer.Capturing;
	using Xunit;

	public class ViewerTests
	{
		internal static readonly Color Green = Color.FromArgb(0, 255, 0);
		internal static readonly Color Red = Color.FromArgb(255, 0, 0);

		/// <summary>
		/// Joins the form and the presenter as Program does, with the given stand-in cameras.
		/// </summary>
		private static ViewerForm StartViewer(string devices, out PreviewPresenter presenter)
		{
			Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", devices);
			var form = new ViewerForm();
			presenter = new PreviewPresenter(form);
			return form;
		}

		/// <summary>
		/// Lets a few frames arrive, updates the preview as Program's timer does and returns what
		/// the preview box paints.
		/// </summary>
		private static Bitmap Preview(ViewerForm form, PreviewPresenter presenter)
		{
			Thread.Sleep(300);
			presenter.Update();
			var shot = new Bitmap(form.PreviewBox.Width, form.PreviewBox.Height);
			form.PreviewBox.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
			return shot;
		}

		/// <summary>
		/// Scaling blends neighbouring pixels a little, so each channel may be off by a few steps.
		/// </summary>
		internal static void AssertColor(Color expected, Color actual)
		{
			Assert.True(
				Math.Abs(expected.R - actual.R) < 32 && Math.Abs(expected.G - actual.G) < 32 && Math.Abs(expected.B - actual.B) < 32,
				"expected " + expected + " but was " + actual);
		}

		/// <summary>
		/// The pixel at the given fractions of the picture's width and height.
		/// </summary>
		internal static Color Pixel(Bitmap picture, double x, double y)
		{
			return picture.GetPixel((int)(picture.Width * x), (int)(picture.Height * y));
		}

		/// <summary>
		/// The fraction of the preview's height at the middle of the top band of a picture with the
		/// given aspect, fitted across the preview's width.
		/// </summary>
		private static double TopBand(Bitmap shot, double aspect)
		{
			double pictureHeight = shot.Width / aspect / shot.Height;
			return 0.5 - (pictureHeight / 2) + (pictureHeight / 16);
		}

		[Fact]
		public void Start_OpensTheWindowWithTheListAboveTheCamerasPicture()
		{
			PreviewPresenter presenter;
			using (ViewerForm form = StartViewer("USB Camera", out presenter))
			{
				Assert.Equal("Camera Viewer", form.Text);
				Assert.True(form.Controls.OfType<ComboBox>().Single().Bottom <= form.PreviewBox.Top);
				Bitmap shot = Preview(form, presenter);
				AssertColor(Green, Pixel(shot, 0.05, TopBand(shot, 640.0 / 480)));
				AssertColor(Red, Pixel(shot, 0.95, TopBand(shot, 640.0 / 480)));
			}
		}

		[Fact]
		public void CameraList_HoldsTheCamerasWithTheFirstSelected()
		{
			PreviewPresenter presenter;
			using (ViewerForm form = StartViewer("USB Camera:64x48;Document Camera:32x24", out presenter))
			{
				ComboBox list = form.Controls.OfType<ComboBox>().Single();
				Assert.Equal(new[] { "USB Camera", "Document Camera" }, list.Items.Cast<string>());
				Assert.Equal(0, form.SelectedDevice);
			}
		}

		/// <summary>
		/// A top-down camera is shown upright too (the bottom-up one is in the test above), and its
		/// 8:3 picture is fitted across the preview's width with bars above and below.
		/// </summary>
		[Fact]
		public void LivePreview_ShowsATopDownCameraUprightAndFittedWithItsAspect()
		{
			PreviewPresenter presenter;
			using (ViewerForm form = StartViewer("Top-down camera:128x-48", out presenter))
			{
				Bitmap shot = Preview(form, presenter);
				AssertColor(form.PreviewBox.BackColor, Pixel(shot, 0.05, 0.1));
				AssertColor(Green, Pixel(shot, 0.05, TopBand(shot, 128.0 / 48)));
				AssertColor(Red, Pixel(shot, 0.95, TopBand(shot, 128.0 / 48)));
				AssertColor(form.PreviewBox.BackColor, Pixel(shot, 0.05, 0.9));
			}
		}

		[Fact]
		public void SelectingAnotherCamera_SwitchesThePreviewToItsSize()
		{
			PreviewPresenter presenter;
			using (ViewerForm form = StartViewer("USB Camera:64x48;Wide camera:128x48", out presenter))
			{
				Assert.Equal(0, form.SelectedDevice);
				form.SelectedDevice = 1;
				Bitmap shot = Preview(form, presenter);
				AssertColor(form.PreviewBox.BackColor, Pixel(shot, 0.05, 0.05));
				AssertColor(Green, Pixel(shot, 0.05, TopBand(shot, 128.0 / 48)));
			}
		}

		[Fact]
		public void NoCamera_PreviewShowsTheNotice()
		{
			PreviewPresenter presenter;
			using (ViewerForm form = StartViewer(null, out presenter))
			{
				Bitmap shot = Preview(form, presenter);
				AssertColor(Color.Black, Pixel(shot, 0.1, 0.1));
				bool text = false;
				for (int x = 0; x < shot.Width; ++x)
				{
					text |= shot.GetPixel(x, shot.Height / 2).GetBrightness() > 0.9;
				}

				Assert.True(text, "the notice's white text crosses the middle row");

				// A window shrunk to its title leaves the box without area.
				form.PreviewBox.Height = 0;
				presenter.Update();
			}
		}
	}
}
