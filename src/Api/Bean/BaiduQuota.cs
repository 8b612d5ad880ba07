/*
 * Holds the fields of a quota reply; errno stays a string while the amounts are decimal.
 */
namespace print_helper.Api.Bean
{
    public class BaiduQuota
    {

        public string errno { get; set; }
        public decimal total { get; set; }
        public decimal free { get; set; }
        public decimal used { get; set; }
        public string request_id { get; set; }
        public bool expire { get; set; }
        public string baidu_name { get; set; }
    }
}
