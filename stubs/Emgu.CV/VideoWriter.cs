// Stand-in for the Emgu CV library (not served here): a VideoWriter that writes every frame as JPEG into an MJPEG AVI file at the given path, whatever its extension or FOURCC.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Emgu.CV
{
    public class VideoWriter : IDisposable
    {
        private readonly object sync = new object();
        private readonly Size size;
        private readonly List<(int offset, int length)> index = new List<(int, int)>();
        private FileStream file;
        private BinaryWriter w;
        private long totalFramesPos, lengthPos, moviSizePos, moviTypePos;
        private int maxFrame;

        public static int Fourcc(char c1, char c2, char c3, char c4) => (byte)c1 | (byte)c2 << 8 | (byte)c3 << 16 | (byte)c4 << 24;

        /// <summary>Opens (creates) the file; if it cannot, IsOpened stays false, as with a real writer.</summary>
        public VideoWriter(string fileName, int fourcc, double fps, Size frameSize, bool isColor)
        {
            // isColor is ignored: frames are always stored as 24-bit colour, with a gray frame
            // spread to three equal channels; a real OpenCV writer opened with isColor false works
            // with grayscale frames.
            size = frameSize;
            try { file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException) { return; }
            w = new BinaryWriter(file);
            WriteHeaders(fps <= 0 ? 25 : fps);
        }

        public bool IsOpened { get { lock (sync) return w != null; } }

        /// <summary>Appends one frame (8-bit BGR, BGRA or gray); frames of another size than the writer's are skipped.</summary>
        public void Write(IInputArray frame)
        {
            Pixels p = Pixels.Of(frame);
            if (p.Cols != size.Width || p.Rows != size.Height) return;
            byte[] jpeg = Jpeg(p);
            lock (sync)
            {
                if (w == null) return;
                index.Add(((int)(file.Position - moviTypePos), jpeg.Length));
                Chunk("00dc", jpeg);
                maxFrame = Math.Max(maxFrame, jpeg.Length);
            }
        }

        /// <summary>Writes the index, fills in the counts and sizes, and releases the file.</summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (w == null) return;
                long moviEnd = file.Position;
                w.Write(Encoding.ASCII.GetBytes("idx1"));
                w.Write(index.Count * 16);
                foreach (var (offset, length) in index)
                {
                    w.Write(Encoding.ASCII.GetBytes("00dc"));
                    w.Write(0x10); // key frame
                    w.Write(offset);
                    w.Write(length);
                }
                long end = file.Position;
                Patch(4, end - 8);
                Patch(totalFramesPos, index.Count);
                Patch(totalFramesPos + 12, maxFrame);   // avih suggested buffer size
                Patch(lengthPos, index.Count);
                Patch(lengthPos + 4, maxFrame);         // strh suggested buffer size
                Patch(moviSizePos, moviEnd - moviSizePos - 4);
                w.Dispose();
                w = null;
                file = null;
            }
        }

        private void WriteHeaders(double fps)
        {
            int width = size.Width, height = size.Height;
            int scale = 1000, rate = (int)Math.Round(fps * scale);
            Fcc("RIFF"); w.Write(0); Fcc("AVI ");
            Fcc("LIST"); w.Write(192); Fcc("hdrl");
            Fcc("avih"); w.Write(56);
            w.Write((int)Math.Round(1000000 / fps));    // microseconds per frame
            w.Write(0); w.Write(0);
            w.Write(0x10);                              // has index
            totalFramesPos = file.Position; w.Write(0);
            w.Write(0); w.Write(1); w.Write(0);         // initial frames, streams, buffer size
            w.Write(width); w.Write(height);
            w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            Fcc("LIST"); w.Write(116); Fcc("strl");
            Fcc("strh"); w.Write(56);
            Fcc("vids"); Fcc("MJPG");
            w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0);
            w.Write(scale); w.Write(rate); w.Write(0);
            lengthPos = file.Position; w.Write(0);
            w.Write(0); w.Write(-1); w.Write(0);        // buffer size, quality, sample size
            w.Write((short)0); w.Write((short)0); w.Write((short)width); w.Write((short)height);
            Fcc("strf"); w.Write(40);
            w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24);
            Fcc("MJPG"); w.Write(width * height * 3);
            w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            Fcc("LIST"); moviSizePos = file.Position; w.Write(0);
            moviTypePos = file.Position; Fcc("movi");
        }

        private void Fcc(string s) => w.Write(Encoding.ASCII.GetBytes(s));

        private void Chunk(string id, byte[] data)
        {
            Fcc(id); w.Write(data.Length); w.Write(data);
            if ((data.Length & 1) == 1) w.Write((byte)0);
        }

        private void Patch(long pos, long value)
        {
            long here = file.Position;
            file.Position = pos; w.Write((int)value); file.Position = here;
        }

        private static byte[] Jpeg(Pixels p)
        {
            using var bmp = new Bitmap(p.Cols, p.Rows, PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, p.Cols, p.Rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[p.Cols * 3];
                for (int y = 0; y < p.Rows; y++)
                {
                    int src = y * p.Cols * p.Channels;
                    for (int x = 0; x < p.Cols; x++, src += p.Channels)
                    {
                        row[x * 3] = p.Data[src];
                        row[x * 3 + 1] = p.Data[src + (p.Channels >= 3 ? 1 : 0)];
                        row[x * 3 + 2] = p.Data[src + (p.Channels >= 3 ? 2 : 0)];
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally { bmp.UnlockBits(data); }
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Jpeg);
            return ms.ToArray();
        }
    }
}
