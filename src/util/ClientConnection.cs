/*
 * Two ways to deliver a reply message. HttpClientConnection posts it to the cloud callback
 * endpoint together with the stored clientId. ServerModeConnection writes it to the WebSocket
 * connection it was given.
 */
using Fleck;
using print_helper.api;
using System.Collections.Generic;
namespace print_helper.util
{
    public class HttpClientConnection : AbstractConnection
    {

        public HttpClientConnection()
        {

        }
      
        public override void Send(string message)
        {
            var req = new Dictionary<string, string>();
            req.Add("successMessage", message);
            // The clientId comes from local storage on each send, so a later change is picked up
            // without rebuilding the connection.
            req.Add("clientId", DBUtil.Get("clientId"));
            Logger.Log(LogType.FILE, "回调成功消息=》" + req?.ToString());
            NetEngine.CloudPrintPostAsync<string>("/printClient/api/callback", req);
        }
    }

    public class ServerModeConnection : AbstractConnection
    {
        /// <summary>
        /// Supplied by the caller; this class only sends on it and never opens or closes it.
        /// </summary>
        private IWebSocketConnection connection;

        public ServerModeConnection(IWebSocketConnection connection)
        {
            this.connection = connection;
        }

        public override void Send(string message)
        {
            this.connection.Send(message);
        }
    }
}
