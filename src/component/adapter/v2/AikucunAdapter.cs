/*
 * Turns a platform print task into one flat "SendPdfToPrint" request built from the first
 * document's contents, and passes it to the v1 adapter's SplitDocumentV1 to get the final list.
 * HandleFailedDocument matches each document of the task against the backend's failed-document map
 * and stores the failed ones through DBUtil.insertOmitTask. Validate accepts every task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;
using XAct;

namespace print_helper.component.adapter.v2;

/// <summary>
/// 爱库存打印请求特殊处理：支持特定字段适配以及异常处理
/// </summary>
class AikucunAdapter : IPrintAdapter
{
    public List<JToken> BuildPrintRequest(JToken task, JToken request, string platform)
    {
        // Only the first document is read. Its first content carries the encrypted payload and the
        // IDs, and a second content, when present, is the custom part. Further documents and
        // contents are not read.
        var document = task["documents"]?[0];
        var encryptedContent = document?["contents"]?[0];
        var customContent = document?["contents"]?.Count() > 1 ? document?["contents"]?[1] : null;
        // Sender data comes from the encrypted content's addData block. Either it or its address
        // may be absent, and that decides what senderInfo holds below.
        var senderInfo = encryptedContent?["addData"]?["sender"];
        var senderAddress = senderInfo?["address"];
        JObject request_v2 = new JObject()
        {
            ["esubrc"] = "SendPdfToPrint",
            ["logisticsNo"] = document?["waybillNo"],
            ["requestId"] = encryptedContent["requestId"],
            ["taskId"] = encryptedContent["taskId"],
            ["printName"] = task["printer"],
            ["mxEctData"] = encryptedContent?["encryptedData"],
        };
        // Serial number and total count are sent only for akcVersion 2 or higher, and a missing
        // akcVersion counts as 0. Example: akcVersion 2, firstDocumentNumber 3 and
        // totalDocumentCount 5 give serialNumber 3 and totalCount 5.
        if (Convert.ToInt32(task["akcVersion"] ?? 0) >= 2)
        {
            // A missing field falls back to "1". A value that is present but not an integer makes
            // TryParse leave 0.
            int.TryParse((task?["firstDocumentNumber"])?.ToString() ?? "1", out int firstNumber);
            int.TryParse((task?["totalDocumentCount"])?.ToString() ?? "1", out int totalCount);
            request_v2["serialNumber"] = firstNumber;
            request_v2["totalCount"] = totalCount;
        }

        // templateUrl is set only when the content has templateURL, so otherwise the key is absent
        // rather than null.
        if (encryptedContent?["templateURL"] != null )
        {
            request_v2["templateUrl"] = encryptedContent["templateURL"];
        }

        if (customContent != null)
        {
            // The custom part is sent as a one-element array holding its template URL and data.
            request_v2["customData"] = new JArray(new JObject
            {
                ["customTemplateUrl"] = customContent?["templateURL"],
                ["data"] = customContent?["data"]
            });
        }
        if (senderInfo != null)
        {
            var senderInfoEntry = new JObject();
            // Once sender data exists, the array always holds one entry. That entry stays empty
            // when neither an address nor a name is given.
            request_v2["senderInfo"] = new JArray(senderInfoEntry);

            if (senderAddress != null)
            {
                var address = new JObject
                {
                    ["senderProvince"] = senderAddress?["province"],
                    ["senderCity"] = senderAddress?["city"],
                    ["senderDistrict"] = senderAddress?["district"],
                    ["senderAddress"] = senderAddress?["detail"]
                };
                // Street is optional and is added only when present.
                if (senderAddress?["street"] != null)
                {
                    address["senderStreet"] = senderAddress?["street"];
                }

                senderInfoEntry["address"] = address;
            }

            // Contact is added only when a name is present. The mobile number falls back to phone
            // when mobile is missing.
            if (senderInfo?["name"] != null)
            {
                senderInfoEntry["contact"] = new JObject
                {
                    ["senderName"] = senderInfo?["name"],
                    ["sendermobile"] = senderInfo?["mobile"] ?? senderInfo?["phone"]
                };
            }
        }

        request_v2["params"] = encryptedContent?["params"];

        // The single built request goes to the v1 adapter's SplitDocumentV1, and the list it
        // returns is passed back unchanged.
        return print_helper.component.adapter.v1.AikucunAdapter.SplitDocumentV1(request_v2, platform);
    }

    /// <summary>
    /// Documents are matched by documentID against the failed map from the response, and a document
    /// without documentID is looked up under the empty string. Only documents with a non-empty
    /// error message are stored, marked as a print failure from the platform component, with empty
    /// printData and the local time as print time.
    /// </summary>
    public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
    {
        var failedDocumentMap = backendResponse.GetFailedDocumentMap();
        foreach (var document in printData.SelectTokens("$.documents[*]").ToList())
        {
            var documentID = document["documentID"]?.ToString() ?? string.Empty;
            failedDocumentMap.TryGetValue(documentID, out var errorMsg);
            if (!string.IsNullOrEmpty(errorMsg))
            {
                DBUtil.insertOmitTask(new TaskDocument()
                {
                    platform = platform,
                    printer = printData["printer"]?.ToString() ?? string.Empty,
                    taskId = printData["taskID"]?.ToString() ?? string.Empty,
                    waybillNo = document["waybillNo"]?.ToString() ?? string.Empty,
                    orderNo = document["orderNo"]?.ToString() ?? string.Empty,
                    documentId = documentID,
                    errorMsg = errorMsg,
                    printTime = DateTime.Now.ToString(),
                    status = "打印失败",
                    source = "平台组件",
                    printData = "",
                });
            }
        }
    }

    /// <summary>
    /// Accepts every task and leaves the message empty.
    /// </summary>
    public bool Validate(JToken data, JToken request, out string message)
    {
        message = string.Empty;
        return true;
    }
}
