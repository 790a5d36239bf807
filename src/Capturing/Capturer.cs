/*
 * Follows video input devices through a form's window messages and runs one Capture at a time for
 * the selected device. DeviceChange relists devices at construction and on each device-change
 * message. It carries per-device settings over by path, replaces the Capture when its device is
 * gone, and raises both events. SelectDevice switches the running Capture. Capture averages new
 * frames into a still, GetPreviewImage returns the latest frame, and both apply the selected
 * device's alignment.
 */
namespace CameraViewer.Capturing
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Forms;

	public class Capturer : NativeWindow
	{
		private const int WM_DEVICECHANGE = 0x219;
		private static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(5);

		private Capture capture;
		private bool isInDeviceChange;
		private List<DeviceSettings> devices = new List<DeviceSettings>();
		/// <summary>
		/// -1 means no device is selected.
		/// </summary>
		private int selectedDevice = -1;
		private Bitmap frame;

		public event EventHandler DeviceListChanged;

		public event EventHandler SelectedDeviceChanged;

		public Capturer(Form form)
		{
			// Subclasses the form's window so that WndProc sees its messages.
			this.AssignHandle(form.Handle);
			this.DeviceChange();
		}

		public bool Ready
		{
			get { return this.devices.Count > 0; }
		}

		public int Width
		{
			get { return this.capture.Width; }
		}

		public int Height
		{
			get { return this.capture.Height; }
		}

		protected override void WndProc(ref Message m)
		{
			// The form handles the message first. Errors while the devices are listed again are
			// dropped, so the message loop keeps running, and the next device change tries again.
			base.WndProc(ref m);
			if (m.Msg == WM_DEVICECHANGE)
			{
				try
				{
					this.DeviceChange();
				}
				catch (Exception)
				{
					this.isInDeviceChange = false;
				}
			}
		}

		/// <summary>
		/// Reuses the settings stored for the same device path, so alignment and frame count
		/// survive relisting. Reused settings keep their earlier CaptureDeviceInfo, including its
		/// Ordinal.
		/// </summary>
		private DeviceSettings SettingsFromInfo(CaptureDeviceInfo info)
		{
			foreach (DeviceSettings settings in this.devices)
			{
				if (settings.DeviceInfo.DevicePath == info.DevicePath)
				{
					return settings;
				}
			}

			return new DeviceSettings
			{
				DeviceInfo = info,
			};
		}

		private bool DeviceStillExists(CaptureDeviceInfo info)
		{
			foreach (CaptureDeviceInfo device in CaptureManager.Devices)
			{
				if (device.DevicePath == info.DevicePath)
				{
					return true;
				}
			}

			return false;
		}

		private void DeviceChange()
		{
			// A nested call, such as one from a message handled while an event handler below runs,
			// returns at once.
			if (this.isInDeviceChange)
			{
				return;
			}
			
			this.isInDeviceChange = true;

			CaptureDeviceInfo oldSelectedInfo = null;
			if (this.selectedDevice >= 0)
			{
				oldSelectedInfo = this.devices[this.selectedDevice].DeviceInfo;
			}

			CaptureDeviceInfo[] devices = CaptureManager.Devices;
			List<DeviceSettings> newDeviceSettings = new List<DeviceSettings>();
			for (int i = 0; i < devices.Length; ++i)
			{
				CaptureDeviceInfo info = devices[i];
				newDeviceSettings.Add(this.SettingsFromInfo(info));
				// Finds the old selection's new index, since ordinals shift when devices come or
				// go.
				if (oldSelectedInfo != null && info.DevicePath == oldSelectedInfo.DevicePath)
				{
					this.selectedDevice = i;
				}
			}

			this.devices = newDeviceSettings;

			// The running Capture is dropped only when its device has left the list.
			if (this.capture != null && !this.DeviceStillExists(oldSelectedInfo))
			{
				this.capture.Stop();
				this.capture.Dispose();
				this.capture = null;
			}

			// With no Capture left, the first listed device is selected and started.
			if (this.capture == null)
			{
				if (this.devices.Count > 0)
				{
					this.selectedDevice = 0;
					this.capture = new Capture(this.devices[0].DeviceInfo.DevicePath);
					this.capture.Start();
				}
				else
				{
					this.selectedDevice = -1;
				}
			}

			// Both events fire on every relisting, even when the selection stays the same.
			if (this.DeviceListChanged != null)
			{
				this.DeviceListChanged(this, null);
			}

			if (this.SelectedDeviceChanged != null)
			{
				this.SelectedDeviceChanged(this, null);
			}

			this.isInDeviceChange = false;
		}

		public void SelectDevice(int index)
		{
			if (index == this.selectedDevice)
			{
				return;
			}

			// The index is set before the new Capture is built, so if building it throws, capture
			// stays null.
			this.selectedDevice = index;

			if (this.capture != null)
			{
				this.capture.Stop();
				this.capture.Dispose();
				this.capture = null;
			}

			this.capture = new Capture(this.devices[index].DeviceInfo.DevicePath);
			this.capture.Start();
		}

		public int SelectedDevice
		{
			get { return this.selectedDevice; }
		}

		public string[] DeviceNames
		{
			get
			{
				List<string> list = new List<string>();
				foreach (DeviceSettings device in this.devices)
				{
					list.Add(device.DeviceInfo.Name);
				}

				return list.ToArray();
			}
		}

		public DeviceSettings[] DeviceSettings
		{
			get { return this.devices.ToArray(); }
		}

		public DeviceSettings CurrentSettings
		{
			// Throws while selectedDevice is -1, so callers need a listed device.
			get { return this.devices[this.selectedDevice]; }
		}

		public void Suspend()
		{
			if (this.capture != null)
			{
				this.capture.Stop();
			}
		}

		public void Resume()
		{
			if (this.capture != null)
			{
				this.capture.Start();
			}
		}

		private void AlignImage(Bitmap image)
		{
			RotateFlipType rotateFlip = RotateFlipType.RotateNoneFlipNone;
			// Only 180° turns and flips are used, so the image keeps its width and height, which
			// the preview bitmap's reuse relies on.
			switch (this.CurrentSettings.Alignment)
			{
			case Alignment.Normal:
				rotateFlip = RotateFlipType.RotateNoneFlipNone;
				break;
			case Alignment.UpsideDown:
				rotateFlip = RotateFlipType.Rotate180FlipNone;
				break;
			case Alignment.FlipHorizontal:
				rotateFlip = RotateFlipType.RotateNoneFlipX;
				break;
			case Alignment.FlipVertical:
				// A 180° turn plus a horizontal mirror amounts to a vertical flip.
				rotateFlip = RotateFlipType.Rotate180FlipX;
				break;
			}

			image.RotateFlip(rotateFlip);
		}

		public Bitmap Capture()
		{
			if (this.capture == null)
			{
				return null;
			}

			// At least 1, as DeviceSettings clamps it; with 1, the first new frame is returned as
			// it is.
			int frameCount = this.CurrentSettings.FrameAverageCount;
			// result holds the running mean, next the new frame, and mean the spare target for
			// Blend.
			var result = new Bitmap(this.capture.Width, this.capture.Height, PixelFormat.Format24bppRgb);
			var next = new Bitmap(this.capture.Width, this.capture.Height, PixelFormat.Format24bppRgb);
			var mean = new Bitmap(this.capture.Width, this.capture.Height, PixelFormat.Format24bppRgb);

			for (int i = 0; i < frameCount; ++i)
			{
				// Spins until the grabber callback delivers a frame newer than the last copy,
				// including copies made for the preview. With no frame within FrameTimeout, as while
				// suspended, there is no still.
				DateTime deadline = DateTime.UtcNow + FrameTimeout;
				do
				{
					if (DateTime.UtcNow > deadline)
					{
						result.Dispose();
						next.Dispose();
						mean.Dispose();
						return null;
					}
				}
				while (!this.capture.FrameChanged);

				if (i == 0)
				{
					this.capture.CopyFrameTo(result);
				}
				else
				{
					// The running mean: frame i weighs 1 / (i + 1). Blend's destination must be
					// neither source, so the mean and the spare bitmap swap after each blend.
					this.capture.CopyFrameTo(next);
					// With three frames the factor is 0.5, then about 0.667, which leaves each
					// frame a third of the still.
					ImageUtilities.Blend(result, next, mean, i / (i + 1f));
					Bitmap blended = mean;
					mean = result;
					result = blended;
				}
			}

			// After the swaps, result may be any of the three starting bitmaps; the other two are
			// disposed here.
			next.Dispose();
			mean.Dispose();
			this.AlignImage(result);

			return result;
		}

		public Bitmap GetPreviewImage()
		{
			if (this.capture == null)
			{
				return null;
			}

			// Rebuilt when a newly selected device has a different frame size.
			if (this.frame == null
				|| this.frame.Width != this.capture.Width
				|| this.frame.Height != this.capture.Height)
			{
				if (this.frame != null)
				{
					this.frame.Dispose();
				}

				this.frame = new Bitmap(this.capture.Width, this.capture.Height, PixelFormat.Format24bppRgb);
			}

			// This copy clears FrameChanged, so a later still waits for the frame after it.
			this.capture.CopyFrameTo(this.frame);

			this.AlignImage(this.frame);
			Deinterlacer.Bob(this.frame);

			// The same bitmap is returned on each call and overwritten on the next, so callers
			// must not dispose or keep it.
			return this.frame;
		}
	}
}
