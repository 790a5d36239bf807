/*
 * Connects one video input device, chosen by device path, to a DirectShow sample grabber set for
 * 24-bit RGB, and keeps the newest frame in a shared bitmap. The constructor builds and connects
 * the graph and reads the frame size. Start and Stop run and halt the graph. The grabber's
 * callback writes each frame into the bitmap under a lock on it and sets a changed flag.
 * CopyFrameTo reads under the same lock and clears that flag. Dispose stops the graph and releases
 * its COM objects.
 */
namespace CameraViewer.Capturing
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using DirectShowLib;

	public class Capture : ISampleGrabberCB, IDisposable
	{
		private string devicePath;
		private bool isRunning;
		/// <summary>
		/// Holds the newest frame and is also the lock object shared by the grabber callback,
		/// CopyFrameTo and FrameChanged.
		/// </summary>
		private Bitmap buffer;
		private int width;
		private int height;
		private bool frameChanged = false;
		/// <summary>
		/// True when the device delivers rows bottom-up, so BufferCB must reverse them.
		/// </summary>
		private bool flipped;

		private IGraphBuilder graphBuilder;
		private IMediaControl mediaControl;
		private IMediaEventEx mediaEventEx;
		private ICaptureGraphBuilder2 captureGraphBuilder;

		private bool disposed;

		public Capture(string devicePath)
		{
			this.devicePath = devicePath;

			IBaseFilter deviceFilter = this.GetDevice(devicePath);
			ISampleGrabber sampleGrabber = this.CreateSampleGrabber();
			IBaseFilter sampleGrabberBase = (IBaseFilter)sampleGrabber;

			int hr = 0;

			this.graphBuilder = (IGraphBuilder)new FilterGraph();
			this.mediaControl = (IMediaControl)this.graphBuilder;
			this.mediaEventEx = (IMediaEventEx)this.graphBuilder;
			
			this.captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
			hr = captureGraphBuilder.SetFiltergraph(this.graphBuilder);
			DsError.ThrowExceptionForHR(hr);

			hr = graphBuilder.AddFilter(deviceFilter, "Video Capture");
			DsError.ThrowExceptionForHR(hr);
			
			hr = graphBuilder.AddFilter(sampleGrabberBase, "Sample Grabber");
			DsError.ThrowExceptionForHR(hr);

			// Connects the device's capture pin to the sample grabber with no intermediate filter.
			// RecordSizes depends on this, since the grabber has a connected media type only after
			// the connection.
			hr = this.captureGraphBuilder.RenderStream(
				PinCategory.Capture,
				MediaType.Video,
				deviceFilter,
				null,
				sampleGrabberBase);
			DsError.ThrowExceptionForHR(hr);
			
			this.RecordSizes(sampleGrabber);

			// The graph keeps its own references to the filters added to it, so these local ones
			// can be dropped.
			ReleaseComObject(deviceFilter);
			ReleaseComObject(sampleGrabber);
			ReleaseComObject(sampleGrabberBase);
		}

		public string DevicePath
		{
			get { return this.devicePath; }
		}

		private IBaseFilter GetDevice(string devicePath)
		{
			DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);

			DsDevice theDevice = null;
			foreach (DsDevice device in devices)
			{
				// There is no break: if several devices share the path, the last one is used.
				if (device.DevicePath == devicePath)
				{
					theDevice = device;
				}
			}

			if (theDevice == null)
			{
				throw new ArgumentException("No device found with the given path");
			}

			Guid iid = typeof(IBaseFilter).GUID;
			theDevice.Mon.BindToObject(null, null, ref iid, out object filter);

			return (IBaseFilter)filter;
		}

		private ISampleGrabber CreateSampleGrabber()
		{
			ISampleGrabber sampleGrabber = (ISampleGrabber)new SampleGrabber();

			int hr;
			var mediaType = new AMMediaType();
			mediaType.majorType = MediaType.Video;
			// Requests 24-bit RGB frames, the layout that the Format24bppRgb buffer and every copy
			// assume.
			mediaType.subType = MediaSubType.RGB24;
			mediaType.formatType = FormatType.VideoInfo;
			hr = sampleGrabber.SetMediaType(mediaType);
			DsError.ThrowExceptionForHR(hr);
			DsUtils.FreeAMMediaType(mediaType);
			mediaType = null;

			// Mode 1 makes the grabber call BufferCB with each frame's bytes rather than SampleCB
			// with the sample.
			hr = sampleGrabber.SetCallback(this, 1);
			DsError.ThrowExceptionForHR(hr);

			return sampleGrabber;
		}

		private void RecordSizes(ISampleGrabber sampleGrabber)
		{
			int hr;
			var mediaType = new AMMediaType();
			hr = sampleGrabber.GetConnectedMediaType(mediaType);
			DsError.ThrowExceptionForHR(hr);
			
			if (mediaType.formatType != FormatType.VideoInfo || mediaType.formatPtr == IntPtr.Zero)
			{
				throw new NotSupportedException("Unknown Grabber Media Format");
			}

			var videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
			this.width = videoInfoHeader.BmiHeader.Width;
			this.height = videoInfoHeader.BmiHeader.Height;
			// A negative height marks top-down rows, so -480 gives height 480 with rows in order.
			// A height of +480 means bottom-up rows, which BufferCB reverses.
			if (this.height < 0)
			{
				this.height = -this.height;
				this.flipped = false;
			}
			else
			{
				this.flipped = true;
			}

			DsUtils.FreeAMMediaType(mediaType);
			mediaType = null;

			this.buffer = new Bitmap(this.width, this.height, PixelFormat.Format24bppRgb);
		}

		public void Start()
		{
			// Repeated calls while running do nothing, and isRunning is set only once Run has
			// succeeded.
			if (!this.isRunning)
			{
				int hr = this.mediaControl.Run();
				DsError.ThrowExceptionForHR(hr);
				this.isRunning = true;
			}
		}

		public void Stop()
		{
			if (this.isRunning)
			{
				int hr = this.mediaControl.StopWhenReady();
				DsError.ThrowExceptionForHR(hr);
				this.isRunning = false;
			}
		}

		public int Width
		{
			get { return this.width; }
		}

		public int Height
		{
			get { return this.height; }
		}

		/// <summary>
		/// Precondition: dst must be a 24-bit bitmap of the buffer's size, since the copy length
		/// comes from the source alone. Clearing the flag means any copy, whether for a preview or
		/// a still, uses up the new frame.
		/// </summary>
		public void CopyFrameTo(Bitmap dst)
		{
			lock (this.buffer)
			{
				BitmapData srcData = this.buffer.LockBits(
					new Rectangle(0, 0, this.buffer.Width, this.buffer.Height),
					ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				// Rows are padded to the stride, and the padding is copied too.
				int totalLength = srcData.Stride * this.buffer.Height;
				BitmapData dstData = dst.LockBits(
					new Rectangle(0, 0, dst.Width, dst.Height),
					ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

				MemUtils.Copy(srcData.Scan0, dstData.Scan0, totalLength);

				this.buffer.UnlockBits(srcData);
				dst.UnlockBits(dstData);

				this.frameChanged = false;
			}
		}

		public bool FrameChanged
		{
			get
			{
				lock (this.buffer)
				{
					return this.frameChanged;
				}
			}
		}

		/// <summary>
		/// Not called in mode 1; it releases the sample and reports success.
		/// </summary>
		int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
		{
			ReleaseComObject(pSample);
			return 0;
		}

		/// <summary>
		/// Runs on a DirectShow streaming thread once per frame, with pBuffer holding that frame's
		/// bytes.
		/// </summary>
		int ISampleGrabberCB.BufferCB(double sampleTime, IntPtr pBuffer, int bufferLen)
		{
			lock (this.buffer)
			{
				BitmapData bitsData = this.buffer.LockBits(
					new Rectangle(0, 0, this.buffer.Width, this.buffer.Height),
					ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

				if (this.flipped == false)
				{
					// Top-down rows already match the bitmap, so bufferLen bytes are copied in one
					// block.
					MemUtils.Copy(pBuffer, bitsData.Scan0, bufferLen);
				}
				else
				{
					// The sample's rows are padded to 4 bytes as the bitmap's are.
					int stride = bitsData.Stride;
					// Starts at the sample's last row: with height 3 and stride 12, rows at
					// offsets 24, 12 and 0 go to bitmap rows 0, 1 and 2.
					IntPtr src = new IntPtr(pBuffer.ToInt64() + (long)(this.height - 1) * stride);
					IntPtr dst = bitsData.Scan0;
					for (int i = 0; i < this.height; ++i)
					{
						MemUtils.Copy(src, dst, stride);
						src = new IntPtr(src.ToInt64() - stride);
						dst = new IntPtr(dst.ToInt64() + stride);
					}
				}

				this.buffer.UnlockBits(bitsData);

				this.frameChanged = true;
			}

			return 0;
		}

		public void Dispose()
		{
			if (!this.disposed)
			{
				this.DisposeManaged();
				this.DisposeUnmanaged();
				this.disposed = true;
			}
		}

		/// <summary>
		/// The finalizer releases only the COM objects, since the managed buffer may already have
		/// been finalized.
		/// </summary>
		~Capture()
		{
			if (!this.disposed)
			{
				this.DisposeUnmanaged();
				this.disposed = true;
			}
		}

		private void DisposeManaged()
		{
			this.buffer.Dispose();
			this.buffer = null;
		}

		private void DisposeUnmanaged()
		{
			// A constructor that threw before the graph was built leaves nothing to release.
			if (this.mediaControl == null)
			{
				return;
			}

			this.mediaControl.StopWhenReady();
			ReleaseComObject(this.mediaControl);
			this.mediaControl = null;
			ReleaseComObject(this.mediaEventEx);
			this.mediaEventEx = null;
			ReleaseComObject(this.graphBuilder);
			this.graphBuilder = null;
			ReleaseComObject(this.captureGraphBuilder);
			this.captureGraphBuilder = null;
		}

		/// <summary>
		/// Only COM objects are released. Managed ones, such as those of a DirectShow stand-in, are
		/// left to the garbage collector.
		/// </summary>
		private static void ReleaseComObject(object o)
		{
			if (Marshal.IsComObject(o))
			{
				Marshal.ReleaseComObject(o);
			}
		}
	}
}
