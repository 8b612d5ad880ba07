using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.util;

namespace print_helper.component.utils;

public static class RequestTools
{
    /// <summary>
    /// The failure message of a component that gives no reason; {0} is the backend's name.
    /// </summary>
    public const string formatError = "{0}打印失败,请查看组件日志";

    /// <summary>
    /// Splits the documents of data.task into requests of at most splitConfig.&lt;platform&gt;
    /// documents each, requestID and taskID suffixed "_1", "_2", ...; 0 or a missing setting means
    /// no split and returns data itself.
    /// </summary>
    public static List<JToken> SplitDocumentV1(JToken data, string platform)
    {
        string splitConfig = DBUtil.Get("splitConfig." + platform);
        int splitSize = string.IsNullOrEmpty(splitConfig) ? 0 : Convert.ToInt16(splitConfig);
        List<JToken> documents = data.SelectTokens("$.task.documents[*]").ToList();
        if (splitSize <= 0 || documents.Count <= splitSize)
        {
            return new List<JToken> { data };
        }

        List<JToken> tasks = new List<JToken>();
        List<List<JToken>> groups = GetGroupLists(documents, splitSize);
        for (int i = 0; i < groups.Count; i++)
        {
            JToken copy = data.Copy();
            copy["requestID"] = copy["requestID"]?.ToString() + "_" + (i + 1);
            copy["task"]["taskID"] = copy["task"]["taskID"]?.ToString() + "_" + (i + 1);
            copy["task"]["documents"] = JToken.FromObject(groups[i]);
            tasks.Add(copy);
        }
        return tasks;
    }

    /// <summary>
    /// Cuts the list into consecutive groups of size elements; the last may be shorter.
    /// </summary>
    public static List<List<T>> GetGroupLists<T>(List<T> list, int size)
    {
        List<List<T>> groups = new List<List<T>>();
        for (int i = 0; i < list.Count; i += size)
        {
            groups.Add(list.GetRange(i, Math.Min(size, list.Count - i)));
        }
        return groups;
    }

    public static bool IsValidJArray(string text)
    {
        try
        {
            return JToken.Parse(text) is JArray;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Records every document of the task that the response lists as failed in omit_task.
    /// </summary>
    public static void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken request, string platform)
    {
        var failedDocumentMap = backendResponse.GetFailedDocumentMap();
        foreach (var document in data?.SelectTokens("$.documents[*]")?.ToList() ?? new List<JToken>())
        {
            string documentID = document["documentID"]?.ToString() ?? string.Empty;
            failedDocumentMap.TryGetValue(documentID, out var errorMsg);
            if (!string.IsNullOrEmpty(errorMsg))
            {
                DBUtil.insertOmitTask(new TaskDocument()
                {
                    platform = platform,
                    printer = data["printer"]?.ToString() ?? string.Empty,
                    taskId = data["taskID"]?.ToString() ?? string.Empty,
                    waybillNo = document["waybillNo"]?.ToString() ?? string.Empty,
                    orderNo = document["orderNo"]?.ToString() ?? string.Empty,
                    documentId = documentID,
                    errorMsg = errorMsg,
                    printTime = DateTime.Now.ToString(),
                    status = "打印失败",
                    source = "平台组件",
                    printData = "",
                });
            }
        }
    }

    /// <summary>
    /// Fills the compare map and the waybill queue, in print order, from the task's documents;
    /// each stored printData holds the task with that one document.
    /// </summary>
    public static void InitCompareTask(PrintServer.PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap,
        ConcurrentQueue<string> waybillNoQueue)
    {
        JToken data = task.data;
        JToken printData = data?.Copy();
        foreach (var document in data?.SelectTokens("$.documents[*]")?.ToList() ?? new List<JToken>())
        {
            string waybillNo = document["waybillNo"]?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(waybillNo))
            {
                Logger.Log("未传入面单号: " + data["taskID"]?.ToString());
                continue;
            }
            printData["documents"] = new JArray { document };
            printDocumentMap.TryAdd(waybillNo, new TaskDocument()
            {
                printer = task.printer ?? data["printer"]?.ToString() ?? string.Empty,
                platform = task.backend?.Name ?? string.Empty,
                taskId = data["taskID"]?.ToString() ?? string.Empty,
                waybillNo = waybillNo,
                documentId = document["documentID"]?.ToString() ?? string.Empty,
                orderNo = document["orderNo"]?.ToString() ?? string.Empty,
                printTime = DateTime.Now.ToString(),
                status = "漏单",
                source = "扫描模块",
                printData = printData.ToString()
            });
            waybillNoQueue.Enqueue(waybillNo);
            Logger.Log("添加面单: " + waybillNo);
        }
    }
}
