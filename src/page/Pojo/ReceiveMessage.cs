/*
 * Incoming message model with content, title, a display type, a timeout defaulting to 3000, a
 * window position, and the sender's message type and version string.
 */
using Emgu.CV.Structure;
using Fleck;

namespace print_helper.page.Pojo
{
    public class ReceiveMessage
    {
        public string messageContent { get; set; } = "";

        public string messageTitle { get; set; } = "";

        public int messageType { get; set; }

        public int milliSecondTimeOut { get; set; } = 3000;

        public int windowPosition { get; set; }

        public int sendMessageType { get; set; }

        public string sendMessageVersion { get; set; } = "";

    }
}
