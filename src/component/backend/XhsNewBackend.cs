using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;
using System.Runtime.Intrinsics.Arm;
using static System.Net.WebRequestMethods;

namespace print_helper.component.backend {
    /// <summary>
    /// 小红书近场打印,新版本
    /// </summary>
    internal class XhsNewBackend : WebsocketBackend {

        public override string Code => "xiaohongshunew";

        public override string Name => "小红书(新)";

        private bool isOldVersion = true;

        public XhsNewBackend(BackendStateChangeListener stateChangeListener) : base("ws://127.0.0.1:10818", stateChangeListener) {
        }


        /// <summary>
        /// The indexers here are not null-guarded, so a missing requestID, task, taskID or
        /// documents throws. DocumentCount is the number of entries under task.documents.
        /// </summary>
        protected override PrintRequest ParsePrintRequest(JToken data) {
            return new PrintRequest {
                RequestID = data["requestID"].ToString(),
                TaskID = data["task"]["taskID"].ToString(),
                DocumentCount = data["task"]["documents"].Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data) {
            string cmd = data["cmd"]?.ToString() ?? string.Empty;
            if (!"print".Equals(cmd)) {
                return PrintResponse.SkipResponse();
            }
            string status = data["status"]?.ToString() ?? string.Empty;
            string msg = "";
            // A status other than success or failed leaves msg empty, and the reply is still
            // reported as unsuccessful.
            if ("print".Equals(cmd) && "failed".Equals(status)) {
                msg = data["msg"]?.ToString() ?? "打印失败,请查看组件日志";
            }
            string requestID = data["requestID"]?.ToString() ?? string.Empty;
            // A print reply with no status returns default(PrintResponse) instead of a skip
            // result.
            if (string.IsNullOrEmpty(status)) {
                return default;
            }
            return new PrintResponse {
                RequestID = requestID,
                Success = "success".Equals(status),
                Message = "success".Equals(status) ? "" : msg,
                Skip = !"print".Equals(cmd)
            };
        }

        protected override PrintNotify ParsePrintNotify(JToken data) {
            try {
                string cmd = data["cmd"]?.ToString();
                if (!"notifyTaskResult".Equals(cmd)) {
                    return PrintNotify.SkipResponse();
                }
                string status = data["status"]?.ToString();
                string taskID = data["taskID"]?.ToString(); ;
                // Statuses other than printed and failed fall through to the skip result at the
                // end.
                if ("printed".Equals(status)) {
                    return PrintNotify.SuccessResponse(taskID);
                }
                else if ("failed".Equals(status)) {
                    // A missing errorMsg gives an empty message; the task still fails.
                    return PrintNotify.FailResponse(taskID, data["errorMsg"]?.ToString() ?? string.Empty);
                }
            }
            catch (Exception ex) {
                // Any exception while reading the notice is logged, and the message is then
                // treated as skipped.
                Logger.Log("美团组件解析回调错误" + ex.Message);
            }
            return PrintNotify.SkipResponse();
        }
    }
}
