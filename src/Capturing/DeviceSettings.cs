/*
 * Per-device preferences that Capturer keeps across relisting: the image alignment and how many
 * frames a still averages.
 */
namespace CameraViewer.Capturing
{
	using System;

	public class DeviceSettings
	{
		private Alignment alignment;
		private CaptureDeviceInfo deviceInfo;
		private int frameAverageCount = 1;

		public DeviceSettings()
		{
		}

		public int FrameAverageCount
		{
			get { return this.frameAverageCount; }
			// Values below 1 become 1, so 0 or -3 give a single frame.
			set { this.frameAverageCount = Math.Max(value, 1); }
		}

		public Alignment Alignment
		{
			get { return this.alignment; }
			set { this.alignment = value; }
		}

		public CaptureDeviceInfo DeviceInfo
		{
			get { return this.deviceInfo; }
			set { this.deviceInfo = value; }
		}
	}
}
