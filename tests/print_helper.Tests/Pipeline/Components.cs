using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using print_helper.util;
using PrintComponent;

namespace print_helper.Tests.Pipeline;

/// <summary>
/// The platforms' print components on their backends' addresses, and print requests for them.
/// </summary>
public static class Components
{
    public const string Printer = "Printer-Pipeline";

    private static readonly Dictionary<string, string> urls = new Dictionary<string, string>
    {
        ["cainiao"] = "ws://127.0.0.1:13528",
        ["youzan"] = "ws://127.0.0.1:13528",
        ["pinduoduo"] = "ws://127.0.0.1:5000",
        ["doudian"] = "ws://127.0.0.1:13888",
        ["jingdong"] = "ws://127.0.0.1:9113",
        ["kuaishou"] = "ws://127.0.0.1:16888",
        ["vip"] = "ws://127.0.0.1:12233",
        ["vipv2"] = "ws://127.0.0.1:12233",
        ["xiaohongshu"] = "ws://127.0.0.1:14528",
        ["txsph"] = "ws://127.0.0.1:12705",
        ["xiaohongshunew"] = "ws://127.0.0.1:10818",
        ["aikucun"] = "ws://127.0.0.1:23826",
        ["dewu"] = "ws://127.0.0.1:23825",
        ["MTOB"] = "wss://localhost:28613",
    };

