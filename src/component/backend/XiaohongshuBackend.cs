using Newtonsoft.Json.Linq;
using Stylet;
using print_helper.component.backend.bases;
using print_helper.util;
using WebSocket4Net;
using print_helper.component.utils;
using static System.Net.WebRequestMethods;

namespace print_helper.component.backend {
    /// <summary>
    /// 小红书近场打印
    /// </summary>
    internal class XiaohongshuBackend : WebsocketBackend {

        public override string Code => "xiaohongshu";

        public override string Name => "小红书";


        public XiaohongshuBackend(BackendStateChangeListener stateChangeListener) : base("ws://127.0.0.1:14528", stateChangeListener) {
        }


        /// <summary>
        /// responses is itself JSON text holding an array, and the preview URLs come from the urls
        /// array of its first element. A message whose cmd is not print, or whose responses is
        /// blank, is skipped. A missing status counts as success.
        /// </summary>
        protected override PreviewResponse ParsePreview(JObject data) {
            var cmd = data["cmd"]?.ToString() ?? string.Empty;
            var responses = data["responses"]?.ToString() ?? string.Empty;
            if (!"print".Equals(cmd) || string.IsNullOrWhiteSpace(responses)) return PreviewResponse.SkipResponse();
            var taskID = data["taskID"]?.ToString();
            var status = data["status"]?.ToString() ?? "success";
            var previewUrl = JArray.Parse(responses)?[0]?["urls"]?.ToArray() ?? Array.Empty<JToken>();
            return new PreviewResponse() {
                TaskID = taskID,
                Status = status,
                PreviewUrl = previewUrl
            };
        }

        protected override PrintRequest ParsePrintRequest(JToken data) {
            return new PrintRequest {
                RequestID = data["requestID"].ToString(),
                TaskID = data["task"]["taskID"].ToString(),
                DocumentCount = data["task"]["documents"].Count()
            };
        }

        /// <summary>
        /// This never returns a skip result directly: a non-print cmd is flagged through Skip
        /// instead. Any status other than success is a failure, with msg as the message or, when
        /// msg is missing, a formatted error naming this backend.
        /// </summary>
        protected override PrintResponse ParseResponse(JToken data) {
            string cmd = data["cmd"]?.ToString() ?? string.Empty;
            string status = data["status"]?.ToString() ?? string.Empty;
            string message = data["msg"]?.ToString() ?? string.Format(RequestTools.formatError, Name);
            return new PrintResponse {
                RequestID = data["requestID"]?.ToString(),
                Success = "success".Equals(status),
                Message = "success".Equals(status) ? "" : message,
                Skip = !"print".Equals(cmd)
            };
        }

        protected override PrintNotify ParsePrintNotify(JToken data) {
            // Completion arrives as notifyPrintResult, and its outcome is read from taskStatus.
            if (data["cmd"]?.ToString() != "notifyPrintResult") return PrintNotify.SkipResponse();
            string taskID = data["taskID"]?.ToString();
            string status = data["taskStatus"]?.ToString();
            if (status == "failed") {
                var failJArr = data?["printStatus"];
                // Without per-document printStatus entries, the whole task fails with the
                // top-level msg.
                if (failJArr == null) {
                    return PrintNotify.FailResponse( taskID, data?["msg"]?.ToString() ?? string.Format(RequestTools.formatError, Name) );
                }
                var failInfo = new JArray();
                foreach (var item in failJArr) {
                    // Only entries whose status is failed are kept, and documentId is renamed to
                    // documentID. For example, one printed entry and one failed entry give a
                    // one-element array.
                    if ("failed".Equals(item?["status"]?.ToString())) {
                        failInfo.Add(new JObject {
                            ["documentID"] = item?["documentId"],
                            ["detail"] = item?["detail"]
                        });
                    }
                }
                return PrintNotify.FailResponse(taskID, failInfo.ToString());
            }
            if (status == "printed") {
                return PrintNotify.SuccessResponse(taskID);
            }
            return PrintNotify.SkipResponse();
        }
    }
}
