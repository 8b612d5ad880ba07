// Stand-in for the platforms' own print components (separate programs, not available here): a WebSocket server on a backend's address that answers print requests, sends result notices and previews in that platform's protocol; a document without print data fails, the rest print.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PrintComponent;

public sealed class PrintComponentServer : IDisposable
{
    /// <summary>The message of a document that carries no print data.</summary>
    public const string NoPrintData = "document has no print data";

    /// <summary>Printing takes time: the result notice follows the reply after this pause.</summary>
    private const int NoticeDelayMs = 200;

    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly List<TcpClient> clients = new List<TcpClient>();

    /// <summary>Every request received, in order.</summary>
    public BlockingCollection<JObject> Received { get; } = new BlockingCollection<JObject>();

    /// <summary>The platform whose protocol the component speaks (a key of Answers).</summary>
    public string Platform { get; set; }

    /// <summary>When set, requests are received but not answered.</summary>
    public bool Silent { get; set; }

    /// <summary>When set, the result notice goes out before the reply (the printer was quicker).</summary>
    public bool NoticeFirst { get; set; }

    /// <summary>
    /// Listens on 127.0.0.1 at the port of url. A wss url serves TLS with the PEM certificate and key
    /// given, else those named by PRINT_COMPONENT_CERT and PRINT_COMPONENT_KEY.
    /// </summary>
    public PrintComponentServer(string platform, string url, string certFile = null, string keyFile = null)
    {
        Platform = platform;
        var uri = new Uri(url);
        if (uri.Scheme == "wss")
        {
            using var pem = X509Certificate2.CreateFromPemFile(
                certFile ?? Environment.GetEnvironmentVariable("PRINT_COMPONENT_CERT"),
                keyFile ?? Environment.GetEnvironmentVariable("PRINT_COMPONENT_KEY"));
            certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        }
        listener = new TcpListener(IPAddress.Loopback, uri.Port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                lock (clients) clients.Add(client);
                _ = Serve(client);
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    private async Task Serve(TcpClient client)
    {
        try
        {
            Stream stream = client.GetStream();
            if (certificate != null)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsServerAsync(certificate);
                stream = ssl;
            }
            string key = (await ReadHeaders(stream)).Split("\r\n")
                .First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            using var socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            var sending = new SemaphoreSlim(1);
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    var request = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    Received.Add(request);
                    if (!Silent)
                    {
                        _ = Answer(socket, sending, request);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            client.Dispose();
        }
    }

    private static async Task<string> ReadHeaders(Stream stream)
    {
        var headers = new StringBuilder();
        var one = new byte[1];
        while (!headers.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
        {
            headers.Append((char)one[0]);
        }
        return headers.ToString();
    }

    private async Task Answer(WebSocket socket, SemaphoreSlim sending, JObject request)
    {
        try
        {
            // Whether a job prints is decided only by the print fields the request carries being
            // present and non-empty; this stub prints nothing, whereas a real component prints on
            // a printer and can also fail for reasons this stub never reports.
            var (reply, notice) = Answers[Platform](request);
            if (NoticeFirst && notice != null)
            {
                (reply, notice) = (notice, reply);
            }
            await Send(socket, sending, reply);
            if (notice != null)
            {
                // This stub sends the notice after a fixed pause, not when a printer finishes as a
                // real component would.
                await Task.Delay(NoticeDelayMs, stop.Token);
                await Send(socket, sending, notice);
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task Send(WebSocket socket, SemaphoreSlim sending, JObject message)
    {
        await sending.WaitAsync(stop.Token);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString()), WebSocketMessageType.Text, true, stop.Token);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>Stops listening and drops every connection, as a component that exits.</summary>
    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
        lock (clients)
        {
            clients.ForEach(c => c.Dispose());
        }
    }

    // ---- The platforms' protocols: the reply to a print request and the result notice after it (null: none).

    private static readonly Dictionary<string, Func<JObject, (JObject reply, JObject notice)>> Answers = new()
    {
        ["cainiao"] = r => (PrintReply(r), With(TaskNotice(r, "notifyPrintResult", "documentID", HasPrintData),
            "previewURL", IsPreview(r) ? PreviewUrls(r)[0].ToString() : null)),
        ["pinduoduo"] = r => (PrintReply(r), With(TaskNotice(r, "PrintResultNotify", "documentID", HasPrintData),
            "previewURL", IsPreview(r) ? PreviewUrls(r)[0].ToString() : null)),
        ["doudian"] = r => (PrintReply(r), With(TaskNotice(r, "notifyPrintResult", "documentID", HasPrintData),
            "previewImage", IsPreview(r) ? PreviewUrls(r).ToString() : null)),
        ["kuaishou"] = r => (With(PrintReply(r), "previewImage", IsPreview(r) ? PreviewUrls(r).ToString() : null),
            TaskNotice(r, "notifyPrintResult", "documentID", HasPrintData)),
        ["xiaohongshu"] = r => (With(PrintReply(r), "responses", IsPreview(r) ? Responses(r) : null),
            TaskNotice(r, "notifyPrintResult", "documentId", HasPrintData)),
        ["youzan"] = r => (With(PrintReply(r), "responses", IsPreview(r) ? Responses(r) : null), YouzanNotice(r)),
        ["xiaohongshunew"] = r => (PrintReply(r), new JObject
        {
            ["cmd"] = "notifyTaskResult",
            ["taskID"] = r.SelectToken("task.taskID"),
            ["status"] = Documents(r).All(HasPrintData) ? "printed" : "failed",
            ["errorMsg"] = Documents(r).All(HasPrintData) ? "" : NoPrintData,
        }),
        ["MTOB"] = r => (PrintReply(r), MeituanNotice(r)),
        ["dewu"] = r => (PrintReply(r), TaskNotice(r, "notifyPrintResult", "documentID", d => Has(d, "printData"))),
        ["jingdong"] = JingdongAnswer,
        ["vip"] = r => (VipReply(r["traceId"], r.SelectToken("printParamDTO.printDatas"), "status", "success", "failed"), null),
        ["vipv2"] = r => (VipReply(r.SelectToken("task.traceId"), r.SelectToken("task.printParamDTO.printDatas"), "result", "success", "fail"), null),
        ["txsph"] = r => (new JObject
        {
            ["requestID"] = r["requestID"],
            ["results"] = new JArray(Items(r["taskList"]).Select(t => new JObject
            {
                ["taskID"] = t["taskID"],
                ["success"] = Has(t, "printInfo"),
                ["failureReason"] = Has(t, "printInfo") ? "" : NoPrintData,
            })),
        }, null),
        ["aikucun"] = r => (new JObject
        {
            ["esubrc"] = r["esubrc"],
            ["requestId"] = r["requestId"],
            ["taskId"] = r["taskId"],
            ["status"] = Has(r, "mxEctData") ? "success" : "failed",
            ["msg"] = Has(r, "mxEctData") ? "" : NoPrintData,
        }, null),
    };

    private static IEnumerable<JToken> Items(JToken array) => array as JArray ?? new JArray();

    private static IEnumerable<JToken> Documents(JObject request) => Items(request.SelectToken("task.documents"));

    private static bool Has(JToken token, string key) =>
        token is JObject o && o[key] != null && o[key].Type != JTokenType.Null && o[key].ToString() != "";

    /// <summary>A waybill document prints when its first content carries encrypted or plain data.</summary>
    private static bool HasPrintData(JToken document)
    {
        var content = document.SelectToken("contents[0]");
        return Has(content, "encryptedData") || Has(content, "data") || Has(content, "customData");
    }

    private static bool IsPreview(JObject request) => request.SelectToken("task.preview")?.ToString().ToLower() == "true";

    /// <summary>
    /// These preview URLs are made from the document ids and nothing is rendered, whereas a real
    /// component returns previews of what it would print.
    /// </summary>
    private static JArray PreviewUrls(JObject request) =>
        new JArray(Documents(request).Select(d => "http://127.0.0.1/preview/" + d["documentID"] + ".png"));

    private static string Responses(JObject request) => new JArray(new JObject { ["urls"] = PreviewUrls(request) }).ToString();

    private static JObject With(JObject message, string key, string value)
    {
        if (value != null)
        {
            message[key] = value;
        }
        return message;
    }

    private static JObject PrintReply(JObject request) => new JObject
    {
        ["cmd"] = "print",
        ["requestID"] = request["requestID"],
        ["taskID"] = request.SelectToken("task.taskID"),
        ["status"] = "success",
    };

    private static JObject TaskNotice(JObject request, string cmd, string idKey, Func<JToken, bool> prints) => new JObject
    {
        ["cmd"] = cmd,
        ["taskID"] = request.SelectToken("task.taskID"),
        ["taskStatus"] = Documents(request).All(prints) ? "printed" : "failed",
        ["printStatus"] = new JArray(Documents(request).Select(d => new JObject
        {
            [idKey] = d["documentID"],
            ["status"] = prints(d) ? "success" : "failed",
            ["msg"] = prints(d) ? "" : NoPrintData,
            ["detail"] = prints(d) ? "" : NoPrintData,
        })),
    };

    private static JObject YouzanNotice(JObject request)
    {
        var docs = new JObject();
        foreach (var d in Documents(request))
        {
            docs[d["documentID"]?.ToString() ?? ""] = new JObject
            {
                ["documentId"] = d["documentID"],
                ["code"] = HasPrintData(d) ? "0" : "1",
                ["detail"] = HasPrintData(d) ? "" : NoPrintData,
            };
        }
        return new JObject
        {
            ["cmd"] = "notifyTaskResult",
            ["taskId"] = request.SelectToken("task.taskID"),
            ["status"] = Documents(request).All(HasPrintData) ? "completeSuccess" : "failed",
            ["docs"] = docs,
        };
    }

    /// <summary>Meituan's statuses are upper case, and its document ids carry a "_n" print number.</summary>
    private static JObject MeituanNotice(JObject request)
    {
        static bool prints(JToken d) => d.SelectToken("contents[0].data.order_view_ids[0]") != null;
        return new JObject
        {
            ["cmd"] = "notifyPrintResult",
            ["taskID"] = request.SelectToken("task.taskID"),
            ["taskStatus"] = Documents(request).All(prints) ? "SUCCESS" : "FAILED",
            ["errorMsg"] = Documents(request).All(prints) ? "" : NoPrintData,
            ["printStatus"] = new JArray(Documents(request).Select(d => new JObject
            {
                ["documentID"] = d["documentID"] + "_1",
                ["status"] = prints(d) ? "SUCCESS" : "FAILED",
            })),
        };
    }

    /// <summary>Status "500" means done; code "8" carries a preview image.</summary>
    private static (JObject, JObject) JingdongAnswer(JObject request)
    {
        if (request["orderType"]?.ToString() == "PRE_View")
        {
            // This stub's imgdata is the Base64 of the text "preview " plus the key, not image
            // data as a real component sends.
            return (new JObject
            {
                ["code"] = "8",
                ["key"] = request["key"],
                ["status"] = "500",
                ["detailinfo"] = new JObject { ["imgdata"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("preview " + request["key"])) },
            }, null);
        }
        bool prints = Items(request.SelectToken("parameters.contents")).All(c => Has(c, "printData"));
        return (new JObject
        {
            ["key"] = request["key"],
            ["status"] = prints ? "500" : "501",
            ["detailinfo"] = new JObject { ["info"] = prints ? "" : NoPrintData },
        }, null);
    }

    /// <summary>Code "200" when every printData prints, else "500" with a detail per document.</summary>
    private static JObject VipReply(JToken traceId, JToken printDatas, string statusKey, string success, string failed)
    {
        bool prints = Items(printDatas).All(p => Has(p, "printData"));
        return new JObject
        {
            ["traceId"] = traceId,
            ["code"] = prints ? "200" : "500",
            ["details"] = new JArray(Items(printDatas).Select(p => new JObject
            {
                ["printId"] = p["printId"],
                [statusKey] = Has(p, "printData") ? success : failed,
                ["msg"] = Has(p, "printData") ? "" : NoPrintData,
            })),
        };
    }
}
