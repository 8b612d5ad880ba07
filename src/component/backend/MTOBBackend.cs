/*
 * Adapts a print component whose endpoint is supplied by the caller rather than fixed. Requests
 * are identified by requestID, with task.taskID as the task. Acknowledgements are used only when
 * their cmd is print. Final results arrive as notifyPrintResult messages with the upper-case
 * statuses FAILED and SUCCESS. Notify parsing is wrapped so that a malformed message is logged and
 * skipped rather than thrown.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.util;

namespace print_helper.component.backend
{
    internal class MTOBBackend : WebsocketBackend
    {
        public override string Code => "MTOB";
        public override string Name => "美团";

        private bool isOldVersion = true;
        /// <summary>
        /// The server URL comes from the caller, so each instance can target a different endpoint.
        /// </summary>
        public MTOBBackend(BackendStateChangeListener stateChangeListener, String serverUrl)
            : base(serverUrl, stateChangeListener) { }

        protected override PrintRequest ParsePrintRequest(JToken data)
        {

            return new PrintRequest
            {
                RequestID = data["requestID"].ToString(),
                TaskID = data["task"]["taskID"].ToString(),
                DocumentCount = data["task"]["documents"].Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data)
        {
            string cmd = data["cmd"]?.ToString() ?? string.Empty;
            string requestID = data["requestID"]?.ToString() ?? string.Empty;
            string status = data["status"]?.ToString() ?? string.Empty;
            // When msg is absent a fixed fallback text is used, and the message is only surfaced
            // when status is not success.
            string msg = data["msg"]?.ToString() ?? "打印失败,请查看组件日志";
            return new PrintResponse
            {
                RequestID = requestID,
                Success = "success".Equals(status),
                Message = "success".Equals(status) ? "" : msg,
                Skip = !"print".Equals(cmd)
            };
        }

        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            try
            {
                string cmd = data["cmd"]?.ToString();
                if (!"notifyPrintResult".Equals(cmd))
                {
                    return PrintNotify.SkipResponse();
                }
                string taskID = data["taskID"]?.ToString();
                string taskStatus = data["taskStatus"]?.ToString();
                // Statuses are compared in upper case here, so any other spelling falls through to
                // the final skip.
                if (taskStatus == "FAILED")
                {
                    var failedDocuments = new JArray();
                    foreach (var printStatus in data?["printStatus"] as JArray)
                    {
                        if ("FAILED".Equals(printStatus["status"]?.ToString()))
                        {
                            var documentID = printStatus != null ? printStatus["documentID"].ToString() : null;
                            if (!string.IsNullOrEmpty(documentID))
                            {
                                // Each document ID is cut back to the part before its last
                                // underscore, so A_1_2 becomes A_1. An ID with no underscore gives
                                // -1, and one whose only underscore is at the start gives 0; both
                                // fail the > 0 check and are kept whole.
                                int lastIndex = documentID.LastIndexOf('_');
                                if (lastIndex > 0)
                                {
                                    documentID = documentID.Substring(0, lastIndex); // 截取字符串从头部到最后一个下划线
                                }
                            }
                            // Every failed document gets the same detail, the task-level errorMsg,
                            // because the entry's own fields are not read for it.
                            failedDocuments.Add(new JObject { ["documentID"] = documentID, ["detail"] = data["errorMsg"]?.ToString() });
                        }
                    }
                    return PrintNotify.FailResponse(taskID, failedDocuments.ToString());
                }
                else if (taskStatus == "SUCCESS")
                {
                    return PrintNotify.SuccessResponse(taskID);
                }
            }
            catch (Exception e)
            {
                Logger.Log("美团组件解析回调错误" + e.Message);
            }
            return PrintNotify.SkipResponse();
        }
    }
}
