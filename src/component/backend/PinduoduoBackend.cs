/*
 * Adapts a print component whose result notices use cmd PrintResultNotify for both previews and
 * final task status. The endpoint is chosen once, at construction, from a stored setting. Preview
 * status and notify outcome are both derived from taskStatus. Failures are reported as a JSON
 * array in which each failed document's msg and detail are combined into one text.
 */
using print_helper.util;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using System.Collections.Concurrent;
using System;

namespace print_helper.component.backend
{
    internal class PinduoduoBackend : WebsocketBackend
    {
        public override string Code => "pinduoduo";
        public override string Name => "拼多多";

        /// <summary>
        /// The stored value is converted with Convert.ToInt32. Only a value of 1 selects the wss
        /// endpoint, and any other number selects the plain ws one; the choice then stays fixed for
        /// the life of the instance.
        /// </summary>
        public PinduoduoBackend(BackendStateChangeListener stateChangeListener)
            : base(Convert.ToInt32(DBUtil.Get("useWssUrl.pinduoduo")) == 1
            ? "wss://127.0.0.1:18653"
            : "ws://127.0.0.1:5000",
                  stateChangeListener)
        {
        }

        protected override PreviewResponse ParsePreview(JObject data)
        {
            string cmd = data["cmd"]?.ToString() ?? string.Empty;
            string previewURL = data["previewURL"]?.ToString() ?? string.Empty;
            // Previews require cmd PrintResultNotify and a non-blank previewURL. Here previewURL
            // is a single URL used as-is, not a JSON array.
            if (!"PrintResultNotify".Equals(cmd) || string.IsNullOrWhiteSpace(previewURL))
            {
                return PreviewResponse.SkipResponse();
            }
            string taskStatus = data["taskStatus"]?.ToString();
            return new PreviewResponse
            {
                TaskID = data["taskID"]?.ToString(),
                Status = "printed".Equals(taskStatus) ? "success" : "failed",
                PreviewUrl = new JToken[] { previewURL }
            };
        }

        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            // cmd, taskID and taskStatus are read without null-conditional access, so each is
            // expected on every message that reaches this method.
            if (data["cmd"].ToString() != "PrintResultNotify")
            {
                return PrintNotify.SkipResponse();
            }
            string taskID = data["taskID"].ToString();
            string taskStatus = data["taskStatus"].ToString();

            if (taskStatus == "failed")
            {
                JArray failedDocuments = new JArray();
                // A missing printStatus is replaced with an empty array, so a failed task without
                // details yields the string of an empty array.
                foreach (var printStatus in (data?["printStatus"] as JArray) ?? new JArray())
                {
                    //筛选失败的信息
                    if ("failed".Equals(printStatus?["status"]?.ToString()))
                    {
                        // Both fields are kept in one text. For example, msg X with no detail
                        // gives "msg: X, detail: ".
                        failedDocuments.Add(new JObject { ["documentID"] = printStatus?["documentID"], ["detail"] = $"msg: {printStatus?["msg"]?.ToString() ?? string.Empty}, detail: {printStatus?["detail"]?.ToString() ?? string.Empty}" });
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
