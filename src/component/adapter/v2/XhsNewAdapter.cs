/*
 * Prepares print requests for this platform and records failed documents. BuildPrintRequest wraps
 * the task unchanged in a version 1.0 print command with a new requestID and returns the list that
 * RequestTools.SplitDocumentV1 produces for it. HandleFailedDocument looks up each document's
 * documentID in the backend's failed-document map and inserts a row through DBUtil.insertOmitTask
 * for each non-empty error. Validate accepts every task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;


namespace print_helper.component.adapter.v2
{
    class XhsNewAdapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            var failedDocumentMap = backendResponse.GetFailedDocumentMap();
            foreach (JToken document in printData.SelectTokens("$.documents[*]").ToList())
            {
                string documentId = document["documentID"]?.ToString() ?? string.Empty;
                string errorMsgText;
                // For unknown ids TryGetValue leaves errorMsgText null, and the empty check then
                // treats that document as printed.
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
                    util.DBUtil.insertOmitTask(taskDocument);
                }
            }
        }

        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // Unlike PinduoduoAdapter, no ISVName or ERPId is added; the task is passed on as
            // given.
            return RequestTools.SplitDocumentV1(new JObject
            {
                ["cmd"] = "print",
                ["version"] = "1.0",
                ["requestID"] = $"{DateTime.UtcNow.Ticks}{new Random().Next(1, 1000)}",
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
