/*
 * Handles print jobs whose documents sit under data.task.documents and are identified by
 * documentID. Splitting is delegated to RequestTools.SplitDocumentV1; HandleFailedDocument stores
 * every document the backend reported as failed through DBUtil, and InitCompareTask records each
 * waybill of a task in the caller's map and queue with a payload limited to that document.
 * Validate accepts everything.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using print_helper.component.utils;
using print_helper.component.backend.bases;
using print_helper.util;
using static print_helper.PrintServer;

namespace print_helper.component.adapter.v1
{
    internal class XiaohongshuAdapter : IPrintAdapter
    {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // 按数量分单
            return RequestTools.SplitDocumentV1(data, platform);
        }

        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform)
        {
            // Failures are matched by documentID; a document lacking it looks up the empty string
            // and, unless the map holds that key, is skipped.
            var failedDocumentMap = backendResponse.GetFailedDocumentMap();
            var documents = printData.SelectTokens("$.data.task.documents[*]").ToList();
            foreach (var document in documents)
            {
                var documentId = document["documentID"]?.ToString() ?? string.Empty;
                failedDocumentMap.TryGetValue(documentId, out var errorMsg);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    // The stored record takes printer and taskId from the top level of printData
                    // and leaves its own payload empty.
                    DBUtil.insertOmitTask(new TaskDocument
                    {
                        platform = platform,
                        printer = printData["printer"]?.ToString() ?? string.Empty,
                        taskId = printData["taskId"]?.ToString() ?? string.Empty,
                        waybillNo = document["waybillNo"]?.ToString() ?? string.Empty,
                        orderNo = document["orderNo"]?.ToString() ?? string.Empty,
                        documentId = documentId,
                        errorMsg = errorMsg,
                        printTime = DateTime.Now.ToString(),
                        status = "打印失败",
                        source = "平台组件",
                        printData = string.Empty
                    });
                }
            }
        }

        /// <summary>
        /// copy is a template whose documents are cleared once; inside the loop it receives one
        /// document at a time and is serialized immediately, so each record keeps only its own
        /// document.
        /// </summary>
        public virtual void InitCompareTask(PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap,
            ConcurrentQueue<string> waybillNoQueue)
        {
            JToken request = task.request;
            var taskId = request?["taskId"]?.ToString() ?? string.Empty;
            JToken? copy = request?.Copy();
            // The null-conditional Replace tolerates a request without this path; the loop then
            // has no documents, so the template is never indexed.
            copy?.SelectToken("$.data.task.documents")?.Replace(new JArray());
            var documents = request?.SelectTokens("$.data.task.documents[*]").ToList() ?? new List<JToken>();
            foreach (var document in documents)
            {
                var waybillNo = document?["waybillNo"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(waybillNo))
                {
                    TaskDocument td = new TaskDocument();
                    td.printer = request?["printer"]?.ToString() ?? string.Empty;
                    td.platform = request?["platform"]?.ToString() ?? string.Empty;
                    td.taskId = taskId;
                    td.waybillNo = waybillNo;
                    td.documentId = document?["documentID"]?.ToString() ?? string.Empty;
                    td.orderNo = document?["orderNo"]?.ToString() ?? string.Empty;
                    td.printTime = DateTime.Now.ToString();
                    td.status = "漏单";
                    td.source = "扫描模块";
                    copy!["data"]!["task"]!["documents"] = new JArray { document! };
                    td.printData = copy.ToString();

                    // 加入队列与字典
                    printDocumentMap.TryAdd(waybillNo, td);
                    waybillNoQueue.Enqueue(waybillNo);
                    Logger.Log($"添加面单: {waybillNo}");

                }
                else
                {
                    // Documents without a waybill are logged by task id and not tracked.
                    Logger.Log($"未传入面单号: {request?["taskId"]?.ToString()}");
                }
            }
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }

    }
}
