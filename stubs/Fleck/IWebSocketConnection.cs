// Stand-in for the Fleck WebSocket server library (not served here): one client connection of WebSocketServer.
namespace Fleck;

public interface IWebSocketConnection
{
    /// <summary>Called with each complete text message the client sends.</summary>
    Action<string> OnMessage { get; set; }

    /// <summary>Sends one text message to this client. Sends are queued, never interleaved.</summary>
    Task Send(string message);
}
