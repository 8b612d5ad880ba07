/*
 * Adapts a print task for this platform and records failed documents. BuildPrintRequest wraps the
 * incoming task unchanged in a version 1.0 print command, adds the ISV name and ERP id with
 * defaults when the task lacks them, and returns the list that RequestTools.SplitDocumentV1 builds
 * from it. After a send, HandleFailedDocument matches the backend's failed-document map against
 * the task's documents by documentID and stores one row per failure. Validate accepts every task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace print_helper.component.adapter.v2
{
    class PinduoduoAdapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            // The map is keyed by documentID; a document counts as failed only when its id maps to
            // non-empty text, so ids absent from the map are skipped.
            var failedDocumentMap = backendResponse.GetFailedDocumentMap();
            foreach (JToken document in printData.SelectTokens("$.documents[*]").ToList())
            {
                string documentId = document["documentID"]?.ToString() ?? string.Empty;
                string errorMsgText;
                failedDocumentMap.TryGetValue(documentId, out errorMsgText);
                if (!string.IsNullOrEmpty(errorMsgText))
                {
                    TaskDocument taskDocument = new TaskDocument()
                    {
                        platform = platform,
                        printer = printData["printer"]?.ToString() ?? string.Empty,
                        taskId = printData["taskID"]?.ToString() ?? string.Empty,
                        waybillNo = document["waybillNo"]?.ToString() ?? string.Empty,
                        orderNo = document["orderNo"]?.ToString() ?? string.Empty,
                        documentId = documentId,
                        errorMsg = errorMsgText,
                        printTime = DateTime.Now.ToString(),
                        status = "打印失败",
                        source = "平台组件",
                        printData = ""
                    };
                    // Each stored row keeps the ids and the waybill and order numbers, but
                    // printData is empty and the time is local time in the current culture's
                    // default format.
                    util.DBUtil.insertOmitTask(taskDocument);
                }
            }
        }

        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // requestID is the current UTC tick count followed directly by a random number from 1
            // to 999, so a draw of 42 appends "42" to the tick digits.
            return RequestTools.SplitDocumentV1(new JObject
            {
                ["cmd"] = "print",
                ["version"] = "1.0",
                ["requestID"] = $"{DateTime.UtcNow.Ticks}{new Random().Next(1, 1000)}",
                ["ISVName"] = data["ISVName"] ?? "示例ERP",
                ["ERPId"] = data["ERPId"] ?? "YOUR_ERP_ID",
                ["task"] = data
            }, platform);
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
