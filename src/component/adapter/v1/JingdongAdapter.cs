/*
 * Adapts Jingdong print jobs, whose documents sit in parameters.customData and
 * parameters.printData. BuildPrintRequest stamps a request ID on the payload and splits it using
 * the batch size stored for the platform. InitCompareTask turns each waybill of a task into a
 * TaskDocument, adds it to the shared map keyed by waybill number, and queues the numbers in
 * document order. Failed documents are not recorded, and Validate accepts every request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.util;
using print_helper.component.backend.bases;
using print_helper.component.utils;

namespace print_helper.component.adapter.v1 {
    internal class JingdongAdapter : IPrintAdapter {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform) {
            // The ID is the UTC tick count followed directly by a number from 1 to 999, with no
            // separator; ticks 638000000000000000 and 42 give "63800000000000000042". It is set
            // before splitting, so every part carries the same ID.
            data["requestID"] = $"{DateTime.UtcNow.Ticks}" + $"{new Random().Next(1, 1000)}";
            return SplitDocumentV1(data, platform);
        }
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform) {
        }
        public static List<JToken> SplitDocumentV1(JToken data, string platform) {
            List<JToken> list = new List<JToken>();
            // The batch size is read from the key splitConfig.<platform>. Zero or less keeps the
            // payload whole.
            int configSplitCount = System.Convert.ToInt16(DBUtil.Get($"splitConfig.{platform}"));
            List<JToken> customData = data["parameters"]?["customData"]?.ToList()?? new List<JToken>();
            List<JToken> printData = data["parameters"]?["printData"]?.ToList()?? new List<JToken>();
            // Splitting happens only when printData has more entries than the batch size.
            // customData is grouped with the same size, and group i of each list goes into the
            // same part, so both lists must line up by index.
            if (configSplitCount > 0 && printData.Count > configSplitCount) {
				var customDataListsN = RequestTools.GetGroupLists<JToken>(customData, configSplitCount);
				var printDataListN = RequestTools.GetGroupLists<JToken>(printData, configSplitCount);

                // Both arrays are emptied before copying, so each copy starts without the full
                // lists before its own group is written in.
                data["parameters"]["customData"] = new JArray();
                data["parameters"]["printData"] = new JArray();

                for (var i = 0; i < printDataListN.Count; i++) {
					var requestData = data.Copy< JToken >();
					// Each part's key gets a 1-based suffix; a key K split into three parts
					// becomes K_1, K_2 and K_3.
					requestData["key"]= $"{requestData["key"]}" + "_" + $"{i+1}";
					requestData["parameters"]["printData"] = JArray.FromObject(printDataListN[i]);
					requestData["parameters"]["customData"] = JArray.FromObject(customDataListsN[i]);
					list.Add(requestData);
				}
            }
            else {
				// An unsplit payload is returned as the same object, so it keeps the requestID
				// written by BuildPrintRequest.
				list.Add(data);
			}
            return list;
        }
        /// <summary>
        /// Waybill numbers are the map keys. TryAdd rejects a repeated waybill, but the number is
        /// still queued again.
        /// </summary>
        public virtual void InitCompareTask(PrintServer.PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap, ConcurrentQueue<string> waybillNoQueue) {
            var taskId = task.request?["taskId"]?.ToString()??string.Empty;
            var printData = task.data?.Copy<JToken>();
			
			// Template copy with no documents; each waybill gets its own single-document payload
			// built from it, with the printData entry at the same index as its customData entry.
			printData.SelectToken("$.parameters.customData").Replace(new JArray());
			// Documents are read from task.data rather than from the emptied copy, so they keep
			// their original positions for the index match below.
			var documents = task.data?.SelectTokens("$.parameters.customData[*]")?.ToList()?? new List<JToken>();
			var printDatas = task.data?.SelectTokens("$.parameters.printData[*]")?.ToList()?? new List<JToken>();
			foreach (var document in documents) {
				var waybillNo = document?["waybillNo"]?.ToString()??string.Empty;
				if (!string.IsNullOrEmpty(waybillNo)) {
					var printDocument = new TaskDocument{
                        printer= task.request?["printer"]?.ToString()??string.Empty,
						platform=task.request?["platform"]?.ToString()??string.Empty,
						taskId = taskId,
						waybillNo = waybillNo,
						documentId = document?["documentID"]?.ToString()??string.Empty,
						orderNo = document?["orderNo"]?.ToString()??string.Empty,
						printTime= DateTime.Now.ToString(),
						status = "漏单",
                        source = "扫描模块"
					};
					printData["parameters"]["customData"] = new JArray{ document };
					// IndexOf finds the document's position by reference. Skip and Take then give
					// the printData entry at that index, or an empty array when printData is
					// shorter.
					printData["parameters"]["printData"] = new JArray(printDatas.Skip(documents.IndexOf(document)).Take(1));
					// The one template is reused on every pass, so it is serialized here before
					// the next pass overwrites both arrays.
					printDocument.printData = printData.ToString();
					printDocumentMap.TryAdd(waybillNo, printDocument);
					waybillNoQueue.Enqueue(waybillNo);
                    Logger.Log($"添加面单: {waybillNo}");
				} else {
					Logger.Log($"未传入面单号: {task.request?["taskId"]?.ToString()}");
				}
			}
		}
        /// <summary>
        /// Always succeeds with an empty message.
        /// </summary>
        public bool Validate(JToken data, JToken request, out string message) {
            message = string.Empty;
            return true;
        }
    }
}
