// Stand-in for the AForge.NET controls library (not served here): a WinForms control that shows the frames of its video source.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AForge.Video;

namespace AForge.Controls
{
    public class VideoSourcePlayer : Control
    {
        private readonly object frameLock = new object();
        private IVideoSource videoSource;
        private Bitmap currentFrame;

        public VideoSourcePlayer()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        /// <summary>Setting a source shows its frames from then on; null detaches and clears the picture.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IVideoSource VideoSource
        {
            get => videoSource;
            set
            {
                if (videoSource != null) videoSource.NewFrame -= OnNewFrame;
                videoSource = value;
                if (videoSource != null) videoSource.NewFrame += OnNewFrame;
                SetFrame(null);
            }
        }

        /// <summary>True while the source is running.</summary>
        [Browsable(false)]
        public bool IsRunning => videoSource != null && videoSource.IsRunning;

        private void OnNewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // The source disposes its frame after this returns, so keep a copy.
            SetFrame((Bitmap)eventArgs.Frame.Clone());
        }

        private void SetFrame(Bitmap frame)
        {
            Bitmap old;
            lock (frameLock) { old = currentFrame; currentFrame = frame; }
            old?.Dispose();
            if (IsHandleCreated && !IsDisposed)
            {
                try { BeginInvoke((MethodInvoker)Invalidate); }
                catch (System.InvalidOperationException) { }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            lock (frameLock)
            {
                if (currentFrame != null) e.Graphics.DrawImage(currentFrame, ClientRectangle);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (videoSource != null) videoSource.NewFrame -= OnNewFrame;
                videoSource = null;
                lock (frameLock) { currentFrame?.Dispose(); currentFrame = null; }
            }
            base.Dispose(disposing);
        }
    }
}
