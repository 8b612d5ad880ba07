/*
 * Holds the watermark text, font, brush and layout rectangle that VedioDevice fills in and draws
 * on each frame.
 */
using System.Drawing;
namespace print_helper
{
    public sealed class WatermarkConfig
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public SolidBrush SolidBrush { get; set; }
        public RectangleF Rectangle { get; set; }
    }
}
