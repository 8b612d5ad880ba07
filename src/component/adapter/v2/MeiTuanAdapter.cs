/*
 * Sends tasks to this platform without changing them, only wrapping each task in a
 * cmd/version/requestID envelope before RequestTools.SplitDocumentV1 decides on splitting. Failed
 * documents are matched to backend errors by documentID and stored as omitted-task records.
 * Validate accepts every task.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;

namespace print_helper.component.adapter.v2
{
    //具体的美团适配器
    internal class MeiTuanAdapter : IPrintAdapter
    {
        /// <summary>
        /// The task is embedded as given; requestID is the UTC tick count followed by a random
        /// 1–999 suffix.
        /// </summary>
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            var resData = new JObject
            {
                ["cmd"] = "print",
                ["version"] = "1.0",
                ["requestID"] = DateTime.UtcNow.Ticks.ToString() + new Random().Next(1, 1000).ToString(),
                ["task"] = data
            };
            return RequestTools.SplitDocumentV1(resData, platform);
        }

        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            var documentFailedMap = backendResponse.GetFailedDocumentMap();
            // A null task or a task without documents records nothing. A document whose documentID
            // is not in the failure map, or maps to an empty message, is skipped.
            foreach (var document in printData?.SelectTokens("$.documents[*]")?.ToList() ?? new List<JToken?>())
            {
                var objectId = document["documentID"]?.ToString() ?? string.Empty;
                documentFailedMap.TryGetValue(objectId, out var errorMsg);
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    DBUtil.insertOmitTask(new TaskDocument()
                    {
                        platform = platform,
                        printer = printData["printer"]?.ToString() ?? string.Empty,
                        taskId = printData["taskID"]?.ToString() ?? string.Empty,
                        waybillNo = document["waybillNo"]?.ToString() ?? string.Empty,
                        orderNo = document["orderNo"]?.ToString() ?? string.Empty,
                        documentId = objectId,
                        errorMsg = errorMsg,
                        printTime = DateTime.Now.ToString(),
                        status = "打印失败",
                        source = "平台组件",
                        printData = ""
                    });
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
