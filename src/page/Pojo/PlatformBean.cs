/*
 * Platform settings: a url kept without its query parameters, a code, an auto flag, and a port and
 * baud rate held as strings; url and code default to empty.
 */
namespace print_helper.page.Pojo
{
    public class PlatformBean
    {
        /// <summary>
        /// url不包括后面的参数
        /// </summary>
        public string platform_url { get; set; } = "";

        public string platform_code { get; set; } = "";

        public bool platform_auto { get; set; }

        public string platform_port { get; set; }

        /// <summary>
        /// 波特率
        /// </summary>
        public string baud_number { get; set; }

    }
}
