/*
 * Lists the system's video input devices as CaptureDeviceInfo records. Each read of Devices
 * enumerates them afresh, and Ordinal is just the position in that enumeration, so it can shift
 * between reads while DevicePath stays the same.
 */
namespace CameraViewer.Capturing
{
	using DirectShowLib;

	public class CaptureDeviceInfo
	{
		private int ordinal;
		private string name;
		private string devicePath;

		public CaptureDeviceInfo(int ordinal, string name, string devicePath)
		{
			this.ordinal = ordinal;
			this.name = name;
			this.devicePath = devicePath;
		}

		public int Ordinal
		{
			get { return this.ordinal; }
		}

		public string Name
		{
			get { return this.name; }
		}

		public string DevicePath
		{
			get { return this.devicePath; }
		}
	}

	public sealed class CaptureManager
	{
		/// <summary>
		/// Private, since the class has only a static member.
		/// </summary>
		private CaptureManager()
		{
		}

		public static CaptureDeviceInfo[] Devices
		{
			get
			{
				DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
				var infos = new CaptureDeviceInfo[devices.Length];
				for (int i = 0; i < devices.Length; ++i)
				{
					infos[i] = new CaptureDeviceInfo(i, devices[i].Name, devices[i].DevicePath);
				}

				return infos;
			}
		}
	}
}
