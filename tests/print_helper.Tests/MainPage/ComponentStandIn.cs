using System.Net;
using System.Net.WebSockets;

namespace print_helper.Tests.MainPage;

/// <summary>
/// A platform print component as its backend sees it: a WebSocket server on the component's
/// local port that accepts the backend's connection and closes it again.
/// </summary>
public sealed class ComponentStandIn : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly Task<WebSocket> accepted;

    public ComponentStandIn(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        accepted = Accept();
    }

    private async Task<WebSocket> Accept()
    {
        HttpListenerContext context = await listener.GetContextAsync();
        WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // Reads until the backend goes, so its messages and the close handshake are taken in.
        _ = Task.Run(async () =>
        {
            var buffer = new byte[1 << 16];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    await socket.ReceiveAsync(buffer, CancellationToken.None);
                }
            }
            catch (Exception)
            {
            }
        });
        return socket;
    }

    /// <summary>
    /// Ends the backend's connection and stops listening, as a component that exits.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (accepted.Wait(5000))
            {
                accepted.Result.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
                accepted.Result.Abort();
            }
        }
        catch (Exception)
        {
        }
        listener.Close();
    }
}
