// Stand-in for the Fleck WebSocket server library (not served here): the server side of one client connection.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace Fleck;

internal class WebSocketConnection : IWebSocketConnection
{
    private readonly TcpClient client;
    private readonly WebSocket socket;
    private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

    public WebSocketConnection(TcpClient client, WebSocket socket)
    {
        this.client = client;
        this.socket = socket;
    }

    public Action<string> OnMessage { get; set; } = _ => { };

    /// <summary>
    /// Sends one text frame. Concurrent calls are sent one after another. A send on a closed
    /// connection, or one that fails, is dropped and the returned task still completes normally.
    /// </summary>
    public async Task Send(string message)
    {
        byte[] data = Encoding.UTF8.GetBytes(message ?? string.Empty);
        await sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
            Abort();
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>Reads messages until the client closes or the connection fails.</summary>
    internal async Task ReceiveLoop()
    {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await CloseOutput();
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    try
                    {
                        OnMessage?.Invoke(text);
                    }
                    catch (Exception)
                    {
                        // A failing handler does not end the connection.
                    }
                }
                message.SetLength(0);
            }
        }
        catch (Exception)
        {
            // The client went away.
        }
        finally
        {
            Abort();
        }
    }

    private async Task CloseOutput()
    {
        await sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        }
        catch (Exception)
        {
        }
        finally
        {
            sendLock.Release();
        }
    }

    internal void Abort()
    {
        try { socket.Abort(); } catch (Exception) { }
        try { socket.Dispose(); } catch (Exception) { }
        try { client.Dispose(); } catch (Exception) { }
    }
}
