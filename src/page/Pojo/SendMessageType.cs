namespace print_helper.page.Pojo
{
    /// <summary>
    /// 客户端发送消息的类型
    /// </summary>
    public class SendMessageType
    {
        /// <summary>
        /// These values are compared with ReceiveMessage.sendMessageType.
        /// </summary>
        public static int MESSAGE_TYPE_PING = 0;//客户端发送pong消息，告诉服务器在线
        public static int MESSAGE_TYPE_PONG = 1;//当服务器发送消息的时候，告诉服务器 客户端是在线的
        public static int MESSAGE_TYPE_TEXTMESSAGE = 2;//其他消息
    }
}
