using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace print_helper.Tests.Network;

/// <summary>
/// The outside server (the helper's server, Baidu, OSS) on the 127.0.0.1 address App.config gives
/// the program: answers each request with the handler's reply and keeps what it received. Closes on
/// Dispose, or by itself after a minute.
/// </summary>
public sealed class FakeServer : IDisposable
{
    public const string Url = "http://127.0.0.1:18481/";

    public record Request(string Method, string Path, string Query, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
        public string Param(string name) => System.Web.HttpUtility.ParseQueryString(Query)[name];
    }

    private readonly HttpListener listener = new HttpListener();
    public readonly BlockingCollection<Request> Received = new BlockingCollection<Request>();

    public FakeServer(Func<Request, (int status, string body)> handler)
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        var stop = new Timer(_ => Dispose(), null, 60000, Timeout.Infinite);
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    break;
                }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var request = new Request(context.Request.HttpMethod, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath),
                    context.Request.Url.Query, body.ToArray());
                Received.Add(request);
                var (status, text) = handler(request);
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
            GC.KeepAlive(stop);
        });
    }

    /// <summary>
    /// The next request to the path, skipping others; fails after the timeout.
    /// </summary>
    public Request Next(string path, int timeoutMs = 10000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (Received.TryTake(out var request, (int)Math.Max(0, end - Environment.TickCount64)))
        {
            if (request.Path == path)
            {
                return request;
            }
        }
        throw new TimeoutException("no request to " + path);
    }

    public void Dispose()
    {
        try
        {
            listener.Close();
        }
        catch (Exception)
        {
        }
    }
}
