/*
 * Holds a user profile reply with its error fields; uk is a long, vip_type an int, and errno a
 * string.
 */
namespace print_helper.Api.Bean
{
    public class BaiduUserInfo
    {
        public string avatar_url { get; set; }
        public string baidu_name { get; set; }
        public string errmsg { get; set; }
        public string errno { get; set; }
        public string netdisk_name { get; set; }
        public string request_id { get; set; }
        public long uk { get; set; }
        public int vip_type { get; set; }

    }
}
