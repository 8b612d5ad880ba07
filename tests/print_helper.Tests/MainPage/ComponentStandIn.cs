using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;

namespace print_helper.Tests.MainPage;

/// <summary>
/// A platform print component as its backend sees it: a WebSocket server on the component's
/// local port that accepts the backend's connections and closes them again.
/// </summary>
public sealed class ComponentStandIn : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    private readonly ConcurrentBag<WebSocket> sockets = new ConcurrentBag<WebSocket>();

    public ComponentStandIn(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(Accept);
    }

    private async Task Accept()
    {
        try
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                sockets.Add(socket);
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
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Ends the backend's connections and stops listening, as a component that exits.
    /// </summary>
    public void Dispose()
    {
        listener.Close();
        foreach (WebSocket socket in sockets)
        {
            try
            {
                socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch (Exception)
            {
            }
            socket.Abort();
        }
    }
}
