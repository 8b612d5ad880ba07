/*
 * Runs a local WebSocket endpoint on the loopback address that pages use to send print jobs, list
 * printers and platforms, control video recording and preview, read serial scales and trigger
 * updates, and also keeps a client connection to a remote message server whose messages are shown
 * in the main window. Each incoming message is routed by the first part of its version: "2"
 * selects the "cmd" protocol with v2 adapters, and anything else selects the "command" protocol,
 * which maps display names to backend codes and uses v1 adapters. A print request is checked task
 * by task before anything is queued, and accepted tasks go into one channel per printer. A
 * long-running consumer drains each channel, has the adapter build the backend request, prints it,
 * and notifies the requester. Start has to run first, because InitClient fills the printer set and
 * the backend map that the handlers read.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Text;
using System.Threading.Channels;
using System.Windows;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.util;
using XAct;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
namespace print_helper;

/// <summary>
/// Process-wide singleton. Its instance maps and the static login fields (sid, pid,
/// needNotifyResponse, ConnectionBean) are shared by every local connection and by the per-printer
/// consumer tasks.
/// </summary>
public class PrintServer
{
    /// <summary>
    /// Returns the single instance created by the static field initializer; the private constructor
    /// leaves this as the only way to get one.
    /// </summary>
    public static PrintServer GetInstance()
    {
        return _instance;
    }

    private PrintServer()
    {
    }

    /// <summary>
    /// Compared with the text before the first dot of the request's "version", so "2.0.0" and "2.9"
    /// both take the v2 path, while "1.0", "3.0.0" or a missing version take the v1 path.
    /// </summary>
    private const string API_MAIN_VERSION = "2";

    private static readonly PrintServer _instance = new PrintServer();

    /// <summary>
    /// Used as a set of installed printer names, and the value is always true. ReloadPrinters
    /// rebuilds it, every print task's printer must be a key, and GetPrinterExecutor returns null
    /// for any name that is not one.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> printerSet = new ConcurrentDictionary<string, bool>();

    /// <summary>
    /// Backend code to backend, filled by InitClient from each backend's Code. The v2 path looks up
    /// the part of the platform before the first dot, the v1 path uses the alias result, and
    /// GetPlatformsHandle and Reprint read it too.
    /// </summary>
    public readonly
        ConcurrentDictionary<string, component.backend.bases.IPrintBackend> printBackendMap =
            new ConcurrentDictionary<string, component.backend.bases.IPrintBackend>();

    /// <summary>
    /// v2 adapters, looked up with the task's whole platform string, while the backend is found by
    /// its first dot-separated part. For example, "cainiao.x" finds the "cainiao" backend but no
    /// adapter, so that task skips validation and its data is printed unchanged. "vipv2" exists
    /// only in this map.
    /// </summary>
    private readonly Dictionary<string, component.adapter.IPrintAdapter> printAdapterMap =
        new Dictionary<string, component.adapter.IPrintAdapter>
        {
            { "norvito", new component.adapter.v2.NorvitoAdapter() },
            { "cainiao", new component.adapter.v2.CainiaoAdapter() },
            { "pinduoduo", new component.adapter.v2.PinduoduoAdapter() },
            { "jingdong", new component.adapter.v2.JingdongAdapter() },
            { "doudian", new component.adapter.v2.DoudianAdapter() },
            { "kuaishou", new component.adapter.v2.KuaishouAdapter() },
            { "vip", new component.adapter.v2.VipAdapter() },
            { "xiaohongshu", new component.adapter.v2.XiaohongshuAdapter() },
            { "txsph", new component.adapter.v2.TxVideoNoAdapter() },
            { "vipv2", new component.adapter.v2.VipV2Adapter() },
            { "youzan", new component.adapter.v2.YouzanAdapter() },
            { "aikucun", new component.adapter.v2.AikucunAdapter() },
            { "dewu", new component.adapter.v2.DewuAdapter() },
            { "MTOB", new component.adapter.v2.MTOBAdapter() },
            { "xiaohongshunew", new component.adapter.v2.XhsNewAdapter() },
        };

    /// <summary>
    /// v1 adapters, keyed by the backend code the alias map produces. There are no entries for
    /// "PDF", "bartender" or "vipv2", so tasks for those go out without adapter validation or
    /// rebuilding.
    /// </summary>
    private readonly Dictionary<string, component.adapter.IPrintAdapter> printOldAdapterMap =
        new Dictionary<string, component.adapter.IPrintAdapter>
        {
            { "norvito", new component.adapter.v1.NorvitoAdapter() },
            { "cainiao", new component.adapter.v1.CainiaoAdapter() },
            { "pinduoduo", new component.adapter.v1.PinduoduoAdapter() },
            { "jingdong", new component.adapter.v1.JingdongAdapter() },
            { "doudian", new component.adapter.v1.DoudianAdapter() },
            { "kuaishou", new component.adapter.v1.KuaishouAdapter() },
            { "vip", new component.adapter.v1.VipAdapter() },
            { "xiaohongshu", new component.adapter.v1.XiaohongshuAdapter() },
            { "txsph", new component.adapter.v1.TxVideoNoAdapter() },
            { "youzan", new component.adapter.v1.YouzanAdapter() },
            { "aikucun", new component.adapter.v1.AikucunAdapter() },
            { "dewu", new component.adapter.v1.DewuAdapter() },
            { "MTOB", new component.adapter.v1.MTOBAdapter() },
            { "xiaohongshunew", new component.adapter.v1.XhsNewAdapter() },
        };

    /// <summary>
    /// Maps the display names used by v1 requests to backend codes, and several names collapse to
    /// "PDF". PrintV1Handle rejects any name that is not a key here. Reprint treats a record whose
    /// platform is a key as a candidate v1 record.
    /// </summary>
    private readonly Dictionary<string, string> platformAliasMap = new Dictionary<string, string>
    {
        { "菜鸟", "cainiao" },
        { "拼多多", "pinduoduo" },
        { "京东", "jingdong" },
        { "抖店", "doudian" },
        { "快手", "kuaishou" },
        { "唯品会", "vip" },
        { "顺丰", "PDF" },
        { "得物", "PDF" },
        { "京东PDF", "PDF" },
        { "PDF", "PDF" },
        { "小红书", "xiaohongshu" },
        { "慧策", "norvito" },
        { "腾讯视频号", "txsph" },
        { "有赞", "youzan" },
        { "爱库存", "aikucun" },
        { "得物平台", "dewu" },
        { "bartender", "bartender" },
        { "美团", "MTOB" },
        { "小红书(新)", "xiaohongshunew" },
    };

    public static ConcurrentQueue<string> requestIDQueue = new ConcurrentQueue<string>();

    /// <summary>
    /// Set by the login commands (v1 and v2) and by startRecord. Only login persists it under
    /// "loginSid". It stays "default" until the first login.
    /// </summary>
    public static string sid = "default";

    /// <summary>
    /// Product sent with login. The value "wms" turns off print-result notifications through
    /// needNotifyResponse.
    /// </summary>
    public static string pid = "erp2";

    /// <summary>
    /// Read by SendTask before each notifyPrintResult/printNotify message. Login sets it to false
    /// only when the product is exactly "wms".
    /// </summary>
    public static bool needNotifyResponse = true;
    /// <summary>
    /// Reassigned to the sending connection on each parsed local message, so when several pages are
    /// connected it refers to whichever one spoke last.
    /// </summary>
    public static IWebSocketConnection ConnectionBean;
    /// <summary>
    /// One executor per printer name, created on first use by GetPrinterExecutor and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrinterExecutor> printerExecutorMap = new();

    /// <summary>
    /// Capacity passed to Channel.CreateBounded. At int.MaxValue, writers in practice never wait
    /// for free space.
    /// </summary>
    private const int PRINTER_QUEUE_LENGTH = int.MaxValue;

    /// <summary>
    /// Pairs a printer's consumer task with the channel it drains.
    /// </summary>
    private struct PrinterExecutor
    {
        public Task task;
        public Channel<PrintTaskData> channel;
    }

    /// <summary>
    /// The order matters here. Log upload and record cleanup start in the background, then
    /// InitClient loads printers and starts backends before InitServer accepts connections, so the
    /// first request sees filled maps. The remote message connection is set up on the thread pool.
    /// The try blocks only catch errors raised while starting these steps, not errors thrown later
    /// inside the background tasks.
    /// </summary>
    public void Start(component.backend.bases.BackendStateChangeListener listener)
    {
        try
        {
            UploadLog();
            DeleteWaybillRecord();
            InitClient(listener);
            InitServer();
            try
            {
                Task.Run(InitMessageServer);
            }
            catch (Exception e)
            {
                Logger.Log("初始化服务器连接错误" + e.Message);
            }
        }
        catch (Exception e)
        {
            Logger.Log("Start启动错误" + e.Message);
        }
    }

    /// <summary>
    /// Loops forever on the thread pool: it uploads once right away and then every hour. A failed
    /// upload logs its stack trace, and the loop still waits for the next hour.
    /// </summary>
    public static void UploadLog()
    {
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    Logger.Log(LogType.FILE, "开始日志收集");
                    DBUtil.UploadLog();
                }
                catch (Exception e)
                {
                    Logger.Log(LogType.ALL, e?.StackTrace ?? "未知错误");
                }

                await Task.Delay(TimeSpan.FromHours(1));
            }
        });
    }

    /// <summary>
    /// One-time background cleanup. If the first deletion throws, the second is skipped and only
    /// the stack trace is logged.
    /// </summary>
    public static void DeleteWaybillRecord()
    {
        Task.Run(() =>
        {
            try
            {
                DBUtil.DeleteWaybillRecord();
                DBUtil.DeleteProblemList();
            }
            catch (Exception e)
            {
                Logger.Log(LogType.ALL, e?.StackTrace ?? "未知错误");
            }
        });
    }

    /// <summary>
    /// Reads the persisted login sid. The argument order matches the DBUtil.SetValue(sid,
    /// "loginSid") call in the login handlers.
    /// </summary>
    public string GetSID()
    {
        return DBUtil.GetValue(sid, "loginSid");
    }

    /// <summary>
    /// async void, so callers get control back at the first await. It asks the remote config for
    /// "sendMessageOpen" and connects only when the value equals bool.TrueString ("True", compared
    /// case-sensitively). The reconnect timer calls it again, and each call builds a new socket and
    /// new timers that replace the fields.
    /// </summary>
    public async void InitMessageServer()
    {
        try
        {
            var response = await api.BaseApi.GetConfig("", "", "sendMessageOpen");
            if (response.data != null && bool.TrueString.Equals(response.data.configValue))
            {
                //开始监听,建立websocket链接
                messageWebSocket = new WebSocketSharp.WebSocket(api.BaseApi.serverUrl.Replace("https://", "wss://").Replace("http://", "ws://") + "/openapi/ws?version=3.0.0&pid=" + pid);
                messageWebSocket.SslConfiguration.ServerCertificateValidationCallback = (sender,
                    certificate, chain, sslPolicyErrors) =>
                {
                    // Do not allow this client to communicate with unauthenticated servers.
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };
                // Both timers are created before any handler is attached, because the OnOpen and
                // OnClose handlers use the pingTimer and reconnectTimer fields.
                InitializePingTimer();
                InitializeReconnectTimer();
                // Pinging starts before Connect. Its Elapsed handler checks IsAlive, so nothing is
                // sent until the socket is open.
                pingTimer.Start();
                // Runs on the socket library's thread and is marshalled to the UI dispatcher,
                // because the MainWindow handlers work on windows. windowPosition selects one of
                // two handler maps keyed by messageType. A message whose type has no handler is
                // dropped and not stored, and only handled messages are saved as notifications
                // with a local timestamp.
                messageWebSocket.OnMessage += (sender, e) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var model = JsonConvert.DeserializeObject<print_helper.page.Pojo.ReceiveMessage>(e.Data);
                            if (model != null)
                            {
                                if (print_helper.page.Pojo.WindowsPositionConstant.DESKTOP_WINDOWS ==
                                    model.windowPosition)
                                {
                                    Action<print_helper.page.Pojo.ReceiveMessage>? printMsg;
                                    MainWindow.windowMessageMap.TryGetValue(model.messageType, out printMsg);
                                    if (printMsg != null)
                                    {
                                        printMsg(model);
                                        print_helper.util.DBUtil.insertNotifyMessage(model.messageContent,
                                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    }
                                }
                                else if (print_helper.page.Pojo.WindowsPositionConstant.MAIN_WINDOWS ==
                                         model.windowPosition)
                                {
                                    Action<print_helper.page.Pojo.ReceiveMessage>? printMsgHander;
                                    MainWindow.windowMainMessageMap.TryGetValue(model.messageType, out printMsgHander);
                                    if (printMsgHander != null)
                                    {
                                        printMsgHander(model);
                                        print_helper.util.DBUtil.insertNotifyMessage(model.messageContent,
                                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                    }
                                }
                            }
                        }
                        catch (Exception exx)
                        {
                            // Logs the raw payload before the error text, so a message that fails
                            // to deserialize can still be inspected.
                            Logger.Log("接收消息" + e.Data);
                            Logger.Log("接收消息错误" + exx.Message);
                        }
                    });
                };
                // A successful open resets the attempt counter and cancels any pending reconnect,
                // so later drops get a fresh set of attempts.
                messageWebSocket.OnOpen += (sender, e) =>
                {
                    Logger.Log("助手服务器连接开启");
                    pingTimer.Start();
                    reconnectAttempts = 0;
                    reconnectTimer.Stop();
                };
                // Pinging stops while disconnected, and a reconnect is scheduled, subject to the
                // attempt limit.
                messageWebSocket.OnClose += (sender, e) =>
                {
                    Logger.Log("助手服务器连接中断");
                    pingTimer.Stop();
                    AttemptReconnect();
                };
                // Only logs. Any reconnect scheduling happens in OnClose.
                messageWebSocket.OnError += (sender, e) =>
                {
                    Logger.Log("助手服务器连接出错");
                };
                messageWebSocket.Connect();
            }
        }
        catch (Exception ex)
        {
            Logger.Log("服务器连接失败" + ex.Message);
        }
    }

    /// <summary>
    /// A one-shot timer that fires ReconnectDelay (300000 ms, 5 minutes) after Start. Each firing
    /// counts an attempt and calls InitMessageServer, which builds a new socket and replaces this
    /// timer, while reconnectAttempts keeps its value. With MaxReconnectAttempts = 3, three closes
    /// in a row without a successful open lead to three attempts about 5 minutes apart; after that
    /// AttemptReconnect stops scheduling.
    /// </summary>
    private void InitializeReconnectTimer()
    {
        try
        {
            reconnectTimer = new System.Timers.Timer(ReconnectDelay);
            reconnectTimer.Elapsed += (sender, e) =>
            {
                if (reconnectAttempts < MaxReconnectAttempts)
                {
                    reconnectAttempts++;
                    Logger.Log($"尝试重新连接 (第 {reconnectAttempts} 次)...");
                    InitMessageServer();
                }
                else
                {
                    Logger.Log("达到最大重连次数，停止重连。");
                    reconnectTimer.Stop();
                }
            };
            // Since it fires only once, each attempt needs its own Start, which only
            // AttemptReconnect issues after a close.
            reconnectTimer.AutoReset = false; // Ensure it doesn't automatically repeat
        }
        catch (Exception ex)
        {
            Logger.Log("InitializeReconnectTimer重试失败" + ex.Message);
        }
    }

    
    /// <summary>
    /// Starts the delayed reconnect while attempts remain. At the limit it only logs, and only a
    /// successful open (which resets the counter) allows new attempts.
    /// </summary>
    private void AttemptReconnect()
    {
        if (reconnectAttempts < MaxReconnectAttempts)
        {
            reconnectTimer.Start();
        }
        else
        {
            Logger.Log("达到最大重连次数，无法继续重连。");
        }
    }
    

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        try
        {
            pingTimer.Stop();
            messageWebSocket.Close();
        }
        catch (Exception exx)
        {
            Logger.Log("连接关闭失败" + exx.Message);
        }
    }

    /// <summary>
    /// Every 4000 ms, while the socket reports IsAlive, it sends a serialized SendMessage with
    /// operate "PING". AutoReset keeps it firing until OnClose stops it.
    /// </summary>
    private void InitializePingTimer()
    {
        try
        {
            pingTimer = new System.Timers.Timer(4000);
            pingTimer.Elapsed += (sender, e) =>
            {
                if (messageWebSocket.IsAlive)
                {
                    string request = JsonConvert.SerializeObject(new page.Pojo.SendMessage
                        { operate = "PING" });
                    messageWebSocket.Send(request);
                }
            };
            pingTimer.AutoReset = true;
        }
        catch (Exception e)
        {
            Logger.Log("心跳机制发送ping失败" + e.Message);
        }
    }

    /// <summary>
    /// Listens on loopback port 53528. RestartAfterListenError makes the Fleck server start
    /// listening again after a listener error instead of staying down.
    /// </summary>
    private void InitServer()
    {
        new WebSocketServer("ws://127.0.0.1:53528", true)
        {
            RestartAfterListenError = true
        }.Start(conn => { conn.OnMessage = async message =>
        {
            ServerModeConnection connection = new ServerModeConnection(conn);
            try
            {
                // JObject.Parse throws on invalid JSON or a non-object root. The outer catch then
                // answers with a v1-style error, even to a v2 client.
                JObject request = JObject.Parse(message) ?? new JObject();
                string version = request["version"]?.ToString() ?? string.Empty;
                // Splitting an empty version yields [""], so a request with no version field takes
                // the v1 branch below.
                string[] versionParts = version.Split('.');
                ConnectionBean = conn;
                // Start of the elapsed-time measurement written to the file log after the command
                // has been handled.
                long startTime = Environment.TickCount64;
                string command;
                // 2.0.0的结构生产环境还有，要兼容
                if (API_MAIN_VERSION == versionParts?[0])
                {
                    // v2 requests name their operation in "cmd", and every reply in this branch
                    // carries version "3.0.0".
                    command = request["cmd"]?.ToString() ?? string.Empty;
                    switch (command)
                    {
                        case "print":
                            PrintV2Handle(request, connection);
                            break;
                        case "getPrinters":
                            GetPrintersHandle(request, connection);
                            break;
                        case "getPlatforms":
                            GetPlatformsHandle(request, connection);
                            break;
                        case "getStableVersions":
                            GetStableVersions(request, connection);
                            break;
                        case "updateVersion":
                            // No reply is sent for updateVersion. Convert.ToBoolean treats a
                            // missing "forced" as false and accepts "true" or "True". Any other
                            // text throws FormatException, which reaches the outer catch.
                            string updateVersion = request["updateVersion"]?.ToString();
                            bool forced = Convert.ToBoolean(request["forced"]?.ToString());
                            ShowUpdateWindow(updateVersion, forced);
                            break;
                        // 监测是否能下载ftp文件
                        case "ftpDownloadVideo":
                            // The reply starts as "success" and is passed by ref, so
                            // VedioDeviceManager can overwrite status and message before it is
                            // sent.
                            var resp = GetResponseV2(request["requestID"]?.ToString(), command);
                            resp.Add("remoteFilePath", request["remoteFilePath"]?.ToString());
                            resp.Add("localFilePath", request["localFilePath"]?.ToString());
                            VedioDeviceManager.ftpDownloadVideo(ref resp);
                            connection.Send(JsonConvert.SerializeObject(resp));
                            break;
                        case "getBartenderTemplate":
                            GetBartenderTemplate(request, connection);
                            break;
                        //视频本地地址
                        case "getVideoLocalPath":
                            // getLocalUrl looks up the stored path by the reply's requestID, so
                            // the page must send the same requestID it used when recording.
                            var respGetVideoPath = GetResponseV2(request["requestID"]?.ToString(), command);
                            getLocalUrl(ref respGetVideoPath);
                            connection.Send(JsonConvert.SerializeObject(respGetVideoPath));
                            break;
                        //开始录制
                        case "startRecord":
                            // An empty or missing watermark becomes a single space before
                            // recording starts. sid is updated here too but not persisted, unlike
                            // in login. Errors are answered with "failed" and the exception text.
                            try
                            {
                                var requestID = request["requestID"]?.ToString();
                                sid = request["sid"]?.ToString() ?? string.Empty;
                                string? watermarkText =  request["watermarkText"]?.ToString();
                                if (string.IsNullOrEmpty(watermarkText))
                                {
                                    watermarkText = " ";
                                }
                                var uniqueKey = request["uniqueKey"]?.ToString();
                                RecordParam recordParam = new RecordParam();
                                recordParam.RecordType = RecordType.Record;
                                recordParam.uniqueKey = uniqueKey;
                                recordParam.watermarkText = watermarkText;
                                var respstartRecord =
                                    GetResponseV2(requestID, command);
                                VedioDeviceManager.StartRecord(recordParam, ref respstartRecord);
                                connection.Send(JsonConvert.SerializeObject(respstartRecord));
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("开启视频录制失败" + ex.Message);
                                ResponseV2(connection, request["requestID"]?.ToString(), command, "failed", ex.Message);
                            }

                            break;
                        //停止录制
                        case "stopRecord":
                            // If stopping throws, the error is only logged and the page gets no
                            // reply.
                            try
                            {
                                var requestID = request["requestID"]?.ToString();
                                RecordParam recordParamStop = new RecordParam();
                                recordParamStop.RecordType = RecordType.Record;
                                var respStopRecord =
                                    GetResponseV2(requestID, command);
                                VedioDeviceManager.StopRecord(recordParamStop, ref respStopRecord);
                                connection.Send(JsonConvert.SerializeObject(respStopRecord));
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("关闭视频录制失败" + ex.Message);
                            }

                            break;

                        //开启预览
                        case "startPreview":
                            StartPreview(request, command, connection);
                            break;
                        
                        //关闭预览
                        case "stopPreview":
                            StopPreview(request, command, connection);
                            break;

                        // The watermark text can be null here. As with stopRecord, an exception
                        // produces no reply.
                        case "setWatermark":
                            try
                            {
                                var requestID = request["requestID"]?.ToString();
                                var watermarkText = request["watermarkText"]?.ToString();
                                var respWatermarkText =
                                    GetResponseV2(requestID, command);
                                VedioDeviceManager.SetWatermarkText(watermarkText, ref respWatermarkText,null);
                                connection.Send(JsonConvert.SerializeObject(respWatermarkText));
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("设置字幕失败" + ex.Message);
                            }

                            break;

                        // Persists sid and pid, uploads config in the background, and turns
                        // notifications off only for "wms". A missing product becomes "", which
                        // keeps notifications on.
                        case "login":
                            var requestId = request["requestID"]?.ToString() ?? string.Empty;
                            sid = request["sid"]?.ToString() ?? string.Empty;
                            pid = request["product"]?.ToString() ?? string.Empty;
                            DBUtil.SetValue(sid, "loginSid");
                            DBUtil.SetValue(pid, "loginPid");
                            Logger.Log("登陆成功,pid：" + pid);
                            Task.Run(() => { DBUtil.UploadConfig(); });
                            needNotifyResponse = !"wms".Equals(pid);
                            ResponseV2(connection, requestId, command, "success");
                            break;

                        // Returns the serial ports stored in DBUtil's configuration.
                        // getAvailablePorts below returns the port names the operating system
                        // currently reports.
                        case "getSerialPorts":
                            JObject getSerialPortsObj = new JObject
                            {
                                ["version"] = "3.0.0",
                                ["requestID"] = request["requestID"]?.ToString(),
                                ["cmd"] = request["cmd"]?.ToString(),
                                ["status"] = "success",
                                ["serialPorts"] = JArray.FromObject(DBUtil.GetSerialPorts())
                            };
                            connection.Send(JsonConvert.SerializeObject(getSerialPortsObj));
                            break;
                        
                        case "getAvailablePorts":
                            JObject ports = new JObject()
                            {
                                ["version"] = "3.0.0",
                                ["requestID"] = request["requestID"]?.ToString(),
                                ["cmd"] = request?["cmd"]?.ToString(),
                                ["status"] = "success",
                                ["serialPorts"] = JArray.FromObject(System.IO.Ports.SerialPort.GetPortNames())
                            };
                            connection.Send(JsonConvert.SerializeObject(ports));
                            break;

                        // No reply is sent from here; SerialPortHelper.CreateDevice handles the
                        // device for the given requestID. isOverride stays false unless the field
                        // parses as a boolean.
                        case "weight":
                            var weightRequestID = request["requestID"]?.ToString() ?? string.Empty;
                            var port = request["port"]?.ToString() ?? string.Empty;
                            var isOverride = false;
                            if (request["isOverride"] != null && bool.TryParse(request["isOverride"].ToString(), out var result))
                            {
                                isOverride = result;
                            }

                            SerialPortHelper.CreateDevice(port, weightRequestID, isOverride);
                            break;
                        // On success the computer id is sent and break leaves the switch.
                        // Otherwise a "failed" reply with message "unknown" is sent.
                        case "getComputerId":
                            string locker;
                            if (NorvitoPrint.GetComputerID(out locker))
                            {
                                JObject lockerObj = new JObject
                                {
                                    ["version"] = "3.0.0",
                                    ["requestID"] = request["requestID"]?.ToString(),
                                    ["cmd"] = "getComputerId",
                                    ["status"] = "success",
                                    ["computerId"] = locker
                                };
                                connection.Send(JsonConvert.SerializeObject(lockerObj));
                                break;
                            }
                            else
                            {
                                ResponseV2(connection, request?["requestID"]?.ToString(), command, "failed", "unknown");
                            }

                            break;
                        // The reply echoes the unrecognized command name, which is "" when "cmd"
                        // is missing.
                        default:
                            ResponseV2(connection, request?["requestID"]?.ToString(), command, "failed", "unknown `cmd`");
                            break;
                    }
                }
                else
                {
                    // The v1 protocol reads "command" and supports only print and login. Any other
                    // value is answered as a failed "print".
                    command = request["command"]?.ToString() ?? string.Empty;
                    switch (command)
                    {
                        case "print":
                            // Awaited, so validation and queuing finish before the elapsed time is
                            // logged. The v2 print handler is async void and not awaited, so its
                            // time covers only the part before its first await.
                            await PrintV1Handle(request, connection);
                            break;
                        case "login":
                            sid = request?["sid"]?.ToString() ?? string.Empty;
                            pid = request?["product"]?.ToString() ?? string.Empty;
                            DBUtil.SetValue(sid, "loginSid");
                            DBUtil.SetValue(pid, "loginPid");
                            Logger.Log("登陆成功,pid：" + pid);
                            Task.Run(() => { DBUtil.UploadConfig(); });
                            needNotifyResponse = !"wms".Equals(pid);

                            // The v1 login reply uses code 0 and includes the product in the
                            // message.
                            ResponseV1(connection, "login", 0, pid + "连接成功");
                            break;
                        default:
                            ResponseV1(connection, "print", 1, "unknown `cmd`");
                            break;
                    }
                }

                // Elapsed milliseconds from Environment.TickCount64, logged to file together with
                // the version and command.
                Logger.Log(LogType.FILE,
                    $"版本:{version}, 命令: {command}, 耗时: {Environment.TickCount64 - startTime}");
            }
            catch (Exception exx)
            {
                // Any exception that escapes the handlers, parsing included, logs the raw message
                // and sends the v1 error format.
                Logger.Log(LogType.FILE, "报文格式不正确" + message);
                ResponseV1(connection, "print", 1, "报文格式不正确");
            }
        }; });
    }

    /// <summary>
    /// Opens the preview only when the "floatOpenSetting" value equals "floatOpen". The first
    /// argument, "floatClose", means an unset value also gives a "failed" reply. Dispatcher.Invoke
    /// runs synchronously, so the child window is shown and recording into its player starts before
    /// the reply is sent.
    /// </summary>
    private void StartPreview(JObject request, string command, AbstractConnection connection)
    {
        try
        {
            var requestID = request["requestID"]?.ToString();
            var watermarkText = request["watermarkText"]?.ToString();
            var respPreview =
                GetResponseV2(requestID, command);
            var floatOpen = DBUtil.GetValue("floatClose", "floatOpenSetting");
            if ("floatOpen".Equals(floatOpen))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    App.floatingBallWindow.ChildWindowDisplay();
                });
                // A second dispatcher call, made after the first has shown the child window, so
                // childWindow and its player are available to hand to the recorder.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RecordParam recordParam = new RecordParam();
                    recordParam.RecordType = RecordType.FloatBallPreview;
                    recordParam.VideoSourcePlayer = FloatingBall.FloatingBallWindow.childWindow.VideoSourcePlayerChild;
                    VedioDeviceManager.StartRecord(recordParam, ref respPreview);
                });
            }
            else
            {
                respPreview["message"] = "未开启悬浮球功能,无法打开预览窗";
                respPreview["status"] = "failed";
            }

            connection.Send(JsonConvert.SerializeObject(respPreview));
        }
        catch (Exception ex)
        {
            Logger.Log("开启视频预览失败" + ex.Message);
            ResponseV2(connection, request["requestID"]?.ToString(), command, "failed", ex.Message);
        }
    }

    /// <summary>
    /// Hides the child window and stops the preview recording. If the floating ball window is null,
    /// or an exception occurs, nothing is sent back.
    /// </summary>
    private void StopPreview(JObject request, string command, AbstractConnection connection)
    {
        try
        {
            var respStopPreview =
                GetResponseV2(request["requestID"]?.ToString(), command);
            if (App.floatingBallWindow != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    App.floatingBallWindow.ChildWindowNoDisplay();
                });
                RecordParam recordParam = new RecordParam();
                recordParam.RecordType = RecordType.FloatBallPreview;
                VedioDeviceManager.StopRecord(recordParam,
                    ref respStopPreview);

                connection.Send(JsonConvert.SerializeObject(respStopPreview));
            }
        }
        catch (Exception ex)
        {
            Logger.Log("关闭视频预览失败" + ex.Message);
        }
    }

    /// <summary>
    /// Replies with the format map held by BartenderHelper, serialized as it stands.
    /// </summary>
    private void GetBartenderTemplate(JToken json, AbstractConnection connection)
    {
        Dictionary<String, object> resp = new Dictionary<string, object>()
        {
            ["version"] = "3.0.0",
            ["requestID"] = json["requestID"]?.ToString(),
            ["cmd"] = json["cmd"]?.ToString(),
            ["status"] = "success",
            ["template"] = util.BartenderHelper.FORMAT_MAP
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// Reports the current printer set, with each name wrapped as an object with a single "name"
    /// field.
    /// </summary>
    private void GetPrintersHandle(JToken json, AbstractConnection connection)
    {
        Dictionary<string, object> resp = new Dictionary<string, object>()
        {
            ["version"] = "3.0.0",
            ["requestID"] = json["requestID"]?.ToString(),
            ["cmd"] = json["cmd"]?.ToString(),
            ["status"] = "success",
            ["printers"] = printerSet.Keys.Map(p => new { name = p })
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// Status for each backend: "not install" when no platform helper with that code has an
    /// ExePath; otherwise "connected" or "not connect" depending on IsReady.
    /// </summary>
    private void GetPlatformsHandle(JToken json, AbstractConnection connection)
    {
        Dictionary<string, object> resp = new Dictionary<string, object>()
        {
            ["version"] = "3.0.0",
            ["requestID"] = json["requestID"]?.ToString(),
            ["cmd"] = json["cmd"]?.ToString(),
            ["status"] = "success",
            ["platforms"] = printBackendMap.Map(pair => new
            {
                code = pair.Value.Code,
                name = pair.Value.Name,
                status = Installed(pair.Value.Code) ? pair.Value.IsReady() ? "connected" : "not connect" : "not install"
            })
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// Fetches stable versions from the server and keys them by Version. A missing response or
    /// missing data gives an empty dictionary.
    /// </summary>
    public static async Task<Dictionary<string, Api.Bean.PrintHelperVersion>> GetStableVersions()
    {
        var versions = (await api.BaseApi.GetStabledVersion())?.data ??
                       new List<Api.Bean.PrintHelperVersion>();
        return versions.ToDictionary(e => e.Version) ?? new Dictionary<string, Api.Bean.PrintHelperVersion>();
    }

    /// <summary>
    /// async void, so the reply is sent once the remote call finishes, after the message handler
    /// has already moved on.
    /// </summary>
    private static async void GetStableVersions(JToken json, AbstractConnection connection)
    {
        var versions = await GetStableVersions();
        Dictionary<string, object> resp = new Dictionary<string, object>()
        {
            ["version"] = "3.0.0",
            ["requestID"] = json["requestID"]?.ToString(),
            ["cmd"] = json["cmd"]?.ToString(),
            ["status"] = "success",
            ["stableVersions"] = versions.Values.ToList()
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// Returns "" when weighing may proceed. Otherwise it returns the first failing check, in
    /// order: the weighing switch is off ("weightNone"), no device is configured for the port, or
    /// the first configured entry's port_number differs from the requested port.
    /// </summary>
    public static string checkWeight(string port)
    {
        string errorMsg = "";
        if (DBUtil.GetValue("weightNone", "weightOpenSetting").Equals("weightNone"))
        {
            errorMsg = "电子秤称重开关未打开";
        }
        else if (DBUtil.GetSerialPorts(port, "", "").Count == 0)
        {
            errorMsg = "没有配置设备";
        }
        else if (!port.Equals(DBUtil.GetSerialPorts(port, "", "")[0].port_number))
        {
            errorMsg = "读取串口与配置串口不符";
        }

        return errorMsg;
    }

    /// <summary>
    /// Runs on the UI thread: it restores, shows and activates the main window, then hands it the
    /// version and forced flag.
    /// </summary>
    public static void ShowUpdateWindow(string version, bool forced)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            MainWindow window = (MainWindow)Application.Current.MainWindow;
            window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
            window.StableVersionUpdate(version, forced);
        });
    }

    /// <summary>
    /// A platform counts as installed when the main page's helper list has an entry with this code
    /// and a non-null ExePath.
    /// </summary>
    private static bool Installed(string code)
    {
        return page.MainPage.MainPageState.GetInstance().PlatformHelperList
            .Find(value => value.Code == code)?.ExePath != null;
    }

    /// <summary>
    /// Checks every task before queuing any. The first bad printer, taskID, platform, backend state
    /// or adapter validation sends "failed" and returns, so a request is queued completely or not
    /// at all. The "success" reply means the tasks were queued or previewed, not printed; results
    /// arrive later as notifyPrintResult.
    /// </summary>
    public async void PrintV2Handle(JToken request, AbstractConnection connection)
    {
        try
        {
            StringBuilder log = new StringBuilder("任务入队 => ");
            string requestID = request["requestID"]?.ToString() ?? string.Empty;
            // The reply for a missing requestID carries a null requestID, because there is none to
            // echo.
            if (string.IsNullOrEmpty(requestID))
            {
                ResponseV2(connection, null, "print", "failed", "invalid `requestID`");
                return;
            }

            // A request with no "tasks" array gives an empty list and still gets a "success"
            // reply.
            var tasks = request
                .SelectTokens("$.tasks[*]").ToList();
            var tasksToQueue = new List<Tuple<String, PrintTaskData>>();
            foreach (var task in tasks)
            {
                string printer = task["printer"]?.ToString() ?? string.Empty;
                if (!printerSet.ContainsKey(printer))
                {
                    ResponseV2(connection, requestID, "print", "failed",
                        $"unknown printer `{printer}`");
                    return;
                }

                string taskID = task?["taskID"]?.ToString();
                if (string.IsNullOrEmpty(taskID))
                {
                    ResponseV2(connection, requestID, "print", "failed", "invalid `taskID`");
                    return;
                }

                string platform = task?["platform"]?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(platform))
                {
                    ResponseV2(connection, requestID, "print", "failed", "empty platform");
                    return;
                }

                // Only the part before the first dot selects the backend, so "vip.a" and "vip"
                // share the "vip" backend.
                string[] platformParts = platform.Split('.');
                component.backend.bases.IPrintBackend? backend =
                    printBackendMap.GetValueOrDefault(platformParts[0]);
                if (backend == null)
                {
                    ResponseV2(connection, requestID, "print", "failed",
                        $"unknown platform `{platform}`");
                    return;
                }

                // A backend that is registered but not ready rejects the whole request, naming the
                // component in the message.
                if (!backend.IsReady())
                {
                    ResponseV2(connection, requestID, "print", "failed",
                        $"{backend.Name}组件未开启，请检查开启后再尝试");
                    return;
                }
                // With no adapter, validation is skipped and the task's own JSON is later sent to
                // the backend as is.
                var adapter = printAdapterMap.GetValueOrDefault(platform);
                if (adapter != null)
                {
                    try
                    {
                        if (!adapter.Validate(task, request,out var message))
                        {
                            ResponseV2(connection, requestID, "print", "failed", message);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        ResponseV2(connection, requestID, "print", "failed", "UnknownError: " + ex.Message);
                        return;
                    }
                }

                tasksToQueue.Add(Tuple.Create(printer,
                    new PrintTaskData
                    {
                        backend = backend,
                        adapter = adapter,
                        connection = connection,
                        taskID = taskID,
                        requestID = requestID,
                        data = task,
                        request = request,
                        isOldVersion = false,
                        printer = printer,
                        preview = Convert.ToBoolean(task?["preview"])
                    }));
                log.AppendLine().Append("请求ID: " + requestID + ", 任务ID: " + taskID + ", 打印机: " + printer + ", 平台: " + backend.Name);
            }
            
            foreach (var tuple in tasksToQueue)
            {
                var task = tuple.Item2;
                string printer = tuple.Item1;
                // Preview tasks skip the printer queue. Each request the adapter builds (or the
                // raw task) goes to backend.Preview right here, and no print notification follows.
                if (task.preview)
                {
					List<JToken> newTasks = task.adapter?.BuildPrintRequest(task.data, task.request, task.backend.Code);
                    if (newTasks == null)
                    {
                        newTasks = new List<JToken>();
                        newTasks.Add(task.data);
                    }

                    foreach (JToken newTask in newTasks)
                    {
                        task.backend.Preview(newTask, task.connection);
                    }
                    continue;
                }
                // The lookup cannot miss here, since every queued printer passed the printerSet
                // check above. With an unbounded-size channel the write completes without waiting.
                await GetPrinterExecutor(printer).Value.channel.Writer.WriteAsync(task);
            }

            Logger.Log(LogType.ALL, log.ToString());
            ResponseV2(connection, requestID, "print", "success");
        }
        catch (Exception ex)
        {
            Logger.Log(LogType.FILE,
                "打印逻辑异常:" + ex.Message + ",堆栈信息:" + ex.StackTrace);
        }
    }

    /// <summary>
    /// Reply template with status "success", which handlers change through the dictionary before
    /// sending.
    /// </summary>
    private static Dictionary<string, object> GetResponseV2(string requestID, string command)
    {
        return new Dictionary<string, object>
        {
            ["cmd"] = command,
            ["requestID"] = requestID,
            ["status"] = "success",
            ["version"] = "3.0.0"
        };
    }

    /// <summary>
    /// Common v2 reply. message defaults to "", and requestID may be null.
    /// </summary>
    private static void ResponseV2(AbstractConnection connection, string? requestID,
        string command, string status, string message = "")
    {
        Dictionary<string, object> resp = new Dictionary<string, object>
        {
            ["cmd"] = command,
            ["requestID"] = requestID,
            ["status"] = status,
            ["message"] = message,
            ["version"] = "3.0.0",
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// Public because it takes a raw Fleck connection rather than an AbstractConnection, so code
    /// outside this class can send weight results in the v2 reply format.
    /// </summary>
    public static void WeightResponse(IWebSocketConnection connection, string requestID,
        string command, string status, WeightBean data, string message = "")
    {
        Dictionary<string, object> resp = new Dictionary<string, object>
        {
            ["cmd"] = command,
            ["requestID"] = requestID,
            ["status"] = status,
            ["data"] = data,
            ["message"] = message,
            ["version"] = "3.0.0",
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// v1 print: tasks come from "printData", the id field is "taskId", and the platform is a
    /// display name resolved through platformAliasMap. As in v2, the first invalid task aborts the
    /// request before anything is queued.
    /// </summary>
    public async Task PrintV1Handle(JToken json, AbstractConnection connection)
    {
        StringBuilder log = new StringBuilder("任务入队 => ");
        var tasks = json
            .SelectTokens("$.printData[*]").ToList();
        var tasksToQueue = new List<Tuple<String, PrintTaskData>>();
        foreach (var task in tasks)
        {
            string printer = task["printer"]?.ToString() ?? string.Empty;
            if (!printerSet.ContainsKey(printer))
            {
                ResponseV1(connection, "print", 1, $"unknown printer `{printer}`");
                return;
            }

            string taskID = task["taskId"]?.ToString();
            if (string.IsNullOrEmpty(taskID))
            {
                ResponseV1(connection, "print", 1, "invalid `taskID`");
                return;
            }

            string platform = task["platform"]?.ToString() ?? string.Empty;
            string backendKey = platformAliasMap.GetValueOrDefault(platform);
            if (string.IsNullOrEmpty(backendKey))
            {
                ResponseV1(connection, "print", 1, $"unknown platform `{platform}`");
                return;
            }

            component.backend.bases.IPrintBackend? backend =
                printBackendMap.GetValueOrDefault(backendKey);
            if (backend == null)
            {
                ResponseV1(connection, "print", 1, $"unknown platform `{platform}`");
                return;
            }

            if (!backend.IsReady())
            {
                ResponseV1(connection, "print", 1, $"{backend.Name}组件未开启，请检查开启后再尝试");
                return;
            }
            JToken? data = task?["data"];

            // PDF tasks carry no "data". The backend payload is built from "url" and "token"
            // together with the task id and printer, and a missing url rejects the request.
            if ("PDF".Equals(backendKey))
            {
                if (task["url"] == null)
                {
                    ResponseV1(connection, "print", 1, "url required");
                    return;
                }

                data = new JObject
                {
                    ["url"] = task["url"],
                    ["token"] = task?["token"],
                    ["taskID"] = taskID,
                    ["printer"] = printer
                };
            }else if (data == null)
            {
                ResponseV1(connection, "print", 1, "data node required");
                return;
            }

            // The adapter is looked up by the resolved backend code, not by the display name.
            var adapter = printOldAdapterMap.GetValueOrDefault(backendKey);
            if (adapter != null)
            {
                try
                {
                    if (!adapter.Validate(data, task, out var message))
                    {
                        ResponseV1(connection, "print", 1, message);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ResponseV1(connection, "print", 1, $"{ex.Message}");
                    return;
                }
            }

            // v1 tasks leave requestID unset, and the whole task is kept as the request so
            // adapters can read its fields.
            tasksToQueue.Add(Tuple.Create(printer, new PrintTaskData
            {
                backend = backend,
                adapter = adapter,
                connection = connection,
                taskID = taskID,
                data = data,
                request = task,
                isOldVersion = true,
                printer = printer,
            }));
            log.AppendLine().Append("任务ID: " + taskID + ", 打印机: " + printer + ", 平台: " + platform);
        }

        foreach (var tuple in tasksToQueue)
        {
            await GetPrinterExecutor(tuple.Item1).Value.channel.Writer.WriteAsync(tuple.Item2);
        }

        Logger.Log(LogType.ALL, log.ToString());
        // The one v1 reply for the whole request: code 0, echoing the top-level requestID or "".
        ResponseV1(connection, "print", 0, "任务入队成功",
            json?["requestID"]?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// v1 reply shape, where code 0 means success and 1 means failure.
    /// </summary>
    private static void ResponseV1(AbstractConnection connection, string command, int code, string message,
        string requestID = "")
    {
        Dictionary<string, object> resp = new Dictionary<string, object>
        {
            ["version"] = "1.0",
            ["command"] = command,
            ["code"] = code,
            ["message"] = message,
            ["requestID"] = requestID,
        };
        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// For v2, sends notifyPrintResult with the ids, status and extra_data enriched with printer
    /// info. For v1, sends printNotify with a numeric code, the backend's name and an empty data
    /// object.
    /// </summary>
    private static void ResponseNotify(AbstractConnection connection, string printer, JToken extraData,
        bool isOldVersion, component.backend.bases.IPrintBackend backend, string requestID, string taskID,
        string taskStatus, string msg)
    {
        Dictionary<string, object> resp = new Dictionary<string, object>();
        if (!isOldVersion)
        {
            resp["cmd"] = "notifyPrintResult";
            resp["requestID"] = requestID;
            resp["taskID"] = taskID;
            resp["status"] = taskStatus;
            resp["message"] = msg;
            resp["version"] = "3.0.0";
            resp["extra_data"] = CommonUtil.GetInfo(printer, extraData);
        }
        else
        {
            // Any status other than "success" maps to code 1. An empty message then becomes
            // "success" or "failed" to match the code, for example "failed" with "" gives code 1
            // and "failed".
            int code = taskStatus == "success" ? 0 : 1;
            resp["command"] = "printNotify";
            resp["code"] = code;
            resp["message"] = msg == string.Empty ? code == 0 ? "success" : "failed" : msg;
            resp["platform"] = backend.Name;
            resp["data"] = new Dictionary<string, object>();
        }

        connection.Send(JsonConvert.SerializeObject(resp));
    }

    /// <summary>
    /// Everything one queued print needs, copied by value into the printer's channel. backend and
    /// connection are set on both paths, while requestID is set only for v2 tasks.
    /// </summary>
    public struct PrintTaskData
    {
        public component.backend.bases.IPrintBackend backend;
        public component.adapter.IPrintAdapter? adapter;
        public AbstractConnection connection;
        public string taskID;
        public string printer;
        public string requestID;
        public JToken data;
        public JToken request;
        public bool isOldVersion;
        public bool preview;

        private bool isOmitStop()
        {
            var omitStop = data["omitStop"];
            if (omitStop == null)
            {
                return false;
            }

            return Convert.ToBoolean(omitStop.ToString());
        }
    }

    /// <summary>
    /// Returns a copy of the current printer names, so later reloads do not change it.
    /// </summary>
    public List<string> Printers()
    {
        return printerSet.Keys.ToList();
    }

    /// <summary>
    /// Rebuilds the set from the installed printers on the system. On an exception the error is
    /// logged and the set keeps whatever was added before it.
    /// </summary>
    public void ReloadPrinters()
    {
        try
        {
            printerSet.Clear();
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                printerSet[printer] = true;
            }
        }
        catch (Exception exx)
        {
            Logger.Log($"获取打印机列表失败错误信息:{exx.Message} , 异常类型: {exx.GetType()}, 堆栈信息: {exx.StackTrace}");
        }
    }

    /// <summary>
    /// Looks up the stored path by requestID. An empty result marks the reply as failed, but "data"
    /// is still set to that empty path.
    /// </summary>
    public void getLocalUrl(ref Dictionary<string, object> resp)
    {
        string path = DBUtil.getLocalPath(resp["requestID"].ToString());
        if (string.IsNullOrEmpty(path))
        {
            resp["message"] = "找不到对应的本地存储地址";
            resp["status"] = "failed";
        }

        resp["data"] = path;
    }

    /// <summary>
    /// Loads printers first, then registers each backend under its own Code and starts it. If two
    /// backends shared a Code, the later one would replace the earlier in the map.
    /// </summary>
    private void InitClient(component.backend.bases.BackendStateChangeListener listener)
    {
        ReloadPrinters();
        List<component.backend.bases.IPrintBackend> list = new()
        {
            new component.backend.CainiaoBackend(listener),
            new component.backend.PinduoduoBackend(listener),
            new component.backend.DoudianBackend(listener),
            new component.backend.JingdongBackend(listener),
            new component.backend.KuaishouBackend(listener),
            new component.backend.VipBackend(listener),
            new component.backend.bases.NorvitoBackend(),
            new component.backend.XiaohongshuBackend(listener),
            new PDFBackend(),
            new component.backend.TxVideoNoBackend(listener),
            new component.backend.VipV2Backend(listener),
            new component.backend.YouzanBackend(listener),
            new component.backend.AikucunBackend(listener),
            new component.backend.DewuBackend(listener),
            new component.backend.MTOBBackend(listener, SignMeituanSocketUrl()),
            new BartenderBackend(),
            new component.backend.XhsNewBackend(listener),
        };
        foreach (var backend in list)
        {
            printBackendMap[backend.Code] = backend;
            backend.Start();
        }
    }

    /// <summary>
    /// Signs the socket URL for one backend: an MD5 hex digest over a fixed request string, the
    /// current Unix-millisecond timestamp and a trailing constant. The returned URL carries the
    /// same timestamp and the digest as "sig".
    /// </summary>
    public static string SignMeituanSocketUrl()
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sig = ComputeMd5Hash("https://waimaiopen.meituan.com/api/v1/gw/poi/auth?app_id=APP_ID_PLACEHOLDER&pluginKey=thh_print_plugin&poi_id=153572&timestamp="+timestamp+"APP_SECRET_PLACEHOLDER");
        return $"wss://localhost:28613/websocket?pluginKey=thh_print_plugin&timestamp={timestamp}&poi_id=156294&sig={sig}&app_id=APP_ID_PLACEHOLDER";
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving a
    /// 32-character string.
    /// </summary>
    private static string ComputeMd5Hash(string input)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            var inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            var sb = new StringBuilder();
            foreach (var b in hashBytes)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Returns null for a printer not in the set. The lock around GetOrAdd makes the factory run at
    /// most once per printer, because GetOrAdd alone may call it more than once under contention,
    /// which would start a second consumer on a discarded channel.
    /// </summary>
    private PrinterExecutor? GetPrinterExecutor(string printer)
    {
        if (!printerSet.ContainsKey(printer))
        {
            return null;
        }

        lock (printerExecutorMap)
        {
            return printerExecutorMap.GetOrAdd(printer, printerName =>
            {
                var channel = Channel.CreateBounded<PrintTaskData>(PRINTER_QUEUE_LENGTH);
                var task = Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Waits for data, then drains everything available. Nothing in this class
                        // completes the channel, so the loop lasts as long as the process and
                        // sends one printer's tasks one at a time, in the order they were written.
                        while (await channel.Reader.WaitToReadAsync())
                        {
                            while (channel.Reader.TryRead(out var task))
                            {
                                SendTask(task);
                                lock (printerExecutorMap)
                                {
                                    // Incremented after each task is sent, under the same lock the
                                    // executor lookup uses.
                                    page.MainPage.MainPageState.GetInstance().PendingTasks++;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("打印队列中获取任务异常:" + ex.Message + ",堆栈信息:" + ex.StackTrace);
                    }
                }, TaskCreationOptions.LongRunning);
                return new PrinterExecutor { task = task, channel = channel };
            });
        }
    }

    /// <summary>
    /// Registers the task with CompareManager first, and a failure there is logged without blocking
    /// printing. The adapter then turns one task into a list of backend requests, or the raw data
    /// is used when there is no adapter or it returns null.
    /// </summary>
    private void SendTask(PrintTaskData task)
    {
        // 监控任务
        try
        {
            CompareManager.AddCompareTask(task);
        }
        catch (Exception ex)
        {
            Logger.Log(LogType.FILE, $"漏单处理失败: {ex}");
        }

        // 发送任务
        try
        {
            List<JToken>? adapterRequest =
                task.adapter?.BuildPrintRequest(task.data, task.request, task.backend.Code);
            if (adapterRequest == null)
            {
                adapterRequest = new List<JToken>();
                adapterRequest.Add(task.data);
            }

            foreach (JToken singleTask in adapterRequest)
            {
                SendTask(task, singleTask);
            }
        }
        catch (Exception ex)
        {
            Logger.Log(LogType.FILE, $"打印处理失败: {ex}");
        }
    }

    /// <summary>
    /// Prints one built request synchronously and lets the adapter record failed documents. When
    /// notifications are on, sends one notification per built request, so a task the adapter split
    /// into three requests produces three notifications. Every outcome is stored with its document
    /// count.
    /// </summary>
    private void SendTask(PrintTaskData task, JToken newTask)
    {
        try
        {
            var response = task.backend.Print(newTask, task.connection);
            Logger.Log(LogType.ALL, response.PrintLog());
            try
            {
                task.adapter?.HandleFailedDocument(response, task.data, task.request, task.backend.Name);
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.FILE, @"data:" + task.data?.ToString() + "request:" + task.request?.ToString() +
                                         "backend:" + task.backend.Name);
                Logger.Log(LogType.FILE, "平台异常收集失败" + ex.Message);
            }

            if (needNotifyResponse)
            {
                // extra_data is taken from the task's original data, not from the built request,
                // so every split request reports the same extra data.
                ResponseNotify(task.connection, task.printer, task.data["extra_data"], task.isOldVersion,
                    task.backend, task.requestID, task.taskID, response.Success ? "success" : "failed",
                    response.Message);
            }

            if (!response.Success)
            {
                // On failure, the full original request is written to the detailed log.
                Logger.LogDetail(task.request.ToString());
            }

            DBUtil.InsertLog(task, response.DocumentCount);
        }
        catch (Exception ex)
        {
            Logger.Log(LogType.FILE, "打印发送失败: " + ex);
            // If the print call itself throws, only the built request is logged in detail, and
            // neither a notification nor a database record is written.
            Logger.LogDetail(newTask.ToString());
        }
    }

    /// <summary>
    /// Sends a recorded document's print data again through the backend of its platform code, rebuilt
    /// as it was first built; returns the failure message, or "" when it printed. A v2 record keeps
    /// its task with the platform code; a v1 record keeps the printData element with the platform's
    /// alias and the component's data under data, or (Cainiao) the bare task, which has the v2 task's
    /// form, with the alias as the record's platform.
    /// </summary>
    public string Reprint(TaskDocument document)
    {
        JToken data = JToken.Parse(document.printData);
        string platform = data["platform"]?.ToString() ?? document.platform;
        string aliasCode = platformAliasMap.GetValueOrDefault(platform);
        // A record counts as v1 only when its platform is a display-name key and it has no
        // "documents" field.
        bool isOldVersion = aliasCode != null && data["documents"] == null;
        // The alias result selects the backend when there is one. Otherwise the part of the
        // platform before the first dot does, as in the v2 path.
        var backend = printBackendMap.GetValueOrDefault(aliasCode ?? platform.Split('.')[0]);
        if (backend == null)
        {
            return $"unknown platform `{platform}`";
        }
        var adapter = isOldVersion ? printOldAdapterMap.GetValueOrDefault(aliasCode) : printAdapterMap.GetValueOrDefault(aliasCode ?? platform);
        // v1 records keep the payload under "data"; the record itself is used when that field is
        // absent.
        JToken taskData = isOldVersion ? data["data"] ?? data : data;
        // Requests are rebuilt the same way SendTask builds them. With no adapter, or a null
        // result, the payload is printed as is.
        List<JToken> requests = adapter?.BuildPrintRequest(taskData, data, backend.Code) ?? new List<JToken> { taskData };
        foreach (JToken request in requests)
        {
            // Printed without a connection, and no notification or database record is written. It
            // stops at the first failure, and the requests before it stay printed.
            var response = backend.Print(request);
            Logger.Log(LogType.ALL, response.PrintLog());
            if (!response.Success)
            {
                return response.Message;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Replaced on each InitMessageServer call. The timers and event handlers use whichever socket
    /// is current.
    /// </summary>
    private WebSocketSharp.WebSocket messageWebSocket;
    private System.Timers.Timer pingTimer;
    // 添加重连计时器
    private System.Timers.Timer reconnectTimer;
    /// <summary>
    /// Counts reconnect attempts since the last successful open. The timer thread increments it and
    /// the OnOpen handler resets it to 0.
    /// </summary>
    private int reconnectAttempts = 0;
    /// <summary>
    /// Three attempts spaced by ReconnectDelay, so about 15 minutes pass between the first drop and
    /// the last attempt.
    /// </summary>
    private const int MaxReconnectAttempts = 3;
    // 重连延迟时间
    private const int ReconnectDelay = 300000; // 5分钟
}
