/*
 * Adapts TxVideoNo print jobs, whose documents form a taskList. BuildPrintRequest stamps a request
 * ID and splits the top-level taskList into parts by the platform's batch size, renaming each
 * part's requestID and task IDs. HandleFailedDocument looks up each task's taskID in the backend
 * failure map and saves failures through DBUtil.insertOmitTask. InitCompareTask queues each
 * waybill found under data.taskList, with a one-task copy of the request as its payload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using XAct;
using print_helper.util;
using print_helper.component.backend.bases;
using print_helper.component.utils;

namespace print_helper.component.adapter.v1 {
    internal class TxVideoNoAdapter : IPrintAdapter {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform) {
            // The UTC tick count is joined with a number from 1 to 999. SplitDocumentV1 later adds
            // part suffixes to this ID.
            data["requestID"] = $"{DateTime.UtcNow.Ticks}" + $"{new Random().Next(1, 1000)}";
            return SplitDocumentV1(data, platform);
        }
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform) {
			var failedDocuments = backendResponse.GetFailedDocumentMap();
			var documents = printData.SelectTokens("$.data.taskList[*]").ToList();
			foreach (var document in documents) {
				// The task's taskID, not a documentID, is matched against the failure map and
				// stored as the record's documentId.
				var documentId = document["taskID"]?.ToString() ?? string.Empty;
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
					DBUtil.insertOmitTask(printDocument);
				}
			}
		}
        public static List<JToken> SplitDocumentV1(JToken data, string platform) {
            var list = new List<JToken>();
            // The batch size is read from the key splitConfig.<platform>. Zero or less keeps the
            // payload whole.
            int configSplitCount = System.Convert.ToInt16(DBUtil.Get($"splitConfig.{platform}"));
            // This reads taskList at the top level of the payload passed in.
            var tasks = data["taskList"]?.ToList()?? new List<JToken>();
            // Splitting happens only when there are more tasks than the batch size.
            if (configSplitCount > 0 && tasks.Count > configSplitCount) {
				var tasksN = RequestTools.GetGroupLists<JToken>(tasks, configSplitCount);
                // The list is emptied before copying, so each copy starts without the full task
                // list.
                data["taskList"] = new JArray();
				for (var j = 0; j < tasksN.Count; j++) {
					var requestData = data.Copy< JToken >();
					// requestID gets a 1-based part suffix; an ID R split in two becomes R_1 and
					// R_2.
					requestData["requestID"]=$"{ requestData["requestID"] }" + "_" + $"{j+1}";
					requestData["taskList"] = JArray.FromObject(tasksN[j]);
					requestData["taskList"].ForEach(task => {
						// Every task in part j gets the same suffix, j*configSplitCount+1. With a
						// batch size of 50, tasks in the first part end in _1 and those in the
						// second part end in _51.
						task["taskID"]= $"{task["taskID"]}" + "_" + ((j*configSplitCount)+1).ToString();
					});
					list.Add(requestData);
				}
            } else {
                // An unsplit payload is returned as the same object, still holding the requestID
                // set by BuildPrintRequest.
                list.Add(data);
            }
            return list;
        }
        public virtual void InitCompareTask(PrintServer.PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap, ConcurrentQueue<string> waybillNoQueue) {
            var taskId = task.request?["taskId"]?.ToString()??string.Empty;
            // The request copy is the template, and its data.taskList is cleared so that each
            // waybill's payload carries only its own task.
            var printData = task.request?.Copy<JToken>();
			printData.SelectToken("$.data.taskList").Replace(new JArray());
            // Tasks are read from the original request, which clearing the copy leaves unchanged.
            var documents = task.request?.SelectTokens("$.data.taskList[*]")?.ToList()?? new List<JToken>();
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
					// The template is overwritten on every pass, so it is serialized on the next
					// line before the loop moves on.
					printData["data"]["taskList"] = new JArray{ document };
					printDocument.printData = printData.ToString();
					// A repeated waybill number keeps its first map entry but is still queued
					// again.
					printDocumentMap.TryAdd(waybillNo, printDocument);
					waybillNoQueue.Enqueue(waybillNo);
                    Logger.Log($"添加面单: {waybillNo}");
				} else {
					Logger.Log($"未传入面单号: {task.request?["taskId"]?.ToString()}");
				}
			}
		}
        /// <summary>
        /// Accepts every request with an empty message.
        /// </summary>
        public bool Validate(JToken data, JToken request, out string message) {
            message = string.Empty;
            return true;
        }
    }
}
