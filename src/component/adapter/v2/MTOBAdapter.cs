/*
 * Rebuilds each document's first content into the nested shape this platform expects, then wraps
 * the task and passes it to RequestTools.SplitDocumentV1. For each document, the sender fields
 * under addData.sender are flattened into sender_* keys and combined with the first order_view_id.
 * The signing fields (timestamp, app_id, poi_id, source, order_view_ids, sig) are moved under a
 * data object next to templateURL. GetJsonValue reads nested values and AddJsonProperty drops
 * empty ones. Failed documents are recorded by documentID, and Validate accepts every task.
 */
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.util;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using static System.Windows.Forms.AxHost;

namespace print_helper.component.adapter.v2
{
    //具体的美团适配器
    internal class MTOBAdapter : IPrintAdapter
    {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform) 
        {
            // Any exception while rebuilding is logged, and an empty list is returned, so the
            // caller gets no requests for the whole task.
            try
            {
                JObject oriData = new JObject
                {
                    ["cmd"] = "print",
                    ["version"] = "1.0",
                };
                oriData["requestID"] = DateTime.UtcNow.Ticks.ToString() + new Random().Next(1, 1000).ToString(); 
                oriData["task"] = data;
                // Only contents[0] of each document is rebuilt; any further contents pass through
                // unchanged.
                oriData["task"]?["documents"].ForEach(document =>
                {
                    // A document without contents leaves content null. The field reads below then
                    // throw, which the catch turns into an empty result.
                    JToken content = document?["contents"]?[0];
                    JObject sendParam = new JObject();
                    // Each sender field is added only if its path resolves to a non-empty string;
                    // for example, a sender without town gives no sender_town key.
                    AddJsonProperty(sendParam, "sender_address_detail", GetJsonValue(content, new string[] { "addData", "sender", "address", "detail" }));
                    AddJsonProperty(sendParam, "sender_city", GetJsonValue(content, new string[] { "addData", "sender", "address", "city" }));
                    AddJsonProperty(sendParam, "sender_name", GetJsonValue(content, new string[] { "addData", "sender", "name" }));
                    AddJsonProperty(sendParam, "sender_phone", GetJsonValue(content, new string[] { "addData", "sender", "phone" }));
                    AddJsonProperty(sendParam, "sender_province", GetJsonValue(content, new string[] { "addData", "sender", "address", "province" }));
                    AddJsonProperty(sendParam, "sender_town", GetJsonValue(content, new string[] { "addData", "sender", "address", "town" }));

                    JObject sender = new JObject();
                    // Uses the first order view ID, or an empty string when the list is missing or
                    // empty.
                    sender["order_view_id"] = content["order_view_ids"]?.Count() > 0 ? content["order_view_ids"]?[0] : "";
                    sender["sender"] = sendParam;

                    JObject detailData = new JObject
                    {
                        ["timestamp"] = content["timestamp"],
                        ["app_id"] = content["app_id"],
                        ["poi_id"] = content["poi_id"],
                        ["source"] = content["source"],
                        ["order_view_ids"] = content["order_view_ids"],
                        ["sig"] = content["sig"],
                        ["senders"] = new JArray { sender }
                    };


                    JObject detailInfoData = new JObject
                    {
                        ["data"] = detailData,
                        ["templateURL"] = content["templateURL"]
                    };
                    // Replaces the original first content, so fields not copied into data or
                    // templateURL are dropped.
                    document["contents"][0] = detailInfoData;
                });


                return RequestTools.SplitDocumentV1(oriData, platform);
            }
            catch (Exception) 
            {
                Logger.Log("报文解析失败");
            }
            
            return new List<JToken>();
        }

        /// <summary>
        /// Skips both null and empty values, so the target object never holds an empty string from
        /// this helper.
        /// </summary>
        private void AddJsonProperty(JObject obj, string propertyName, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                obj[propertyName] = value;
            }
        }

        /// <summary>
        /// Walks the keys one level at a time and returns the empty string as soon as a step is
        /// missing; for example, keys addData, sender, name on content whose addData has no sender
        /// stop at the second step.
        /// </summary>
        private string GetJsonValue (JToken token, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (token == null)
                {
                    return string.Empty;
                }
                // The null check at the top of the loop guards the next step, and the final ?.
                // covers a missing last key.
                token = token[key];
            }

            return token?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Inserts one omitted-task record for each document whose documentID maps to a non-empty
        /// backend error; a null task records nothing.
        /// </summary>
        public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
        {
            var documentFailedMap = backendResponse.GetFailedDocumentMap();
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
