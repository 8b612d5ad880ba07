/*
 * Handles print jobs whose documents sit under data.task.documents, identified by documentID.
 * Batching goes through RequestTools.SplitDocumentV1, HandleFailedDocument stores backend-reported
 * failures through DBUtil, and InitCompareTask registers each waybill in the caller's map and
 * queue. Validate accepts everything.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using print_helper.component.utils;
using print_helper.component.backend.bases;
using print_helper.util;

namespace print_helper.component.adapter.v1
{
    internal class YouzanAdapter : IPrintAdapter
    {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // 按数量分单
            return RequestTools.SplitDocumentV1(data, platform);
        }

        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform)
        {
            // Each document's documentID is looked up in the failure map; a missing or empty
            // message means the document is skipped.
            var failedDocumentMap = backendResponse.GetFailedDocumentMap();
            var documents = printData.SelectTokens("$.data.task.documents[*]").ToList();
            foreach (var document in documents)
            {
                var documentId = document["documentID"]?.ToString() ?? string.Empty;
                failedDocumentMap.TryGetValue(documentId, out var errorMsg);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    // printer and taskId come from the top level of printData; the stored record
                    // has no payload.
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
                        printData = string.Empty
                    });
                }
            }
        }

        /// <summary>
        /// Takes the raw print data rather than a task wrapper; every field, including printer and
        /// platform, is read from that token.
        /// </summary>
        public virtual void InitCompareTask(JToken printData, ConcurrentDictionary<string, TaskDocument> printDocumentMap,
           ConcurrentQueue<string> waybillNoQueue)
        {
            var taskId = printData?["taskId"]?.ToString() ?? string.Empty;
            // The copy, with documents cleared, is reused as a template: each pass puts in one
            // document and serializes it straight away, so each record's printData holds only its
            // own document.
            JToken? copy = printData?.Copy();
            // If the path is absent nothing is replaced, and the empty document list keeps the
            // loop from indexing the template.
            copy?.SelectToken("$.data.task.documents")?.Replace(new JArray());
            var documents = printData?.SelectTokens("$.data.task.documents[*]").ToList() ?? new List<JToken>();
            foreach (var document in documents)
            {
                var waybillNo = document?["waybillNo"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(waybillNo))
                {
                    TaskDocument td = new TaskDocument();
                    td.printer = printData?["printer"]?.ToString() ?? string.Empty;
                    td.platform = printData?["platform"]?.ToString() ?? string.Empty;
                    td.taskId = taskId;
                    td.waybillNo = waybillNo;
                    td.documentId = document?["documentID"]?.ToString() ?? string.Empty;
                    td.orderNo = document?["orderNo"]?.ToString() ?? string.Empty;
                    td.printTime = DateTime.Now.ToString();
                    td.status = "漏单";
                    copy!["data"]!["task"]!["documents"] = new JArray { document! };
                    td.printData = copy.ToString();

                    // 加入队列与字典
                    printDocumentMap.TryAdd(waybillNo, td);
                    waybillNoQueue.Enqueue(waybillNo);
                    Logger.Log($"添加面单: {waybillNo}");

                }
                else
                {
                    // A document with no waybill is only logged with the task id.
                    Logger.Log($"未传入面单号: {printData?["taskId"]?.ToString()}");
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
