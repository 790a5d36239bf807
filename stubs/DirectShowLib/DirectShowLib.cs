// Stand-in for DirectShow and the video cameras behind it, which this machine lacks. It holds only
// the types and members that CameraViewer.Capturing calls.
// The cameras are named in the environment variable DIRECTSHOW_DEVICES, read afresh on every
// enumeration: entries separated by ';', each "name" or "name:WIDTHxHEIGHT" (640x480 by default; a
// negative height is a top-down camera, as DirectShow reports one). A running graph sends each
// connected sample grabber about 30 RGB24 frames a second: a red band over the top eighth whose left
// quarter is green, a black band over the bottom eighth with a white square that moves one square to
// the right every frame, and the camera's name in white on a dark ground.
namespace DirectShowLib
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using System.Threading;

	public static class FilterCategory
	{
		public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
	}

	public static class PinCategory
	{
		public static readonly Guid Capture = new Guid("FB6C4281-0353-11D1-905F-0000C0CC16BA");
	}

	public static class MediaType
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
	}

	public static class MediaSubType
	{
		public static readonly Guid RGB24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770");
	}

	public static class FormatType
	{
		public static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
	}

	public static class DsError
	{
		public static void ThrowExceptionForHR(int hr)
		{
			if (hr < 0)
			{
				throw new COMException("DirectShow call failed", hr);
			}
		}
	}

	public static class DsUtils
	{
		public static void FreeAMMediaType(AMMediaType mediaType)
		{
			if (mediaType.formatPtr != IntPtr.Zero)
			{
				Marshal.FreeCoTaskMem(mediaType.formatPtr);
				mediaType.formatPtr = IntPtr.Zero;
			}
		}
	}

	public class AMMediaType
	{
		public Guid majorType;
		public Guid subType;
		public Guid formatType;
		public IntPtr formatPtr;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BitmapInfoHeader
	{
		public int Width;
		public int Height;
	}

	[StructLayout(LayoutKind.Sequential)]
	public class VideoInfoHeader
	{
		public BitmapInfoHeader BmiHeader;
	}

	public interface IBaseFilter
	{
	}

	public interface IMediaSample
	{
	}

	public interface IMediaEventEx
	{
	}

	public interface IMoniker
	{
		void BindToObject(object bindContext, object monikerToLeft, ref Guid interfaceId, out object result);
	}

	public interface IGraphBuilder
	{
		int AddFilter(IBaseFilter filter, string name);
	}

	public interface IMediaControl
	{
		int Run();

		int StopWhenReady();
	}

	public interface ICaptureGraphBuilder2
	{
		int SetFiltergraph(IGraphBuilder graphBuilder);

		int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer);
	}

	public interface ISampleGrabber
	{
		int SetMediaType(AMMediaType mediaType);

		int GetConnectedMediaType(AMMediaType mediaType);

		int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback);
	}

	public interface ISampleGrabberCB
	{
		int SampleCB(double sampleTime, IMediaSample sample);

		int BufferCB(double sampleTime, IntPtr buffer, int bufferLen);
	}

	/// <summary>
	/// A camera named in DIRECTSHOW_DEVICES. Its moniker binds to a new filter for that camera.
	/// </summary>
	public class DsDevice : IMoniker
	{
		private readonly string name;
		private readonly int width;
		private readonly int height;

		private DsDevice(string name, int width, int height)
		{
			this.name = name;
			this.width = width;
			this.height = height;
		}

		public string Name
		{
			get { return this.name; }
		}

		public string DevicePath
		{
			get { return @"@device:pnp:\\?\stand-in#" + this.name; }
		}

		public IMoniker Mon
		{
			get { return this; }
		}

		public static DsDevice[] GetDevicesOfCat(Guid category)
		{
			var devices = new List<DsDevice>();
			string list = Environment.GetEnvironmentVariable("DIRECTSHOW_DEVICES");
			if (category != FilterCategory.VideoInputDevice || string.IsNullOrEmpty(list))
			{
				return devices.ToArray();
			}

			foreach (string entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = entry.LastIndexOf(':');
				string[] size = entry.Substring(colon + 1).Split('x');
				int width;
				int height;
				if (colon >= 0 && size.Length == 2 && int.TryParse(size[0], out width) && int.TryParse(size[1], out height))
				{
					devices.Add(new DsDevice(entry.Substring(0, colon), width, height));
				}
				else
				{
					devices.Add(new DsDevice(entry, 640, 480));
				}
			}

			return devices.ToArray();
		}

		void IMoniker.BindToObject(object bindContext, object monikerToLeft, ref Guid interfaceId, out object result)
		{
			result = new CameraFilter(this.name, this.width, this.height);
		}
	}

	/// <summary>
	/// The capture filter of one camera. It draws the frames; the graph's streaming thread asks for them.
	/// </summary>
	internal class CameraFilter : IBaseFilter
	{
		private readonly string name;
		private readonly Bitmap picture;
		private readonly Font font;
		private readonly byte[] data;

		public CameraFilter(string name, int width, int height)
		{
			this.name = name;
			this.Width = width;
			this.Height = height;
			this.picture = new Bitmap(width, Math.Abs(height), PixelFormat.Format24bppRgb);
			this.font = new Font(FontFamily.GenericSansSerif, Math.Max(Math.Abs(height) / 8, 1) / 2f, GraphicsUnit.Pixel);
			this.data = new byte[((width * 3 + 3) & ~3) * Math.Abs(height)];
		}

		public int Width { get; }

		/// <summary>
		/// Negative for a top-down camera, as in a VideoInfoHeader.
		/// </summary>
		public int Height { get; }

		/// <summary>
		/// Gives the frame as RGB24 rows padded to 4 bytes, bottom-up for a positive height. The
		/// buffer is reused: it holds the frame until the next call.
		/// </summary>
		public byte[] Render(long frameNumber)
		{
			int height = this.picture.Height;
			int stride = this.data.Length / height;
			int band = Math.Max(height / 8, 1);
			using (Graphics g = Graphics.FromImage(this.picture))
			{
				g.Clear(Color.FromArgb(40, 40, 40));
				g.FillRectangle(Brushes.Red, 0, 0, this.Width, band);
				g.FillRectangle(Brushes.Lime, 0, 0, this.Width / 4, band);
				g.FillRectangle(Brushes.Black, 0, height - band, this.Width, band);
				long squares = Math.Max(this.Width / band, 1);
				g.FillRectangle(Brushes.White, (int)(frameNumber % squares) * band, height - band, band, band);
				g.DrawString(this.name, this.font, Brushes.White, band / 2f, height / 2f - band / 2f);
			}

			BitmapData bits = this.picture.LockBits(
				new Rectangle(0, 0, this.Width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			for (int y = 0; y < height; ++y)
			{
				int row = this.Height > 0 ? height - 1 - y : y;
				Marshal.Copy(new IntPtr(bits.Scan0.ToInt64() + (long)row * bits.Stride), this.data, y * stride, this.Width * 3);
			}

			this.picture.UnlockBits(bits);
			return this.data;
		}
	}

	public class SampleGrabber : ISampleGrabber, IBaseFilter
	{
		private const int NotConnected = unchecked((int)0x80040209);

		private ISampleGrabberCB callback;
		private int whichMethodToCallback;

		internal CameraFilter Source { get; set; }

		public int SetMediaType(AMMediaType mediaType)
		{
			return 0;
		}

		public int GetConnectedMediaType(AMMediaType mediaType)
		{
			if (this.Source == null)
			{
				return NotConnected;
			}

			var header = new VideoInfoHeader();
			header.BmiHeader.Width = this.Source.Width;
			header.BmiHeader.Height = this.Source.Height;
			mediaType.majorType = MediaType.Video;
			mediaType.subType = MediaSubType.RGB24;
			mediaType.formatType = FormatType.VideoInfo;
			mediaType.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoInfoHeader)));
			Marshal.StructureToPtr(header, mediaType.formatPtr, false);
			return 0;
		}

		public int SetCallback(ISampleGrabberCB callback, int whichMethodToCallback)
		{
			this.callback = callback;
			this.whichMethodToCallback = whichMethodToCallback;
			return 0;
		}

		/// <summary>
		/// Hands one frame of the connected camera to BufferCB. SampleCB, method 0, is not served.
		/// </summary>
		internal void Deliver(long frameNumber)
		{
			if (this.Source == null || this.callback == null || this.whichMethodToCallback != 1)
			{
				return;
			}

			byte[] data = this.Source.Render(frameNumber);
			GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				this.callback.BufferCB(frameNumber / 30.0, pinned.AddrOfPinnedObject(), data.Length);
			}
			finally
			{
				pinned.Free();
			}
		}
	}

	public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
	{
		private const int Fail = unchecked((int)0x80004005);

		private IGraphBuilder graph;

		public int SetFiltergraph(IGraphBuilder graphBuilder)
		{
			this.graph = graphBuilder;
			return 0;
		}

		/// <summary>
		/// Connects a camera's capture pin straight to a sample grabber, the only path this stand-in has.
		/// </summary>
		public int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer)
		{
			var camera = source as CameraFilter;
			var grabber = renderer as SampleGrabber;
			if (this.graph == null || category != PinCategory.Capture || type != MediaType.Video
				|| camera == null || compressor != null || grabber == null)
			{
				return Fail;
			}

			grabber.Source = camera;
			return 0;
		}
	}

	public class FilterGraph : IGraphBuilder, IMediaControl, IMediaEventEx
	{
		private readonly List<IBaseFilter> filters = new List<IBaseFilter>();
		private Thread streamingThread;
		private ManualResetEvent stopRequested;

		public int AddFilter(IBaseFilter filter, string name)
		{
			this.filters.Add(filter);
			return 0;
		}

		public int Run()
		{
			if (this.streamingThread == null)
			{
				this.stopRequested = new ManualResetEvent(false);
				this.streamingThread = new Thread(this.Stream) { IsBackground = true, Name = "DirectShow stand-in" };
				this.streamingThread.Start(this.stopRequested);
			}

			return 0;
		}

		/// <summary>
		/// Stops the streaming thread and waits for it, so no callback comes after this returns.
		/// </summary>
		public int StopWhenReady()
		{
			if (this.streamingThread != null)
			{
				this.stopRequested.Set();
				this.streamingThread.Join();
				this.streamingThread = null;
			}

			return 0;
		}

		private void Stream(object stopRequested)
		{
			long frameNumber = 0;
			do
			{
				foreach (IBaseFilter filter in this.filters)
				{
					var grabber = filter as SampleGrabber;
					if (grabber != null)
					{
						grabber.Deliver(frameNumber);
					}
				}

				++frameNumber;
			}
			while (!((ManualResetEvent)stopRequested).WaitOne(33));
		}
	}
}
