/*
 * Notification popup data: a title, a notify time and an icon path that defaults to a bundled
 * image; IconPath is a field, not a property.
 */
namespace print_helper.page.Pojo
{
    public class NotificationPojo
    {
        /// <summary>
        /// 弹窗标题
        /// </summary>
        public string Title { get; set; }

        public string NotifyTime { get; set; }

        /// <summary>
        /// 小图标
        /// </summary>
        public string IconPath = "/assert/image/shijian.png";
    }
}
