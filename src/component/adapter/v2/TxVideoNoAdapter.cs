/*
 * Turns a task into this platform's version 2.0 print command and records failed documents.
 * BuildPrintRequest makes one taskList entry per document, carrying encrypted data, custom
 * template data, a running page number and optional sender details. It then passes the command to
 * the v1 TxVideoNoAdapter.SplitDocumentV1 and returns that list. HandleFailedDocument stores one
 * row for each document whose documentID maps to non-empty text in the backend's failed map.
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
    class TxVideoNoAdapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            // Documents without a documentID are looked up under the empty string.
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
                    // Each failure is written straight away, one insert per document, with the
                    // task-level printer and taskID and an empty printData.
                    util.DBUtil.insertOmitTask(taskDocument);
                }
            }
        }

        public List<JToken> BuildPrintRequest(JToken task, JToken request, string platform)
        {

            // A missing firstDocumentNumber falls back to 1, but a value that is present and does
            // not parse leaves curNum at 0, because TryParse writes 0 on failure;
            // totalDocumentCount behaves the same way.
            int.TryParse(task?["firstDocumentNumber"]?.ToString() ?? "1", out int curNum);
            // 这个字段是实际打印数量，一般情况应该为 1 ，发送请求前需要自己修改为真正的实际打印数量。
            int.TryParse(task?["totalDocumentCount"]?.ToString() ?? "1", out int totalDocumentCount);

            JArray taskList = new JArray();
            task["documents"].ForEach(document =>
            {
                JToken documentContent_0 = document.SelectToken("$.contents[0]") ?? new JObject();
                JToken documentContent_1 = document.SelectToken("$.contents[1]") ?? new JObject();

                // This writes a templateUrl key into the document's own contents[1], so the
                // caller's task gains that key; when contents[1] is missing, the copy goes only
                // into the fresh object.
                documentContent_1["templateUrl"] = documentContent_1["templateURL"];

                // printNum uses post-increment, so with firstDocumentNumber 5 and
                // totalDocumentCount 3 the three documents get curNum 5, 6 and 7, each with sumNum
                // 3.
                JObject taskInfo = new JObject
                {
                    // taskList列表中的定长区每个订单对象中"taskID"、"printInfo"为必传字段。
                    ["taskID"] = document["documentID"],
                    ["printInfo"] = documentContent_0["encryptedData"],
                    //打印张数需要自定义传
                    ["printNum"] = new JObject { ["curNum"] = curNum++, ["sumNum"] = totalDocumentCount },
                    ["customInfo"] = documentContent_1,
                    ["splitControl"] = document["splitControl"],
                };

                // 服务号传参
                var sender = documentContent_0["addData"]?["sender"];
                // extendData is added only when contents[0].addData.sender exists; its name, phone
                // and address parts are renamed to userName, telNumber, provinceName, cityName,
                // countyName and detailInfo.
                if (sender != null)
                {
                    taskInfo["extendData"] = new JObject
                    {
                        ["sender"] = new JObject
                        {
                            ["userName"] = sender["name"],
                            ["telNumber"] = sender["phone"],
                            ["address"] = new JObject
                            {
                                ["provinceName"] = sender["address"]?["province"],
                                ["cityName"] = sender["address"]?["city"],
                                ["countyName"] = sender["address"]?["district"],
                                ["detailInfo"] = sender["address"]?["detail"]
                            }
                        }
                    };
                }
                taskList.Add(taskInfo);
            });

            // The outer command uses the key command rather than cmd, with version 2.0; printer,
            // printType and size are copied from the task as given.
            var newTask = new JObject()
            {
                ["command"] = "print",
                ["requestID"] = $"{DateTime.UtcNow.Ticks}{new Random().Next(1, 1000)}",
                //printer必须传，打印机名称
                ["printer"] = task["printer"],
                ["version"] = "2.0",
                //免拼面单picture    定长面单plain
                ["printType"] = task["printType"],
                //PICTURE picSize必传   PLAIN 可以不传 40:40、75:130、76:115
                ["size"] = task["size"],
                ["taskList"] = taskList,
            };
            // Splitting the command into requests is delegated to the v1 adapter of the same name.
            return adapter.v1.TxVideoNoAdapter.SplitDocumentV1(newTask, platform);
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
