/*
 * Prepares print tasks for this platform and records the documents that the backend reports as
 * failed. BuildPrintRequest edits the task in place. It rewrites each content's addData.sender
 * into a senderInfo object with address and contact parts, wraps the task in a
 * cmd/version/requestID envelope and passes it to RequestTools.SplitDocumentV1.
 * HandleFailedDocument later reads a backend response for the same task shape and matches
 * documents by documentID. Validate accepts every task.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;
using XAct;
using static System.Windows.Forms.AxHost;

namespace print_helper.component.adapter.v2
{
    //具体的抖店适配器
    internal class DoudianAdapter : IPrintAdapter
    {
        /// <summary>
        /// Builds the documentID-to-error map once, then inserts one omitted-task record for each
        /// document whose ID maps to a non-empty message. Printer and task ID come from the task
        /// level, while waybill and order numbers come from the document.
        /// </summary>
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            var documentFailedMap = backendResponse.GetFailedDocumentMap();
            foreach (var document in printData.SelectTokens("$.documents[*]").ToList())
            {
                var objectId = document["documentID"]?.ToString() ?? string.Empty;
                // When the ID is not in the map, errorMsg stays null and the document is skipped,
                // so only failures named by the backend are recorded.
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

        public List<JToken> BuildPrintRequest(JToken task, JToken request, string platform)
        {
            // Modifies the caller's task tokens directly, and the same task object is then placed
            // under the envelope's task key.
            task["documents"].ForEach(document =>
            {
                document["contents"].ForEach(content =>
                {
                    JToken senderToken = content["addData"]?["sender"] ?? new JObject();
                    // A sender given as a string is left untouched. A missing sender becomes an
                    // empty object, so senderInfo is still built, with null address and contact
                    // fields.
                    if (senderToken != null && senderToken.Type != JTokenType.String)
                    {
                        JObject senderInfo = new JObject
                        {
                            ["address"] = new JObject
                            {
                                ["countryCode"] = "CHN", // 国家代码 ISO3166-1规范，如中国：缩写：CHN
                                ["provinceName"] = senderToken["address"]?["province"]?.ToString(),
                                ["cityName"] = senderToken["address"]?["city"]?.ToString(),
                                ["districtName"] = senderToken["address"]?["district"]?.ToString(),
                                ["streetName"] = senderToken["address"]?["street"]?.ToString(),
                                ["detailAddress"] = senderToken["address"]?["detail"]?.ToString()
                            },
                            ["contact"] = new JObject
                            {
                                ["mobile"] = senderToken["mobile"]?.ToString(),
                                ["name"] = senderToken["name"]?.ToString()
                            }
                        };

                        // Without addData, senderInfo is written to a fresh object that is not
                        // attached to the content, so that content keeps its original shape.
                        JToken addData = content["addData"] ?? new JObject();
                        addData["senderInfo"] = senderInfo;
                        ((JObject)addData).Remove("sender");
                    }

                });
            });
            // The requestID is the UTC tick count followed by a random 1–999 suffix; for example,
            // ticks 638400000000000000 with 57 give "63840000000000000057".
            var data = new JObject
            {
                ["cmd"] = "print",
                ["version"] = "1.0",
                ["requestID"] = DateTime.UtcNow.Ticks.ToString() + new Random().Next(1, 1000).ToString(),
                ["task"] = task
            };
            return RequestTools.SplitDocumentV1(data, platform);
        }
        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
