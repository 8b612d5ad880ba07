namespace print_helper.page.Pojo
{
    /// <summary>
    /// Data model for a weighing device's name, baud rate and pattern, and how a weight is read
    /// from its output (capture group, ratio, reversed text).
    /// </summary>
    public class WeighVo
    {
        public string name { get; set; } = "";

        public int bandrate { get; set; }

        public string pattern { get; set; }

        public int capture_id { get; set; }

        public decimal ratio { get; set; }

        public bool reversed { get; set; }

    }
}
