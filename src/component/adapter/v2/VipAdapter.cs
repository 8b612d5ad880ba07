/*
 * Converts a task into this platform's PRINT action and records failed documents. The action
 * carries a printParamDTO with one printDatas entry per document. BuildPrintRequest copies the
 * trace, printer, store and channel fields from the task and collects each document's encrypted
 * data, sender and custom data. It takes the template URL from the first document only and returns
 * what the v1 VipAdapter.SplitDocumentV1 makes of the result. HandleFailedDocument stores a row
 * for each document whose documentID maps to a non-empty error message, and Validate accepts every
 * task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using XAct;

namespace print_helper.component.adapter.v2
{
    class VipAdapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            // Only documents found in this map with non-empty text produce a stored row.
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
                    util.DBUtil.insertOmitTask(taskDocument);
                }
            }
        }

        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            var newTask = new JObject
            {
                ["actionType"] = "PRINT",
                ["traceId"] = data["taskID"],
                ["printerName"] = data["printer"],
                ["storeId"] = data["storeId"],
                ["channel"] = data["channel"]
            };
            JObject printParamDTO = new JObject();
            JArray printDatas = new JArray();
            data["documents"].ForEach(document =>
            {
                JObject printData = new JObject();
                JObject orderSenderData = new JObject();

                // When contents, sender or address is missing, an empty object stands in for it,
                // so the lookups below give null fields instead of failing on a null reference.
                JToken documentContent_0 = document["contents"]?[0] ?? new JObject();
                JToken sender = documentContent_0["addData"]?["sender"] ?? new JObject();
                JToken address = sender["address"] ?? new JObject();

                printData["printData"] = documentContent_0["encryptedData"];
                printData["printId"] = document["documentID"];

                // The sender address is the four parts joined with no separator, and missing parts
                // count as empty: province P, city C, no district and detail D give "PCD".
                string fullAddress = (address["province"]?.ToString() ?? string.Empty) + (address["city"]?.ToString() ?? string.Empty) +
                    (address["district"]?.ToString() ?? string.Empty) + (address["detail"]?.ToString() ?? string.Empty);
                orderSenderData["tel"] = sender["phone"];
                orderSenderData["name"] = sender["name"];
                orderSenderData["mobile"] = sender["mobile"];
                orderSenderData["address"] = fullAddress;
                printData["orderSenderData"] = orderSenderData;
                // customData is the document's contents[1].data, or null when that path is absent.
                printData["customData"] = document.SelectToken("$.contents[1].data");
                printDatas.Add(printData);
            });
            // One template URL serves the whole batch; it is taken from the first document's
            // contents[0], and later documents' templates are never read.
            printParamDTO["templateUrl"] = data.SelectToken("$.documents[0].contents[0].templateURL");
            printParamDTO["printDatas"] = printDatas;
            newTask["printParamDTO"] = printParamDTO;
            return adapter.v1.VipAdapter.SplitDocumentV1(newTask, platform);
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
