// Stand-in for the AForge.NET video library (not served here): the frame event types shared by video sources and the player.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }

        /// <summary>The frame; it is disposed once the handlers return, so keep a clone to hold on to it.</summary>
        public Bitmap Frame { get; }
    }

    /// <summary>A source of frames, as the player needs it.</summary>
    public interface IVideoSource
    {
        event NewFrameEventHandler NewFrame;
        bool IsRunning { get; }
    }
}
