/*
 * Adapts one print component's websocket messages to the shared WebsocketBackend contract. The
 * base class is given a fixed local endpoint, and the overrides turn incoming JSON into
 * PreviewResponse, PrintRequest, PrintResponse and PrintNotify objects. Preview images and final
 * task results both arrive on messages whose cmd is notifyPrintResult, while the acknowledgement
 * of a submitted job carries cmd print. Messages that fit none of these are marked to be skipped.
 * Failure details are flattened into a JSON array of documentID/detail pairs, serialized as a
 * string.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using static print_helper.component.backend.bases.WebsocketBackend;

namespace print_helper.component.backend
{
    class DoudianBackend : WebsocketBackend
    {
        public override string Code => "doudian";
        public override string Name => "抖店";

        /// <summary>
        /// The listener is passed unchanged to the base constructor together with the plain ws
        /// endpoint.
        /// </summary>
        public DoudianBackend(BackendStateChangeListener stateChangeListener)
            : base("ws://127.0.0.1:13888", stateChangeListener) { }


        protected override PreviewResponse ParsePreview(JObject data)
        {
            string cmd = data["cmd"]?.ToString();
            string previewImage = data["previewImage"]?.ToString();
            // A preview is produced only when the message is a notifyPrintResult and also has a
            // non-blank previewImage. Every other message, including a result notice without an
            // image, is skipped here.
            if (!"notifyPrintResult".Equals(cmd) || string.IsNullOrWhiteSpace(previewImage))
            {
                return PreviewResponse.SkipResponse();
            }
            // previewImage holds a JSON array encoded as a string, so it is parsed again and each
            // element becomes one preview URL. A missing status defaults to success.
            return new PreviewResponse { 
                TaskID = data["taskID"]?.ToString(), 
                Status = data["status"]?.ToString() ?? "success",
                PreviewUrl = JArray.Parse(previewImage)?.ToArray() ?? new JToken[0],
            };
        }

        protected override PrintRequest ParsePrintRequest(JToken data)
        {
            return new PrintRequest
            {
                RequestID = data["requestID"].ToString(),
                TaskID = data["task"]["taskID"].ToString(),
                DocumentCount = data.SelectTokens("$.task.documents[*]").Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data)
        {
            string status = data["status"]?.ToString() ?? string.Empty;
            return new PrintResponse
            {
                RequestID = data["requestID"]?.ToString() ?? string.Empty,
                Success = "success".Equals(status),
                Message = "success".Equals(status) ? "" : status,
                Skip = !"print".Equals(data["cmd"]?.ToString()),
            };
        }

        protected override PrintNotify ParsePrintNotify(JToken notify)
        {
            if (notify["cmd"]?.ToString() != "notifyPrintResult")
            {
                return PrintNotify.SkipResponse();
            }
            string taskID = notify["taskID"]?.ToString();
            string taskStatus = notify["taskStatus"]?.ToString();

            // Only the task-level status decides the outcome: failed collects per-document
            // failures, printed reports success, and any other value is skipped.
            if (taskStatus == "failed")
            {
                var failedDocuments = new JArray();
                foreach (var printStatus in notify?["printStatus"] as JArray)
                {
                    //筛选失败的信息
                    if ("failed".Equals(printStatus["status"]?.ToString()))
                    {
                        // The detail falls back to msg when detail is absent, so either field
                        // shape reaches the caller in the same documentID/detail form.
                        failedDocuments.Add(new JObject { ["documentID"] = printStatus?["documentID"], ["detail"] = printStatus?["detail"] ?? printStatus?["msg"] });
                    }
                }
                return PrintNotify.FailResponse(taskID, failedDocuments.ToString());
            }
            else if (taskStatus == "printed")
            {
                return PrintNotify.SuccessResponse(taskID);
            }
            return PrintNotify.SkipResponse();
        }
    }
}
