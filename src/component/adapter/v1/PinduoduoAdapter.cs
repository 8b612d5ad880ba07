/*
 * Adapts Pinduoduo print jobs, whose documents are listed under data.task.documents. Splitting is
 * delegated to RequestTools.SplitDocumentV1. Failures reported by the backend are saved per
 * document through DBUtil.insertOmitTask. For comparison, each waybill is added to the shared map
 * and queue, carrying a copy of the request cut down to that single document.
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
    internal class PinduoduoAdapter : IPrintAdapter {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform) {
			return RequestTools.SplitDocumentV1(data, platform);
        }
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform) {
			// The failure map is keyed by document ID and is looked up with each sent document's
			// documentID. Documents without an entry or with an empty message are ignored.
			var failedDocuments = backendResponse.GetFailedDocumentMap();
			var documents = printData.SelectTokens("$.data.task.documents[*]").ToList();
			foreach (var document in documents) {
				var documentId = document["documentID"]?.ToString() ?? string.Empty;
				failedDocuments.TryGetValue(documentId, out string failedMessage);
				if (!string.IsNullOrEmpty(failedMessage)) {
					var status = "打印失败";
					var printDocument = new TaskDocument{
						platform = platform,
						printer = printData["printer"]?.ToString() ?? string.Empty,
						taskId = printData["taskId"]?.ToString() ?? string.Empty,
						waybillNo = document["waybillNo"]?.ToString() ?? string.Empty,
						orderNo = document["orderNo"]?.ToString() ?? string.Empty,
						documentId = documentId,
						errorMsg = failedMessage,
						printTime= System.DateTime.Now.ToString(),
						status = status,
                        source = "平台组件",
						printData = ""
                    };
					// Stored with an empty printData field; only the comparison entries keep a
					// payload.
					DBUtil.insertOmitTask(printDocument);
				}
			}
		}
		public virtual void InitCompareTask(PrintServer.PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap, ConcurrentQueue<string> waybillNoQueue)
		{
            var taskId = task.request?["taskId"]?.ToString()??string.Empty;
            // The copied request is the template, and its documents array is cleared so that each
            // payload holds exactly one document.
            var printData = task.request?.Copy<JToken>();
			printData.SelectToken("$.data.task.documents").Replace(new JArray());
            // Iterates the original request's documents, which clearing the copy does not change.
            var documents = task.request?.SelectTokens("$.data.task.documents[*]")?.ToList()?? new List<JToken>();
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
						printTime= System.DateTime.Now.ToString(),
						status = "漏单",
                        source = "扫描模块"
					};
					// Each pass overwrites the same template, so the payload is captured as a
					// string on the next line, before the following pass.
					printData["data"]["task"]["documents"] = new JArray{ document };
					printDocument.printData = printData.ToString();
					// TryAdd keeps the first entry for a repeated waybill number, while Enqueue
					// still adds the number again.
					printDocumentMap.TryAdd(waybillNo, printDocument);
					waybillNoQueue.Enqueue(waybillNo);
                    Logger.Log($"添加面单: {waybillNo}");
				} else {
					Logger.Log($"未传入面单号: {task.request?["taskId"]?.ToString()}");
				}
			}
		}
        /// <summary>
        /// Always true, with an empty message.
        /// </summary>
        public bool Validate(JToken data, JToken request, out string message) {
            message = string.Empty;
            return true;
        }
    }
}
