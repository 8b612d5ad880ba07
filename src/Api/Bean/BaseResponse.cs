/*
 * Generic reply envelope; Success is true only when code equals 0, whatever msg says.
 */
namespace print_helper.Api.Bean
{
    public class BaseResponse<T>
    {
        public int code { get; set; }
        public string msg { get; set; }
        public T data { get; set; }

        public bool Success()
        {
            return code == 0;
        }
    }
}
