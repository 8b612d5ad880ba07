using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using print_helper;
using print_helper.page.MainPage;
using print_helper.util;

namespace print_helper.Tests;

/// <summary>
/// One program per test process, started as App.OnStartup starts it: a fresh database folder, the
/// settings, and the local print server on 127.0.0.1:53528.
/// </summary>
public static class TestEnv
{
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "testdata");

    // The program joins "\PrintHelper\Database\" to this folder, which on Linux is one folder
    // name beside it, so the whole of Data is cleared at every start.
    public static readonly string AppData = Path.Combine(Data, "appdata");

    [ModuleInitializer]
    internal static void Init()
    {
        if (Directory.Exists(Data))
        {
            Directory.Delete(Data, true);
        }
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("HOME", AppData);
    }

    private static readonly Lazy<bool> started = new Lazy<bool>(() =>
    {
        DBUtil.Init();
        // What App.InitConfig copies from App.config, which the test host does not read.
        DBUtil.Set("useWssUrl.pinduoduo", "0");
        foreach (var code in new[] { "cainiao", "pinduoduo", "jingdong", "doudian", "kuaishou", "vip", "xiaohongshu", "MTOB", "txsph", "dewu", "aikucun" })
        {
            DBUtil.Set("splitConfig." + code, "0");
        }
        PrintServer.GetInstance().Start(MainPageState.GetInstance().OnLinkStateChange);
        return true;
    });

    /// <summary>
    /// Starts the program once; every test that needs it calls this first.
    /// </summary>
    public static void Start()
    {
        _ = started.Value;
    }

    /// <summary>
    /// Stands for a printer installed on this machine (Linux has none).
    /// </summary>
    public static void AddPrinter(string name)
    {
        Start();
        var set = (ConcurrentDictionary<string, bool>)typeof(PrintServer)
            .GetField("printerSet", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(PrintServer.GetInstance())!;
        set[name] = true;
    }

    /// <summary>
    /// Waits until the condition holds, or fails after the timeout.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000, string what = "condition")
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > end)
            {
                throw new TimeoutException("timed out waiting for " + what);
            }
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// A web page connected to the local print server.
/// </summary>
public sealed class PageClient : IDisposable
{
    private readonly ClientWebSocket socket = new ClientWebSocket();
    private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

    public PageClient()
    {
        TestEnv.Start();
        socket.ConnectAsync(new Uri("ws://127.0.0.1:53528"), CancellationToken.None).Wait(5000);
        Task.Run(ReceiveLoop);
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    received.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                    message.SetLength(0);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void Send(object message)
    {
        string text = message as string ?? JToken.FromObject(message).ToString();
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
    }

    /// <summary>
    /// The next message that matches, skipping others; fails after the timeout.
    /// </summary>
    public JObject Next(Func<JObject, bool> match, int timeoutMs = 15000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            var left = (int)(end - Environment.TickCount64);
            if (left <= 0 || !received.TryTake(out var message, left))
            {
                throw new TimeoutException("no matching message from the print server");
            }
            if (match(message))
            {
                return message;
            }
        }
    }

    public JObject Next(string cmd, int timeoutMs = 15000)
    {
        return Next(m => (m["cmd"] ?? m["command"])?.ToString() == cmd, timeoutMs);
    }

    public void Dispose()
    {
        try
        {
            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
        }
        catch (Exception)
        {
        }
        socket.Dispose();
    }
}
