/*
 * Adapts MTOB print jobs by handing request splitting to RequestTools.SplitDocumentV1. It records
 * no failed documents and registers nothing for comparison, and Validate accepts every request
 * with an empty message.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using print_helper.util;
using print_helper.component.backend.bases;
using print_helper.component.utils;

namespace print_helper.component.adapter.v1 {
    internal class MTOBAdapter : IPrintAdapter {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform) {
			return RequestTools.SplitDocumentV1(data, platform);
        }
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform) {
        }
		/// <summary>
		/// Leaves the shared map and queue untouched, so no waybills from these tasks are queued
		/// for comparison.
		/// </summary>
		public virtual void InitCompareTask(PrintServer.PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap, ConcurrentQueue<string> waybillNoQueue) {
        }
        public bool Validate(JToken data, JToken request, out string message) {
            message = string.Empty;
            return true;
        }
    }
}
