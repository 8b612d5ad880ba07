/*
 * Holds the result of an upload; every field, including size and times, is kept as a string.
 */
namespace print_helper.Api.Bean
{
    public class BaiduUpload
    {
        public string ctime { get; set; }
        public string fs_id { get; set; }
        public string md5 { get; set; }
        public string mtime { get; set; }
        public string path { get; set; }
        public string request_id { get; set; }
        public string size { get; set; }
    }
}
