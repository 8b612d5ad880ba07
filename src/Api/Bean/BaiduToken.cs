/*
 * Holds a token pair or, when set, an error code with its description.
 */
namespace print_helper.Api.Bean
{
    public class BaiduToken
    {
        public string refresh_token { get; set; }
        public string access_token { get; set; }
        public string error { get; set; }
        public string error_description { get; set; }

    }
}
