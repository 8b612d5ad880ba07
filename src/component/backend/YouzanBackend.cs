using Newtonsoft.Json.Linq;
using Stylet;
using print_helper.component.backend.bases;
using print_helper.util;
using WebSocket4Net;
using System.Drawing.Printing;
using print_helper.component.utils;

namespace print_helper.component.backend {
    /// <summary>
    /// 有赞近场打印
    /// </summary>
    internal class YouzanBackend : WebsocketBackend {

        public override string Code => "youzan";

        public override string Name => "有赞";

        public YouzanBackend(BackendStateChangeListener stateChangeListener) : base("ws://127.0.0.1:13528", stateChangeListener) {
        }

        /// <summary>
        /// responses is JSON text, and the URLs come from the urls array of its first element. A
        /// missing status counts as success.
        /// </summary>
        protected override PreviewResponse ParsePreview(JObject data) {
            var cmd = data["cmd"]?.ToString();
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

        protected override void InitConfig() {
            var getPrinterConfigReq = new JObject {
                { "cmd", "getPrinterConfig" },
                { "version", "1.0" },
                { "requestID", Environment.TickCount64 }
            };
            foreach (var printer in PrintServer.GetInstance().Printers()) {
                getPrinterConfigReq["printer"] = printer;
            }
        }

        protected override void GetConfig(JObject json) {
            if ("getPrinterConfig".Equals(json?["cmd"]?.ToString())) {
                var supportDocTask = Convert.ToBoolean(json?["printer"]?["oneDocOneTask"]?.ToString());
            }
        }

        /// <summary>
        /// SelectTokens finds no matches when task.documents is missing, so DocumentCount becomes 0
        /// in that case. A missing requestID or task still throws.
        /// </summary>
        protected override PrintRequest ParsePrintRequest(JToken data) {
            return new PrintRequest {
                RequestID = data["requestID"].ToString(),
                TaskID = data["task"]["taskID"].ToString(),
                DocumentCount = data.SelectTokens("$.task.documents[*]").Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data) {
            string cmd = data["cmd"]?.ToString();
            if (!"print".Equals(cmd)) {
                return PrintResponse.SkipResponse();
            }
            string status = data["status"]?.ToString();
            string requestID = data["requestID"]?.ToString();
            if ("success".Equals(status)) {
                return PrintResponse.SuccessResponse(requestID);
            }
            // A non-success reply without msg gets a formatted error naming this backend.
            string message = data["msg"]?.ToString() ?? string.Format(RequestTools.formatError, Name);
            return PrintResponse.FailResponse(requestID, message);
        }

        protected override PrintNotify ParsePrintNotify(JToken data) {
            string cmd = data["cmd"]?.ToString();
            string status = data["status"]?.ToString();
            // Notices with status initial are skipped, so only later statuses reach the success or
            // failure branches.
            if (!"notifyTaskResult".Equals(cmd) || "initial".Equals(status)) {
                return PrintNotify.SkipResponse();
            }
            // The key here is taskId, not taskID as in the other parsers.
            string taskID = data["taskId"]?.ToString();
            if ("completeSuccess".Equals(status)) {
                return PrintNotify.SuccessResponse(taskID);
            }
            // Any status other than initial and completeSuccess is a failure. Each property of
            // docs is one document, and a code other than "0" marks it failed. For example, docs
            // {"a":{"code":"0"},"b":{"code":"7","documentId":"d2"}} gives one entry, for d2. A
            // missing docs gives the message "[]".
            var failInfo = new JArray();
            var docs = (JObject)(data?["docs"] ?? new JObject());
            foreach (var item in docs.Properties()) {
                JObject docItem = JObject.FromObject(item.Value);
                if (docItem?["code"]?.ToString() != "0") {
                    failInfo.Add(new JObject {
                        ["documentID"] = docItem?["documentId"],
                        ["detail"] = docItem?["detail"]
                    });
                }
            }
            return PrintNotify.FailResponse(taskID, failInfo.ToString());
        }
    }
}
