// Stand-in for the Emgu CV library (not served here): Mat, UMat and Image as plain 8-bit pixel buffers (rows x cols x channels, BGR/BGRA/gray order).
using System;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv8U = 0 }
}

namespace Emgu.CV.Structure
{
    public struct Bgr { }
    public struct Bgra { }
    public struct Gray { }
}

namespace Emgu.CV
{
    public interface IInputArray : IDisposable { }
    public interface IOutputArray : IDisposable { }
    public interface IInputOutputArray : IInputArray, IOutputArray { }

    /// <summary>The pixels behind a Mat or UMat.</summary>
    internal sealed class Pixels
    {
        public int Rows, Cols, Channels;
        public byte[] Data;

        public Pixels(int rows, int cols, DepthType depth, int channels)
        {
            // Only 8-bit depth and one to four channels are accepted here, and DepthType holds
            // only Cv8U; a real Emgu CV Mat takes the other OpenCV depths and more channels.
            if (depth != DepthType.Cv8U) throw new NotSupportedException("Only 8-bit depth is supported.");
            if (rows < 0 || cols < 0 || channels < 1 || channels > 4) throw new ArgumentException("Bad size or channel count.");
            Rows = rows; Cols = cols; Channels = channels;
            Data = new byte[rows * cols * channels];
        }

        public void CopyTo(IOutputArray dst)
        {
            Pixels p = dst is Mat m ? m.Pixels : dst is UMat u ? u.Pixels : throw new NotSupportedException("Unknown output array.");
            p.Rows = Rows; p.Cols = Cols; p.Channels = Channels;
            p.Data = (byte[])Data.Clone();
        }

        public static Pixels Of(IInputArray a) =>
            a is Mat m ? m.Pixels : a is UMat u ? u.Pixels : throw new NotSupportedException("Unknown input array.");
    }

    public class Mat : IInputOutputArray
    {
        internal Pixels Pixels;
        public Mat(int rows, int cols, DepthType type, int channels) { Pixels = new Pixels(rows, cols, type, channels); }
        public void CopyTo(IOutputArray dst) => Pixels.CopyTo(dst);
        /// <summary>
        /// Dispose does nothing here and the buffer is left to the garbage collector, whereas a
        /// real Mat releases its native memory.
        /// </summary>
        public void Dispose() { }
    }

    public class UMat : IInputOutputArray
    {
        internal Pixels Pixels;
        public UMat(int rows, int cols, DepthType type, int channels) { Pixels = new Pixels(rows, cols, type, channels); }
        public void Dispose() { }
    }

    /// <summary>An image over pixel memory it does not own (e.g. a locked Bitmap); Mat copies it.</summary>
    public class Image<TColor, TDepth> : IDisposable where TColor : struct where TDepth : struct
    {
        private readonly int width, height, stride;
        private readonly IntPtr scan0;
        private Mat mat;

        public Image(int width, int height, int stride, IntPtr scan0)
        {
            if (typeof(TDepth) != typeof(byte)) throw new NotSupportedException("Only byte depth is supported.");
            this.width = width; this.height = height; this.stride = stride; this.scan0 = scan0;
        }

        private static int Channels =>
            typeof(TColor) == typeof(Bgr) ? 3 : typeof(TColor) == typeof(Bgra) ? 4 : typeof(TColor) == typeof(Gray) ? 1
            : throw new NotSupportedException("Unsupported color type " + typeof(TColor).Name);

        /// <summary>A copy of the pixels, made on first use; read it while the memory is still valid.</summary>
        public Mat Mat
        {
            get
            {
                // The first read copies the pixels, so later writes to that memory are not seen in
                // this Mat; in real Emgu CV, Image.Mat refers to the image's own data.
                if (mat != null) return mat;
                int rowBytes = width * Channels;
                var m = new Mat(height, width, DepthType.Cv8U, Channels);
                for (int y = 0; y < height; y++)
                    Marshal.Copy(scan0 + y * stride, m.Pixels.Data, y * rowBytes, rowBytes);
                return mat = m;
            }
        }

        public void Dispose() { mat = null; }
    }
}
