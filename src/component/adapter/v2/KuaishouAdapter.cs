/*
 * Prepares print tasks for this platform and records the documents that the backend reports as
 * failed. BuildPrintRequest edits each content of the task in place. It replaces an object-valued
 * addData.sender with a senderInfo object split into address and contact parts, and renames data
 * to customData. It then wraps the task in a cmd/version/requestID envelope and passes it to
 * RequestTools.SplitDocumentV1. HandleFailedDocument matches documents to backend errors by
 * documentID, and Validate accepts every task.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;
using XAct;

namespace print_helper.component.adapter.v2
{
    //具体的快手适配器
    internal class KuaishouAdapter : IPrintAdapter
    {
        /// <summary>
        /// A null task or a task without documents gives an empty list, so nothing is recorded.
        /// Otherwise one omitted-task record is inserted for each document whose documentID maps to
        /// a non-empty error.
        /// </summary>
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            var documentFailedMap = backendResponse.GetFailedDocumentMap();
            foreach (var document in printData?.SelectTokens("$.documents[*]")?.ToList() ?? new List<JToken?>())
            {
                var objectId = document["documentID"]?.ToString() ?? string.Empty;
                // An ID missing from the map leaves errorMsg null, so that document is skipped.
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
            // These edits change the caller's task, which is then embedded unchanged in the
            // envelope.
            task["documents"].ForEach(document =>
            {
                document["contents"].ForEach(content =>
                {
                    JToken senderToken = content["addData"]?["sender"] ?? new JObject();
                    // A string sender is kept as it is. A missing sender becomes an empty object,
                    // which still yields a senderInfo whose fields are null.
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

                        // If the content has no addData, the new object is not attached to the
                        // content, so the senderInfo is dropped.
                        JToken addData = content["addData"] ?? new JObject();
                        addData["senderInfo"] = senderInfo;
                        ((JObject)addData).Remove("sender");
                    }

                    // 如果有 data 字段，则重命名为 customData 字段
                    JToken data = content["data"];
                    // Copying to customData before removing data keeps the value; a content
                    // without data is left unchanged.
                    if (data != null)
                    {
                        content["customData"] = data;
                        ((JObject)content).Remove("data");
                    }

                });
            });

            // requestID is the UTC tick count followed by a random 1–999 suffix, e.g. ticks ending
            // in ...000 with 12 give ...00012.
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
