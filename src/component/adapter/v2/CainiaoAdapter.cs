/*
 * Wraps the platform task unchanged in a print command envelope with a generated request ID, then
 * splits it through RequestTools.SplitDocumentV1. Failed documents reported by the backend are
 * stored through DBUtil.insertOmitTask, and validation accepts every task.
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
/// 菜鸟打印请求特殊处理：支持特定字段适配以及异常处理
/// </summary>
internal class CainiaoAdapter : IPrintAdapter
{
    public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
    {
        // The request ID joins the current UTC tick count and a random number from 1 to 999 as
        // text. Example: ticks 638000000000000000 and 42 give "63800000000000000042".
        JObject printRequest = new JObject()
        {
            ["cmd"] = "print",
            ["version"] = "1.0",
            ["requestID"] = DateTime.UtcNow.Ticks.ToString() + new Random().Next(1, 1000),
            ["task"] = data,
        };

        // The task sits under "task" exactly as given, so its documents reach SplitDocumentV1
        // unchanged.
        return RequestTools.SplitDocumentV1(printRequest, platform);
    }

    public void HandleFailedDocument(BackendResponse backendResponse, JToken printData, JToken request, string platform)
    {
        var failedDocumentMap = backendResponse.GetFailedDocumentMap();
        // A null task, or one without documents, yields an empty list, so nothing is stored.
        var documentList = printData?.SelectTokens("$.documents[*]")?.ToList() ?? new List<JToken>();
        foreach (var document in documentList)
        {
            var documentID = document["documentID"]?.ToString() ?? string.Empty;
            failedDocumentMap.TryGetValue(documentID, out var errorMsg);
            // Only documents whose documentID maps to a non-empty error message are stored. Each
            // row keeps the printer, task ID, waybill number and order number, with empty
            // printData.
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
