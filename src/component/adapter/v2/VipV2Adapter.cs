/*
 * Builds a single PRINT request for this platform, with per-document print data and a page
 * counter, and records failed documents. BuildPrintRequest reads the start page and the total and
 * turns each document into a printDatas entry holding encrypted data, sender contact and custom
 * data stamped with its page. It takes the template URLs from the first document and wraps the
 * action in one cmd request, which it returns directly without splitting. HandleFailedDocument
 * stores a row for each document whose documentID has a non-empty error in the backend's map, and
 * Validate accepts every task.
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
    class VipV2Adapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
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
                    // Each failed document gets its own insert, with the same task-level printer
                    // and taskID.
                    util.DBUtil.insertOmitTask(taskDocument);
                }
            }
        }

        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // Missing start and total values default to 1; values that fail to parse become 0, so
            // a bad total yields pages such as "1/0".
            int.TryParse(data?["firstDocumentNumber"]?.ToString() ?? "1", out int curNum);
            // 这个字段是实际打印数量，一般情况应该为 1 ，发送请求前需要自己修改为真正的实际打印数量。
            int.TryParse(data?["totalDocumentCount"]?.ToString() ?? "1", out int totalDocumentCount);
            JObject printParamDTO = new JObject();
            JArray printDatas = new JArray();
            data["documents"].ForEach(document =>
            {
                JObject printData = new JObject();
                JObject orderSenderData = new JObject();

                JToken documentContent_0 = document["contents"]?[0] ?? new JObject();

                // Values here are turned into strings with ToString, while VipAdapter copies the
                // raw tokens.
                printData["printData"] = documentContent_0["encryptedData"];
                printData["printId"] = document["documentID"]?.ToString();
                orderSenderData["tel"] = documentContent_0["addData"]?["sender"]?["phone"]?.ToString();
                orderSenderData["name"] = documentContent_0["addData"]?["sender"]?["name"]?.ToString();
                orderSenderData["mobile"] = documentContent_0["addData"]?["sender"]?["mobile"]?.ToString();
                // Only the detail part of the sender address is sent; province, city and district
                // are dropped.
                orderSenderData["address"] = documentContent_0["addData"]?["sender"]?["address"]?["detail"]?.ToString();
                printData["orderSenderData"] = orderSenderData;


                // This is the document's own contents[1].data token, so setting printPageNum also
                // changes the incoming task. With start 1 and total 3, the pages read "1/3",
                // "2/3", "3/3". Without contents[1].data a new object carries the page number.
                JToken customData = document.SelectToken("$.contents[1].data") ?? new JObject();
                customData["printPageNum"] = $"{curNum}/{totalDocumentCount}";
                curNum++;
                printData["customData"] = customData;

                printDatas.Add(printData);
            });

            // These lookups index documents[0].contents[0] directly, so the task needs at least
            // one document that has a contents array.
            printParamDTO["templateUrl"] = data["documents"][0]["contents"][0]?["templateURL"]?.ToString();
            printParamDTO["platformTemplateURL"] = data["documents"][0]["contents"][0]?["platformTemplateURL"]?.ToString();
            // customerTemplate comes from the first document's contents[1].templateURL and is null
            // when that path is absent.
            printParamDTO["customerTemplate"] = data.SelectToken("$.documents[0].contents[1].templateURL")?.ToString();
            printParamDTO["printDatas"] = printDatas;
            var newTask = new JObject
            {
                ["actionType"] = "PRINT",
                ["traceId"] = data["taskID"]?.ToString(),
                ["printerName"] = data["printer"]?.ToString(),
                ["storeId"] = data["storeId"]?.ToString(),
                ["channel"] = data["channel"]?.ToString()
            };

            newTask["printParamDTO"] = printParamDTO;
            // No version key is set, and the returned list always holds exactly this one request.
            var requestObject = new JObject
            {
                ["cmd"] = "print",
                ["requestID"] = $"{DateTime.UtcNow.Ticks}{new Random().Next(1, 1000)}",
                ["task"] = newTask
            };
            return new List<JToken>() { requestObject };
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