    private static readonly Lazy<bool> bartender = new Lazy<bool>(() =>
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "bartender");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "label.btw"), "");
        BartenderHelper.Init();
        TestEnv.WaitUntil(() => BartenderHelper.FORMAT_MAP.Count > 0, what: "bartender templates");
        return true;
    });

    private static readonly ConcurrentDictionary<string, PrintComponentServer> running = new ConcurrentDictionary<string, PrintComponentServer>();

    /// <summary>
    /// The components listen before the program starts, so each backend connects at its first
    /// attempt: WebSocket4Net on Linux can hang in Connecting after a refused connect.
    /// </summary>
    [ModuleInitializer]
    internal static void StartAll()
    {
        foreach (var pair in urls)
        {
            try
            {
                running.GetOrAdd(pair.Value, url => Create(pair.Key, url));
            }
            catch (Exception)
            {
                // Start reports it when a test needs this component.
            }
        }
    }

    private static PrintComponentServer Create(string code, string url)
    {
        return new PrintComponentServer(code, url,
            Environment.GetEnvironmentVariable("PRINT_COMPONENT_CERT") ?? "/usr/local/share/ca-certificates/print_helper-localhost.crt",
            Environment.GetEnvironmentVariable("PRINT_COMPONENT_KEY") ?? "/etc/ssl/private/print_helper-localhost.key");
    }

    /// <summary>
    /// The platform's component, answering as that platform, once its backend is connected;
    /// in-process backends get what they need and no component (null).
    /// </summary>
    public static PrintComponentServer Start(string code)
    {
        TestEnv.AddPrinter(Printer);
        if (code == "bartender")
        {
            _ = bartender.Value;
        }
        if (!urls.TryGetValue(code, out var url))
        {
            return null;
        }
        var component = running.GetOrAdd(url, u => Create(code, u));
        component.Platform = code;
        component.Silent = false;
        component.NoticeFirst = false;
        while (component.Received.TryTake(out _))
        {
        }
        TestEnv.WaitUntil(() => PrintServer.GetInstance().printBackendMap[code].IsReady(), what: code + " connected");
        return component;
    }

    /// <summary>The platform's component exits.</summary>
    public static void Stop(string code)
    {
        if (running.TryRemove(urls[code], out var component))
        {
            component.Dispose();
        }
    }

    public static string NewId()
    {
        return "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
    }

    /// <summary>
    /// A waybill document in the page's form: a standard area (without print data unless
    /// printable) and a custom area.
    /// </summary>
    public static JObject Document(string id, bool printable)
    {
        var standard = new JObject
        {
            ["templateURL"] = "http://127.0.0.1/standard",
            ["requestId"] = "AR" + id,
            ["taskId"] = "AT" + id,
        };
        if (printable)
        {
            standard["encryptedData"] = "<p>" + id + "</p>";
            standard["order_view_ids"] = new JArray("OV" + id);
            standard["addData"] = new JObject
            {
                ["sender"] = new JObject
                {
                    ["name"] = "Sender", ["mobile"] = "13800000000", ["phone"] = "010-1",
                    ["address"] = new JObject { ["province"] = "P", ["city"] = "C", ["district"] = "D", ["detail"] = "1 Road" },
                },
            };
        }
        return new JObject
        {
            ["documentID"] = id,
            ["waybillNo"] = "W" + id,
            ["orderNo"] = "O" + id,
            ["contents"] = new JArray(standard, new JObject
            {
                ["templateURL"] = "http://127.0.0.1/custom",
                ["encryptedData"] = "<p>custom</p>",
                ["data"] = new JObject { ["note"] = "n" },
            }),
        };
    }

    /// <summary>A v2 print request with one task.</summary>
    public static JObject PrintV2(string platform, string taskID, params JObject[] documents)
    {
        return new JObject
        {
            ["version"] = "2.0.0",
            ["cmd"] = "print",
            ["requestID"] = "R" + taskID,
            ["tasks"] = new JArray(new JObject
            {
                ["taskID"] = taskID,
                ["platform"] = platform,
                ["printer"] = Printer,
                ["width"] = 100,
                ["height"] = 150,
                ["id"] = "1",
                ["documents"] = new JArray(documents),
            }),
        };
    }

    /// <summary>A v1 print request with one task, whose data is in the component's own form.</summary>
    public static JObject PrintV1(string alias, string taskId, JToken data)
    {
        return new JObject
        {
            ["command"] = "print",
            ["requestID"] = "R" + taskId,
            ["printData"] = new JArray(new JObject
            {
                ["printer"] = Printer,
                ["taskId"] = taskId,
                ["platform"] = alias,
                ["data"] = data,
            }),
        };
    }

    /// <summary>The v1 data of one printable document, as each platform's component reads it.</summary>
    public static JObject V1Data(string code, string id)
    {
        switch (code)
        {
            case "jingdong":
                return JObject.FromObject(new { orderType = "PRINT", version = "2", key = id, parameters = new { printName = Printer, contents = new[] { new { printData = "P", tempUrl = "http://127.0.0.1/t" } } } });
            case "vip":
                return JObject.FromObject(new { actionType = "PRINT", traceId = id, printerName = Printer, printParamDTO = new { templateUrl = "http://127.0.0.1/t", printDatas = new[] { new { printId = id + "-1", printData = "P" } } } });
            case "txsph":
                return JObject.FromObject(new { command = "print", requestID = id, printer = Printer, taskList = new[] { new { taskID = id + "-1", printInfo = "P" } } });
            case "aikucun":
                return JObject.FromObject(new { esubrc = "SendPdfToPrint", requestId = id, taskId = id, printName = Printer, mxEctData = "M" });
            case "norvito":
                return JObject.FromObject(new { width = 100, height = 150, documents = new[] { new { documentID = id + "-1", contents = new[] { new { encryptedData = "<p>x</p>" } } } } });
            default:
                var document = Document(id + "-1", true);
                document["printData"] = "P";
                document["contents"][0]["data"] = new JObject { ["order_view_ids"] = new JArray("OV") };
                return new JObject
                {
                    ["cmd"] = "print",
                    ["version"] = "1.0",
                    ["requestID"] = id,
                    ["task"] = new JObject { ["taskID"] = id, ["printer"] = Printer, ["documents"] = new JArray(document) },
                };
        }
    }

    /// <summary>
    /// The reply to the request and the message that follows it, in whichever order they come:
    /// the server replies after queuing, while the printer's queue may already be printing.
    /// </summary>
    public static (JObject reply, JObject notice) ReplyAndNotice(this PageClient page, string replyCommand, Func<JObject, bool> isNotice)
    {
        JObject reply = null, notice = null;
        page.Next(m =>
        {
            if ((m["cmd"] ?? m["command"])?.ToString() == replyCommand)
            {
                reply = m;
            }
            else if (isNotice(m))
            {
                notice = m;
            }
            return reply != null && notice != null;
        });
        return (reply, notice);
    }

    /// <summary>The notice of the v2 task.</summary>
    public static JObject NextNotice(this PageClient page, string taskID)
    {
        return page.Next(m => m["cmd"]?.ToString() == "notifyPrintResult" && m["taskID"]?.ToString() == taskID);
    }
}
