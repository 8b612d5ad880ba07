/*
 * Carries a Baidu account name with its total and used amounts.
 */
namespace print_helper.Api.Bean
{
    public class BaiduInfo
    {

        public decimal total { get; set; }
        public decimal used { get; set; }
        public string baidu_name { get; set; }

    }
}
