/*
 * Pairs a file suffix with the four-character code VedioDevice passes to VideoWriter.Fourcc; the
 * constructor takes the suffix first.
 */
namespace print_helper
{
    public class VideoFormatVo
    {

        public VideoFormatVo(string VideoFormatSuffix, string VideoFormat)
        {
            this.VideoFormat = VideoFormat;
            this.VideoFormatSuffix = VideoFormatSuffix;
        }

        public string VideoFormatSuffix { get; set; }

        public string VideoFormat { get; set; }
    }
}
