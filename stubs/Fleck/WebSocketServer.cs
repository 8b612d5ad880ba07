// Stand-in for the Fleck WebSocket server library (not served here): a small WebSocket server on a TcpListener.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Fleck;

/// <summary>
/// Listens on the host and port of a ws:// location (any path is accepted). Each client that
/// completes the upgrade handshake gets its own connection object, handed to the Start callback.
/// </summary>
public class WebSocketServer : IDisposable
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private const int MaxHandshakeBytes = 16 * 1024;

    private readonly IPAddress address;
    private readonly int port;
    private readonly bool dualMode;
    private readonly ConcurrentDictionary<WebSocketConnection, byte> connections = new();
    private Action<IWebSocketConnection> config;
    private TcpListener listener;
    private volatile bool disposed;

    public WebSocketServer(string location, bool supportDualStack = true)
    {
        var uri = new Uri(location);
        port = uri.Port;
        if (IPAddress.TryParse(uri.DnsSafeHost, out IPAddress ip))
            address = ip;
        else if (string.Equals(uri.DnsSafeHost, "localhost", StringComparison.OrdinalIgnoreCase))
            address = IPAddress.Loopback;
        else
            address = IPAddress.Any;

        if (supportDualStack && address.Equals(IPAddress.Any) && Socket.OSSupportsIPv6)
        {
            address = IPAddress.IPv6Any;
            dualMode = true;
        }
    }

    /// <summary>When set, a failed accept stops the listener and starts it again.</summary>
    public bool RestartAfterListenError { get; set; }

    /// <summary>
    /// Binds the listener (throws if the port cannot be bound) and returns; clients are accepted
    /// in the background. <paramref name="config"/> runs once for each new connection.
    /// </summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        this.config = config;
        listener = Listen();
        _ = AcceptLoop();
    }

    public void Dispose()
    {
        disposed = true;
        try { listener?.Stop(); } catch (Exception) { }
        foreach (var connection in connections.Keys)
            connection.Abort();
    }

    private TcpListener Listen()
    {
        var l = new TcpListener(address, port);
        if (dualMode)
            l.Server.DualMode = true;
        l.Start();
        return l;
    }

    private async Task AcceptLoop()
    {
        while (!disposed)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                if (disposed || !RestartAfterListenError)
                    return;
                await Restart();
                continue;
            }
            _ = HandleClient(client);
        }
    }

    private async Task Restart()
    {
        try { listener.Stop(); } catch (Exception) { }
        while (!disposed)
        {
            try
            {
                listener = Listen();
                if (disposed)
                    listener.Stop();
                return;
            }
            catch (Exception)
            {
                await Task.Delay(1000);
            }
        }
    }

    private async Task HandleClient(TcpClient client)
    {
        WebSocketConnection connection;
        try
        {
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            string key;
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                key = await ReadHandshakeKey(stream, timeout.Token);
            if (key == null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
                client.Dispose();
                return;
            }

            string accept = Convert.ToBase64String(
                SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"));

            WebSocket socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null,
                keepAliveInterval: TimeSpan.FromSeconds(30));
            connection = new WebSocketConnection(client, socket);
            connections[connection] = 0;
            config?.Invoke(connection);
        }
        catch (Exception)
        {
            client.Dispose();
            return;
        }

        await connection.ReceiveLoop();
        connections.TryRemove(connection, out _);
    }

    /// <summary>
    /// Reads the HTTP upgrade request up to its blank line, byte by byte so that no frame data
    /// after it is consumed. Returns the Sec-WebSocket-Key, or null if the request is not a
    /// WebSocket upgrade.
    /// </summary>
    private static async Task<string> ReadHandshakeKey(NetworkStream stream, CancellationToken token)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (bytes.Count >= MaxHandshakeBytes)
                return null;
            int read = await stream.ReadAsync(one, token);
            if (read == 0)
                return null;
            bytes.Add(one[0]);
            int n = bytes.Count;
            if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
                break;
        }

        string[] lines = Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n");
        if (!lines[0].StartsWith("GET ", StringComparison.OrdinalIgnoreCase))
            return null;
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            if (line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
            {
                string key = line.Substring(colon + 1).Trim();
                return key.Length > 0 ? key : null;
            }
        }
        return null;
    }
}
