namespace print_helper.page.Pojo
{
    /// <summary>
    /// Data model for a weighing device's name, baud rate and pattern.
    /// </summary>
    public class WeighVo
    {
        public string name { get; set; } = "";

        public int bandrate { get; set; }

        public string pattern { get; set; }

    }
}
