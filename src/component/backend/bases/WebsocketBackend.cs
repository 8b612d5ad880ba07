/*
 * Implements a print backend that exchanges JSON with a local print component over a WebSocket and
 * turns its asynchronous replies into blocking calls. Print sends a job, parks a
 * TaskCompletionSource under the request ID (and under the task ID when SupportNotify is true),
 * and waits with a timeout. OnMessageReceived completes the matching waiter from a reply or a
 * print-result notify. Print removes its waiters whenever it returns, and a notify that arrives
 * after Print stopped waiting may be forwarded to the caller's connection instead. OnClosed fails
 * every pending waiter and reopens the socket unless Stop was called, while subclasses supply Code
 * and Name and may override the parsing, config and preview hooks and SupportNotify.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.page.MainPage;
using print_helper.util;
using WebSocket4Net;

namespace print_helper.component.backend.bases;

/// <summary>
/// 基于WebSocket实现通信的打印组件后台
/// </summary>
internal abstract class WebsocketBackend : IPrintBackend
{
    /// <summary>
    /// Created once in the constructor and reused for every reopen.
    /// </summary>
    protected WebSocket client;

    /// <summary>
    /// Told READY after each open, and UNREADY after a close that followed an open. It may be null.
    /// </summary>
    private readonly BackendStateChangeListener stateChangeListener;

    public abstract string Code { get; }
    public abstract string Name { get; }
    /// <summary>
    /// Volatile because socket event handlers write these flags while callers read them on other
    /// threads. isReady is true between open and close, and stopped blocks the automatic reopen.
    /// </summary>
    private volatile bool isReady = false;
    private volatile bool stopped = false;

    /// <summary>
    /// A job's timeout is these 10 s plus, for each document, the configured per-document seconds,
    /// with the 2 s below as the floor.
    /// </summary>
    protected static int BaseTimeoutMills => 10 * 1000;
    protected static int DocumentTimeoutMills => 2000;

    // 请求仓库, key为请求id, value为任务结果
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BackendResponse>> requestMap = new();

    // 打印结果通知仓库, key为任务id, value为任务结果
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BackendResponse>> printNotifyMap = new();
    /// <summary>
    /// Maps a task ID to the caller's connection, set once the first reply has succeeded. It is
    /// used to forward a notify that arrives after Print has stopped waiting.
    /// </summary>
    private readonly ConcurrentDictionary<string, AbstractConnection> printNotifyConnectionMap = new();

    // 预览推送仓库, key为任务id, value为预览链接
    private readonly ConcurrentDictionary<string, AbstractConnection> previewMap = new();

    /// <summary>
    /// Handlers are attached before any open, so the first connection already reports through them.
    /// </summary>
    public WebsocketBackend(string serverUrl, BackendStateChangeListener stateChangeListener)
    {
        this.stateChangeListener = stateChangeListener;
        client = new WebSocket(serverUrl);
        client.Opened += OnOpend;
        client.MessageReceived += OnMessageReceived;
        client.Closed += OnClosed;
    }

    /// <summary>
    /// Clears stopped so that later closes reopen the socket again.
    /// </summary>
    public Task<bool> Start()
    {
        stopped = false;
        return client.OpenAsync();
    }

    /// <summary>
    /// stopped is set before Close so that the close handler does not schedule a reopen.
    /// </summary>
    public void Stop()
    {
        stopped = true;
        client.Close();
    }

    public bool IsReady()
    {
        return isReady;
    }

    protected virtual bool SupportNotify => true;

    /// <summary>
    /// Two waits share one time budget: first for the component's reply to the request, then, when
    /// SupportNotify is true, for the print-result notify. Any exception, including one from
    /// parsing, becomes a failed response carrying the exception message.
    /// </summary>
    public virtual BackendResponse Print(JToken data, AbstractConnection? connection = null)
    {
        PrintRequest printRequest = new();
        BackendResponse finalResponse = new();
        try
        {
            printRequest = ParsePrintRequest(data);

            finalResponse = new BackendResponse(printRequest.TaskID, printRequest.DocumentCount);

            // 发送打印任务并等待组件响应,超时时间为基础时间+文档数*单文档时间
            int documentTimeout = Math.Max(Convert.ToUInt16(DBUtil.GetValue("0", "documentTimeout")) * 1000,
                DocumentTimeoutMills);
            // Example: a configured 3 s and 4 documents give 3000 ms per document, so the timeout
            // is 10000 + 4 × 3000 = 22000 ms. A configured 0 or 1 uses the 2000 ms floor. A value
            // Convert.ToUInt16 cannot convert throws, and the catch turns it into a failed
            // response.
            int timeout = BaseTimeoutMills + documentTimeout * printRequest.DocumentCount;

            // Start of the shared budget, taken before sending.
            var start = Environment.TickCount64;

            // Registered before the job is sent, so a notify that comes right after (or even before)
            // the first reply still finds its waiter.
            var completionSource = new TaskCompletionSource<BackendResponse>();
            if (SupportNotify)
            {
                printNotifyMap[printRequest.TaskID] = completionSource;
            }

            // Request stores its own waiter under the request ID before sending.
            var task = Request(printRequest.RequestID, data);

            // Documents count as sent as soon as the request goes out, whatever the outcome.
            MainPageState.GetInstance().SentDocuments += printRequest.DocumentCount;
            Logger.Log(LogType.ALL,
                $@"请求ID: {printRequest.RequestID}, 任务ID: {printRequest.TaskID}=>发送完成,文档数: {printRequest.DocumentCount}");

            // 等待打印组件响应
            if (!task.Wait(timeout))
            {
                return finalResponse.Fail($@"打印超时,用时: {timeout}");
            }

            // A failed reply is returned as is, and no notify is waited for.
            if (!task.Result.Success)
            {
                return task.Result;
            }

            // 若平台支持回传打印任务结果, 等待打印组件返回打印任务结果
            if (SupportNotify)
            {
                // Recorded only after a successful reply. If the wait below times out, a later
                // notify for this task can still be forwarded to this connection.
                printNotifyConnectionMap[printRequest.TaskID] = connection!;
                // The second wait gets what is left of the budget. Example: 22000 ms with the
                // reply after 5000 ms leaves 17000 ms. If the budget is already spent, the wait
                // still gets 1 ms.
                timeout -= (int) (Environment.TickCount64 - start);
                if (!completionSource.Task.Wait(Math.Max(timeout, 1)))
                {
                    return finalResponse.Fail($@"打印超时,用时: {timeout}");
                }

                // The notify came in time, so no late notify needs the connection any more.
                printNotifyConnectionMap.Remove(printRequest.TaskID, out _);

                if (!completionSource.Task.Result.Success)
                {
                    return completionSource.Task.Result;
                }
            }

            // 统计打印成功文档数量
            if (finalResponse.Success)
            {
                // PrintedSuccess grows by the whole document count of the job.
                MainPageState.GetInstance().PrintedSuccess += printRequest.DocumentCount;
            }
        }
        catch (Exception e)
        {
            // If parsing threw, finalResponse is still the default instance created above.
            return finalResponse.Fail(e.Message);
        }
        finally
        {
            // Always clears both entries, including after a timeout or a failure, so a late reply
            // cannot complete a waiter that is gone. If parsing threw, these IDs are null and
            // nothing is removed.
            requestMap.Remove(printRequest.RequestID ?? string.Empty, out _);
            printNotifyMap.Remove(printRequest.TaskID ?? string.Empty, out _);
        }

        return finalResponse;
    }

    /// <summary>
    /// Does not wait. The connection is stored under the task ID before sending, and
    /// OnMessageReceived answers it when ParsePreview reports that task. The message needs the same
    /// fields as a print request, and a missing one throws to the caller.
    /// </summary>
    public void Preview(JToken task, AbstractConnection connection)
    {
        PrintRequest printRequest = ParsePrintRequest(task);
        previewMap[printRequest.TaskID] = connection;
        client.Send(task.ToString());
        Logger.Log(LogType.ALL, $@"{printRequest.TaskID}=>发送完成");
    }


    /// <summary>
    /// The waiter is stored before sending, so a reply that comes back at once still finds it. An
    /// existing entry with the same request ID is replaced.
    /// </summary>
    private Task<BackendResponse> Request(string requestID, JToken data)
    {
        var completionSource = new TaskCompletionSource<BackendResponse>();
        requestMap[requestID] = completionSource;
        client.Send(data.ToString());
        return completionSource.Task;
    }

    /// <summary>
    /// Expects requestID, task.taskID and task.documents. A missing one throws, and Print turns
    /// that into a failed response.
    /// </summary>
    protected virtual PrintRequest ParsePrintRequest(JToken data)
    {
        return new PrintRequest
        {
            RequestID = data["requestID"]!.ToString(),
            TaskID = data["task"]!["taskID"]!.ToString(),
            DocumentCount = data["task"]!["documents"]!.Count()
        };
    }

    /// <summary>
    /// Any cmd other than "print" marks the message Skip, so it is tried as a notify instead. Only
    /// a status of exactly "success" counts as success, and a failure without msg gets a generic
    /// message pointing to the component log.
    /// </summary>
    protected virtual PrintResponse ParseResponse(JToken data)
    {
        var cmd = data["cmd"]?.ToString() ?? string.Empty;
        var requestID = data["requestID"]?.ToString() ?? string.Empty;
        var status = data["status"]?.ToString() ?? string.Empty;
        var message = data["msg"]?.ToString() ?? "打印失败,请查看组件日志";
        return new PrintResponse
        {
            RequestID = requestID,
            Success = "success".Equals(status),
            Message = "success".Equals(status) ? "" : message,
            Skip = !"print".Equals(cmd)
        };
    }

    /// <summary>
    /// Only notifyPrintResult messages are used. taskStatus "failed" gives a failure whose message
    /// lists each failed printStatus entry as JSON, one per line, and "printed" gives success. Any
    /// other status is skipped, so the waiter keeps waiting.
    /// </summary>
    protected virtual PrintNotify ParsePrintNotify(JToken data)
    {
        var cmd = data["cmd"]?.ToString();
        if (cmd != "notifyPrintResult")
        {
            return new PrintNotify {Skip = true};
        }

        var taskID = data["taskID"]?.ToString();
        var taskStatus = data["taskStatus"]?.ToString();
        if (taskStatus == "failed")
        {
            var builder = new StringBuilder();
            // Throws if "printStatus" is missing. The exception is logged in OnMessageReceived,
            // and the notify is dropped.
            foreach (var document in ((JArray)data!["printStatus"]!))
            {
                if ("failed".Equals(document?["status"]?.ToString()))
                {
                    builder.Append(document.ToString()).AppendLine();
                }
            }

            return new PrintNotify
            {
                TaskID = taskID,
                Success = false,
                Message = builder.ToString(),
                Skip = false
            };
        }

        if (taskStatus == "printed")
        {
            return new PrintNotify
            {
                TaskID = taskID,
                Success = true,
                Skip = false
            };
        }

        return new PrintNotify {Skip = true};
    }

    // 在连接成功时尝试获取配置
    protected virtual void InitConfig()
    {
    }

    /// <summary>
    /// Called with every parsed incoming message before it is matched. It does nothing here.
    /// </summary>
    protected virtual void GetConfig(JObject json)
    {
    }

    /// <summary>
    /// Same status mapping as ParseResponse: only "success" succeeds, and a cmd other than "print"
    /// marks Skip.
    /// </summary>
    protected virtual PrintResponse ParseConfigResponse(JToken data)
    {
        var cmd = data["cmd"]?.ToString() ?? string.Empty;
        var requestID = data["requestID"]?.ToString() ?? string.Empty;
        var status = data["status"]?.ToString() ?? string.Empty;
        var message = data["msg"]?.ToString() ?? "打印失败,请查看组件日志";
        return new PrintResponse
        {
            RequestID = requestID,
            Success = "success".Equals(status),
            Message = "success".Equals(status) ? "" : message,
            Skip = !"print".Equals(cmd)
        };
    }

    /// <summary>
    /// isReady becomes true at once, while listeners get READY one second later on a continuation.
    /// InitConfig runs right away on the event thread.
    /// </summary>
    private void OnOpend(object? sender, EventArgs e)
    {
        isReady = true;
        Task.Delay(TimeSpan.FromSeconds(1))
            .ContinueWith(t => stateChangeListener?.Invoke(this, BackendState.READY));
        InitConfig();
    }

    /// <summary>
    /// Fails every pending request and notify waiter with "组件关闭", so blocked Print calls return at
    /// once instead of at their timeout. This part runs only when isReady was true, so several
    /// closes in a row report UNREADY once. The preview and forwarding maps are left as they are.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        if (isReady)
        {
            isReady = false;
            foreach (var entry in requestMap)
            {
                // The key is a request ID or a task ID, and the document count is 0.
                var result = new BackendResponse(entry.Key, 0);
                result.Fail("组件关闭");
                entry.Value.SetResult(result);
            }

            requestMap.Clear();

            foreach (var entry in printNotifyMap)
            {
                var result = new BackendResponse(entry.Key, 0);
                result.Fail("组件关闭");
                entry.Value.SetResult(result);
            }

            printNotifyMap.Clear();

            stateChangeListener?.Invoke(this, BackendState.UNREADY);
        }

        // Tries to reconnect 1 s after every close, unless Stop closed it.
        Task.Delay(TimeSpan.FromSeconds(1))
            .ContinueWith(t =>
            {
                if (!stopped)
                {
                    client.OpenAsync();
                }
            });
    }

    /// <summary>
    /// Each message is first tried as a reply to a pending request, then as a print-result notify,
    /// and separately as a preview reply. Waiters are taken out with Remove before being completed,
    /// so a later message with the same ID finds nothing. A reply whose waiter is already gone
    /// falls through to the notify branch.
    /// </summary>
    private void OnMessageReceived(object? sender, MessageReceivedEventArgs e)
    {
        try
        {
            var fullResponse = JObject.Parse(e.Message);
            GetConfig(fullResponse);
            // 解析响应,若成功则设置对应的打印请求的预期为成功
            var response = ParseResponse(fullResponse);
            if (!response.Skip && requestMap.Remove(response.RequestID, out var requestCompletion))
            {
                Logger.LogDetail($"response platform: {Name} message: {JObject.FromObject(response)}");
                // A reply completes the waiter with a document count of 1, whatever the job's
                // size.
                var backendResponse = new BackendResponse(response.RequestID, 1);
                if (!response.Success)
                {
                    backendResponse.Fail(response.Message);
                }

                requestCompletion.SetResult(backendResponse);
            }
            else
            {
                // 解析打印回传通知,若子任务状态为成功则设置对应的打印任务为结果成功,若存在子任务失败则设置结果为失败
                var notify = ParsePrintNotify(fullResponse);
                if (!notify.Skip)
                {
                    if (printNotifyMap.Remove(notify.TaskID, out var notifyCompletion))
                    {
                        Logger.LogDetail($"notify platform: {Name} message: {JObject.FromObject(notify)}");
                        var backendResponse = new BackendResponse(notify.TaskID, 1);
                        if (!notify.Success)
                        {
                            backendResponse.Fail(notify.Message);
                        }

                        notifyCompletion.SetResult(backendResponse);
                    }
                    else
                    {
                        // With no waiter left, the notify is forwarded once to the connection
                        // Print recorded, provided PrintServer.needNotifyResponse is set. The
                        // entry is removed in either case.
                        if (printNotifyConnectionMap.Remove(notify.TaskID, out var connection))
                        {
                            if (connection != null && PrintServer.needNotifyResponse)
                            {
                                ResponseNotify(connection, notify.TaskID, notify.Success ? "success" : "failed",
                                    notify.Success ? null : notify.Message);
                            }
                        }
                    }
                }
            }

            // Checked for every message, whatever happened above.
            var preview = ParsePreview(fullResponse);
            if (previewMap.Remove(preview.TaskID, out var previewConnection))
            {
                Logger.Log(LogType.ALL, $@"{preview.TaskID}=>处理完成");
                ResponsePreview(previewConnection, preview);
            }
        }
        catch (Exception ex)
        {
            // A message that fails to parse is only logged to the file and dropped. Any waiter it
            // would have completed keeps waiting until its timeout.
            Logger.Log(LogType.FILE, $"{Name}组件消息解析失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a notifyPrintResult message to the caller, with a null message on success.
    /// </summary>
    private static void ResponseNotify(AbstractConnection connection, string taskID, string taskStatus,
        string? msg)
    {
        var result = new Dictionary<string, object?>();
        result["cmd"] = "notifyPrintResult";
        result["taskID"] = taskID;
        result["status"] = taskStatus;
        result["message"] = msg;
        result["version"] = "3.0.0";

        connection.Send(JsonConvert.SerializeObject(result));
    }

    protected virtual PreviewResponse ParsePreview(JObject json)
    {
        return PreviewResponse.SkipResponse();
    }

    /// <summary>
    /// Sends a PreviewNotify message carrying the status and the preview URL.
    /// </summary>
    private static void ResponsePreview(AbstractConnection connection, PreviewResponse preview)
    {
        var result = new Dictionary<string, object>
        {
            ["cmd"] = "PreviewNotify", ["taskID"] = preview.TaskID, ["status"] = preview.Status,
            ["previewUrl"] = preview.PreviewUrl, ["version"] = "3.0.0",
        };
        connection.Send(JsonConvert.SerializeObject(result));
    }

    /// <summary>
    /// Outcome of a reply to a request, matched by RequestID. Skip marks a message that is not such
    /// a reply.
    /// </summary>
    protected struct PrintResponse
    {
        public string RequestID;
        public bool Success;
        public string Message;
        public bool Skip;

        public static PrintResponse SkipResponse()
        {
            return new PrintResponse
            {
                Skip = true
            };
        }

        public static PrintResponse SuccessResponse(string requestID)
        {
            return new PrintResponse
            {
                RequestID = requestID,
                Success = true,
                Skip = false
            };
        }

        public static PrintResponse FailResponse(string requestID, string msg)
        {
            return new PrintResponse
            {
                RequestID = requestID,
                Success = false,
                Message = msg,
                Skip = false
            };
        }
    }

    /// <summary>
    /// Outcome of a print-result notify, matched by TaskID. Skip marks a message that is not a
    /// usable notify.
    /// </summary>
    protected struct PrintNotify
    {
        public string TaskID;
        public bool Success;
        public string Message;
        public bool Skip;

        public static PrintNotify SkipResponse()
        {
            return new PrintNotify
            {
                Skip = true
            };
        }

        public static PrintNotify SuccessResponse(string taskID)
        {
            return new PrintNotify
            {
                TaskID = taskID,
                Success = true,
                Skip = false
            };
        }

        public static PrintNotify FailResponse(string taskID, string msg)
        {
            return new PrintNotify
            {
                TaskID = taskID,
                Success = false,
                Message = msg,
                Skip = false
            };
        }
    }
}
