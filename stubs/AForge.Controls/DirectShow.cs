// Stand-in for the AForge.NET DirectShow library (not served here): a virtual camera that lists one device and, once started, sends plain 24-bit frames at the chosen size and rate.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        internal FilterInfo(string name, string monikerString) { Name = name; MonikerString = monikerString; }
        public string Name { get; }
        public string MonikerString { get; }
    }

    /// <summary>The devices of a category: the one virtual camera for video input, none otherwise.</summary>
    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        private const string VirtualCameraName = "Virtual Camera";
        private const string VirtualCameraMoniker = "@device:pnp:virtual-camera-0";

        public FilterInfoCollection(Guid category) : base(Devices(category)) { }

        private static IList<FilterInfo> Devices(Guid category) =>
            category == FilterCategory.VideoInputDevice
                ? new List<FilterInfo> { new FilterInfo(VirtualCameraName, VirtualCameraMoniker) }
                : new List<FilterInfo>();
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(int width, int height, int frameRate) { FrameSize = new Size(width, height); FrameRate = frameRate; }
        public Size FrameSize { get; }
        public int FrameRate { get; }
    }

    public class VideoCaptureDevice : IVideoSource
    {
        private static readonly VideoCapabilities[] Capabilities =
        {
            new VideoCapabilities(640, 480, 30),
            new VideoCapabilities(1280, 720, 30),
            new VideoCapabilities(320, 240, 15),
        };

        private readonly object sync = new object();
        private Thread worker;
        private ManualResetEvent stopEvent;

        /// <summary>Opens nothing: the device is only used once Start is called.</summary>
        public VideoCaptureDevice(string deviceMoniker) { }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities[] VideoCapabilities => (VideoCapabilities[])Capabilities.Clone();

        /// <summary>The size and rate used from the next Start; null means the first capability.</summary>
        public VideoCapabilities VideoResolution { get; set; }

        public bool IsRunning
        {
            get { lock (sync) return worker != null && worker.IsAlive; }
        }

        public void Start()
        {
            lock (sync)
            {
                if (worker != null && worker.IsAlive) return;
                stopEvent = new ManualResetEvent(false);
                var mode = VideoResolution ?? Capabilities[0];
                var stop = stopEvent;
                worker = new Thread(() => Run(mode, stop)) { IsBackground = true, Name = "Virtual camera" };
                worker.Start();
            }
        }

        /// <summary>Asks the worker to stop and returns at once.</summary>
        public void SignalToStop()
        {
            lock (sync) stopEvent?.Set();
        }

        /// <summary>Blocks until the worker has stopped.</summary>
        public void WaitForStop()
        {
            Thread t;
            lock (sync) t = worker;
            if (t != null && t != Thread.CurrentThread) t.Join();
        }

        public void Stop()
        {
            SignalToStop();
            WaitForStop();
        }

        private void Run(VideoCapabilities mode, ManualResetEvent stop)
        {
            double interval = 1000.0 / Math.Max(1, mode.FrameRate);
            var clock = Stopwatch.StartNew();
            long n = 0;
            while (true)
            {
                int wait = (int)Math.Max(0, n * interval - clock.ElapsedMilliseconds);
                if (stop.WaitOne(wait)) break;
                n++;
                Bitmap frame = null;
                try
                {
                    // A blank 24-bit picture; Bitmap throws PlatformNotSupportedException off Windows, and that frame is skipped.
                    frame = new Bitmap(mode.FrameSize.Width, mode.FrameSize.Height, PixelFormat.Format24bppRgb);
                    NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
                }
                catch (Exception)
                {
                    // A failing frame or handler must not end the process.
                }
                finally
                {
                    frame?.Dispose();
                }
                // Fall back into step after a slow handler instead of sending a burst.
                if (clock.ElapsedMilliseconds > (n + 1) * interval) n = (long)(clock.ElapsedMilliseconds / interval);
            }
        }
    }
}
