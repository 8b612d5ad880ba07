/*
 * Adapter that only batches: BuildPrintRequest hands the job to RequestTools.SplitDocumentV1,
 * while failure recording and compare-task setup are empty and Validate accepts everything.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using print_helper.component.utils;
using print_helper.component.backend.bases;
using print_helper.util;
using static print_helper.PrintServer;

namespace print_helper.component.adapter.v1
{
    internal class XhsNewAdapter : IPrintAdapter
    {
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            // 按数量分单
            return RequestTools.SplitDocumentV1(data, platform);
        }

        /// <summary>
        /// Backend failure reports are ignored; nothing reaches DBUtil.
        /// </summary>
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, string platform)
        {
        }
        /// <summary>
        /// Leaves the supplied map and queue untouched, so no waybills are tracked.
        /// </summary>
        public virtual void InitCompareTask(PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap,
            ConcurrentQueue<string> waybillNoQueue)
        {
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }

    }
}
