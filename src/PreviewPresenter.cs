using System;
using System.Drawing;
using System.Windows.Forms;
using CameraViewer.Capturing;

namespace CameraViewer {
	public class PreviewPresenter {
		private const string NoCameraString = "No Camera Detected";
		private ViewerForm view;
		private Capturer capturer;
		private Bitmap noCamera;

		public PreviewPresenter(ViewerForm view) {
			this.view = view;
			// The capturer is given its own hidden form rather than the view.
			this.capturer = new Capturer(new Form());

			view.SelectedDeviceChanged += new EventHandler(view_SelectedDeviceChanged);
			capturer.SelectedDeviceChanged += new EventHandler(capturer_SelectedDeviceChanged);
			capturer.DeviceListChanged += new EventHandler(capturer_DeviceListChanged);
			// Called once directly so the view is filled with the current device list before any
			// change event fires.
			capturer_DeviceListChanged(this, null);
		}

		private void capturer_DeviceListChanged(object sender, EventArgs e) {
			view.DeviceNames = capturer.DeviceNames;
			// The selection is only pushed when a device is ready, leaving the view's choice
			// unchanged otherwise.
			if(capturer.Ready) {
				view.SelectedDevice = capturer.SelectedDevice;
			}
		}

		private void capturer_SelectedDeviceChanged(object sender, EventArgs e) {
			view.SelectedDevice = capturer.SelectedDevice;
		}

		private void view_SelectedDeviceChanged(object sender, EventArgs e) {
			capturer.SelectDevice(view.SelectedDevice);
		}

		/// <summary>
		/// Each call builds a new bitmap for the preview box, either a camera frame or a centered
		/// notice on black. A box without area keeps its picture.
		/// </summary>
		public void Update() {
			if (capturer.Ready) {
				view.PreviewBox.PreviewImage = capturer.GetPreviewImage();
			} else {
				Size sz = view.PreviewBox.ClientSize;
				// A client area without width or height (Mono reports it below zero under a border),
				// as in a window shrunk to its title, has nothing to show, and the Bitmap constructor
				// would throw.
				if (sz.Width <= 0 || sz.Height <= 0) {
					return;
				}
				Bitmap noCam = new Bitmap(sz.Width, sz.Height);
				Graphics g = Graphics.FromImage(noCam);
				try {
					g.Clear(Color.Black);
					Font font = new Font("Arial", 18, FontStyle.Bold);
					Brush brush = new SolidBrush(Color.White);
					SizeF fontSize = g.MeasureString(NoCameraString, font);
					PointF topLeft = new PointF(noCam.Width/2 - fontSize.Width/2, noCam.Height/2 - fontSize.Height/2);
					g.DrawString(NoCameraString, font, brush, topLeft);
					font.Dispose();
					brush.Dispose();
				} finally {
					if (g != null) {
						g.Dispose();
					}
				}
				view.PreviewBox.PreviewImage = noCam;
				// The notice shown before is painted no more.
				if (noCamera != null) {
					noCamera.Dispose();
				}
				noCamera = noCam;
			}
		}
	}
}
