/*
 * Rebuilds the platform task so that each document holds only its encrypted print data and its
 * custom content. It then adds isvName from ISVName and wraps the result in a print command
 * envelope split by RequestTools.SplitDocumentV1. Failed documents are stored through
 * DBUtil.insertOmitTask, and validation accepts every task.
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
/// 得物打印请求特殊处理：支持特定字段适配以及异常处理
/// </summary>
internal class DewuAdapter : IPrintAdapter
{
    public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
    {
        // Documents are rebuilt on the value returned by data.Copy(). The task's other fields go
        // into the request as they are in that value.
        var taskData = data.Copy();
        var taskDocs = new JArray();
        taskData["documents"].ForEach(document =>
        {
            var documentContent = document?["contents"]?[0];
            // The second content is the custom part. With only one content, a new empty object is
            // used instead.
            var documentContentCustom = document?["contents"]?.Count() > 1 ? document?["contents"]?[1] : new JObject();
            // templateURL is also exposed as templateUrl while the original key stays. For the
            // empty object, templateUrl is set to null.
            documentContentCustom["templateUrl"] = documentContentCustom?["templateURL"];

            // Each rebuilt document keeps only printData and customContent, so fields such as
            // documentID and waybillNo are not carried into the request. customContent is the
            // custom part's own customContent field when present, otherwise the whole custom part.
            var taskDoc = new JObject()
            {
                ["printData"] = documentContent?["encryptedData"],
                ["customContent"] = documentContentCustom?["customContent"] ?? documentContentCustom,
            };
            taskDocs.Add(taskDoc);
        });
        taskData["documents"] = taskDocs;
        taskData["isvName"] = data["ISVName"];
        // Same request ID scheme as the other envelope: UTC ticks followed by a random 1 to 999,
        // joined as text.
        JObject printRequest = new JObject()
        {
            ["cmd"] = "print",
            ["version"] = "1.0",
            ["requestID"] = DateTime.UtcNow.Ticks.ToString() + new Random().Next(1, 1000),
            ["task"] = taskData,
        };

        return RequestTools.SplitDocumentV1(printRequest, platform);
    }

    /// <summary>
    /// The lookups read documentID, waybillNo and orderNo from each document, which are fields the
    /// rebuilt documents above do not carry. Only documents whose ID maps to a non-empty error are
    /// stored.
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
    /// Always valid, with an empty message.
    /// </summary>
    public bool Validate(JToken data, JToken request, out string message)
    {
        message = string.Empty;
        return true;
    }
}
