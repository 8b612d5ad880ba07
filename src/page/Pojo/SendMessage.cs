/*
 * Outgoing message model: an operation name and a polling timestamp, both strings defaulting to
 * empty, plus integer lines and columns counts.
 */
namespace print_helper.page.Pojo
{
    public class SendMessage
    {
        /// <summary>
        /// 获取打印任务、打印进度上传、获取打印任务图片数据、打印任务状态上传、获取ocr打印任务、ocr打印进度上传
        /// </summary>
        public string operate { get; set; } = string.Empty;
        /// <summary>
        /// 轮询时间戳
        /// </summary>
        public string date { get; set; } = string.Empty;
        public int lines { get; set; }
        public int columns { get; set; }

    }
}
