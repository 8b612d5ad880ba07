/*
 * Prepares and tracks print jobs whose documents sit under printParamDTO.printDatas.
 * BuildPrintRequest splits a job into batches, HandleFailedDocument stores each document the
 * backend reported as failed through DBUtil, and InitCompareTask registers each waybill of a task
 * in a map and queue supplied by the caller. Validate accepts everything.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using print_helper.component.utils;
using print_helper.component.backend.bases;
using print_helper.util;
using static print_helper.PrintServer;

namespace print_helper.component.adapter.v1
{
    internal class VipAdapter : IPrintAdapter
    {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // 按数量分单
            return SplitDocumentV1(data, platform);
        }

        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform)
        {
            // The failure map is matched against each document's printId; a document without one
            // looks up the empty string.
            var failedDocumentMap = backendResponse.GetFailedDocumentMap();
            var documents = printData.SelectTokens("$.data.printParamDTO.printDatas[*]").ToList();
            foreach (var document in documents)
            {
                var documentId = document["printId"]?.ToString() ?? string.Empty;
                failedDocumentMap.TryGetValue(documentId, out var errorMsg);
                // Only documents with a non-empty message in the map are stored; the rest are
                // skipped silently.
                if (!string.IsNullOrEmpty(errorMsg))
                {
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
        /// With splitting, each batch is a copy of data with a 1-based traceId suffix: three groups
        /// for traceId T give T_1, T_2, T_3.
        /// </summary>
        public static List<JToken> SplitDocumentV1(JToken data, string platform)
        {
            List<JToken> results = new();

            // 获取分单配置
            int split = Convert.ToInt16(DBUtil.Get($"splitConfig.{platform}"));
            var printDatas = data["printParamDTO"]?["printDatas"]?.ToList() ?? new List<JToken>();

            // Splitting needs the count to exceed split strictly: split 5 with exactly 5 documents
            // returns data itself as the only item.
            if (split > 0 && printDatas.Count > split)
            {
                List<List<JToken>> groupDatas = RequestTools.GetGroupLists(printDatas, split);
                // Clearing the original first keeps Copy from duplicating every document into each
                // batch; the caller's data is left with an empty array.
                data["printParamDTO"]!["printDatas"] = new JArray();
                for (int i = 0; i < groupDatas.Count; i++)
                {
                    var copy = data.Copy();
                    var newTraceId = data["traceId"] + "_" + (i + 1).ToString();
                    copy["traceId"] = newTraceId;
                    copy["printParamDTO"]!["printDatas"] = JArray.FromObject(groupDatas[i]);
                    results.Add(copy);
                }
            }
            else
            {
                results.Add(data);
            }

            return results;
        }

        /// <summary>
        /// copy serves as a template with no documents; each waybill's record stores that template
        /// serialized with just its own document, written to a string at once because the template
        /// is reused.
        /// </summary>
        public virtual void InitCompareTask(PrintTaskData task,
            ConcurrentDictionary<string, TaskDocument> printDocumentMap,
            ConcurrentQueue<string> waybillNoQueue)
        {
            JToken request = task.request;
            var taskId = request?["taskId"]?.ToString() ?? string.Empty;
            JToken? copy = request?.Copy();
            // The result is dereferenced directly, so the printDatas path must exist in a non-null
            // request.
            copy?.SelectToken("$.data.printParamDTO.printDatas")!.Replace(new JArray());
            var documents = request?.SelectTokens("$.data.printParamDTO.printDatas[*]")!.ToList() ?? new List<JToken>();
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
                    td.source = "扫描模块";
                    td.status = "漏单";
                    copy!["data"]!["printParamDTO"]!["printDatas"] = new JArray { document! };
                    td.printData = copy.ToString();
                    
                    // 加入队列与字典
                    printDocumentMap.TryAdd(waybillNo, td);
                    waybillNoQueue.Enqueue(waybillNo);
                    Logger.Log($"添加面单: {waybillNo}");

                }
                else
                {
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
