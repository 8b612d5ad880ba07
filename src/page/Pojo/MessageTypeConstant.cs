namespace print_helper.page.Pojo
{
    /// <summary>
    /// 消息气泡类型
    /// </summary>
    public class MessageTypeConstant
    {
        /// <summary>
        /// Zero means no message bubble is shown; the other values choose the bubble style.
        /// </summary>
        public static int MESSAGE_TYPE_NULL = 0;//不显示气泡
        public static int MESSAGE_TYPE_INFO = 1;//普通信息消息
        public static int MESSAGE_TYPE_WARNING = 2;//警告消息
        public static int MESSAGE_TYPE_SUCCESS = 3;//成功消息
        public static int MESSAGE_TYPE_ERROR = 4;//异常消息
    }
}
