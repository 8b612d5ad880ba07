/*
 * Converts a task into this platform's print request by merging each document's contents into one
 * flat entry under parameters.contents. A document with two contents maps the first to
 * tempUrl/printData and the second to customTempUrl/customData. A document with any other count
 * uses only its first content. SplitDocumentV1 then divides the contents into several requests
 * according to the per-platform splitConfig limit. Failed documents are not recorded, and Validate
 * accepts every task.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;
using XAct;

namespace print_helper.component.adapter.v2
{
    //具体的京东适配器
    internal class JingdongAdapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken request, string platform)
        {
            //do nothing
        }

        public List<JToken> BuildPrintRequest(JToken task, JToken request, string platform)
        {
            // A missing or false preview flag gives false, which selects PRINT and a freshly
            // generated key.
            var preview = Convert.ToBoolean(task["preview"]);

            var newContents = new JArray();
            task["documents"].ForEach(document =>
            {
                var contents = document["contents"]?.ToList();
                if (contents == null || contents.Count == 0)
                {
                    // Returning from the lambda skips only this document, so that document adds no
                    // entry.
                    return;
                }

                var newContent = new JObject();
                if (contents.Count == 2)
                {
                    var bigContent = document["contents"]?[0] ?? new JObject();
                    // 大区
                    newContent["tempUrl"] = bigContent["templateURL"];
                    newContent["printData"] = bigContent["encryptedData"];
                    // 修改发件人地址
                    JToken? senderAddress = bigContent["addData"]?["sender"]?["address"] ?? null;
                    if (senderAddress != null)
                    {
                        newContent["addData"] = bigContent["addData"];
                        //省 + 市 + 县/区 + 收货地址
                        string detailAddress =
                            (senderAddress["province"]?.ToString() ?? string.Empty) +
                            (senderAddress["city"]?.ToString() ?? string.Empty) +
                            (senderAddress["district"]?.ToString() ?? string.Empty) +
                            (senderAddress["detail"]?.ToString() ?? string.Empty);
                        // Replaces the structured address with one string built by plain
                        // concatenation; for example, province "P", city "C", district "D" and
                        // detail "12 Rd" give "PCD12 Rd". Missing parts add nothing.
                        newContent["addData"]["sender"]["address"] = detailAddress;
                    }

                    // 小区
                    var smallContent = document["contents"]?[1] ?? new JObject();
                    newContent["customTempUrl"] = smallContent["templateURL"];
                    newContent["customData"] = smallContent["data"];
                }
                else
                {
                    // With a single content, encryptedData decides the area. If it is present, the
                    // entry is a main-area entry whose addData keeps its structured address; if it
                    // is absent, the entry is a custom entry that still uses tempUrl.
                    if (contents[0]["encryptedData"] != null)
                    {
                        // 大区
                        newContent["tempUrl"] = contents[0]["templateURL"];
                        newContent["printData"] = contents[0]["encryptedData"];
                        newContent["addData"] = contents[0]["addData"];
                    }
                    else
                    {
                        // 小区 小区不需要加发件地址
                        newContent["tempUrl"] = contents[0]["templateURL"];
                        newContent["customData"] = contents[0]["data"];
                    }
                }

                newContents.Add(newContent);
            });

            // In preview mode the key is the task's own taskID, so the request matches the task;
            // otherwise the key is UTC ticks plus a random 1–999 suffix.
            var data = new JObject
            {
                ["orderType"] = preview ? "PRE_View" : "PRINT", //预览保持和任务一致
                ["version"] = "2",
                ["key"] = preview ? task["taskID"] : DateTime.UtcNow.Ticks.ToString() + new Random().Next(1, 1000).ToString(), //预览保持和任务一致
                ["parameters"] = new JObject
                {
                    ["printName"] = task["printer"],
                    ["contents"] = newContents
                }
            };
            return SplitDocumentV1(data, platform);
        }

        /// <summary>
        /// Reads the page limit from splitConfig.&lt;platform&gt;. If the limit is 0 or less, or
        /// the contents count does not exceed it, the request is returned unchanged as the only
        /// element. Otherwise each group from RequestTools.GetGroupLists becomes its own request
        /// whose key gets a 1-based suffix; for example, three groups with key "k" give "k_1",
        /// "k_2" and "k_3".
        /// </summary>
        public static List<JToken> SplitDocumentV1(JToken data, string platform)
        {
            var splitData = new List<JToken>();
            var maxPageNum = Convert.ToInt16(DBUtil.Get($"splitConfig.{platform}"));
            var parameters = data["parameters"]?["contents"]?.ToList() ?? new List<JToken>();

            //长度为0或者长度小于最大分单数减一批，直接打印
            if ((maxPageNum > 0) && parameters.Count > maxPageNum)
            {
                var groupPrintData = RequestTools.GetGroupLists(parameters, maxPageNum);
                // Clearing contents before copying keeps the full list out of each copy, and each
                // copy is then given only its own group.
                data["parameters"]["contents"] = new JArray();
                for (int i = 0; i < groupPrintData.Count; i++)
                {
                    var temp = ObjectExtensions.Copy(data);
                    temp["key"] = temp["key"]?.ToString() + "_" + (i + 1).ToString();
                    temp["parameters"]["contents"] = JArray.FromObject(groupPrintData[i]);
                    splitData.Add(temp);
                }
            }
            else
            {
                splitData.Add(data);
            }
            return splitData;
        }


        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
