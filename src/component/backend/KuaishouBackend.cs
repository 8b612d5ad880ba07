/*
 * Adapts a print component that reports job results asynchronously through notifyPrintResult
 * messages, while its preview images arrive on messages whose cmd is print. A task status of wrong
 * is reported as plain error text. A status of failed or partPrinted is reported as a JSON array
 * of the documents that failed, and printed is reported as success.
 */
using System.Linq;
using print_helper.util;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;

namespace print_helper.component.backend
{
    internal class KuaishouBackend : WebsocketBackend
    {
        public override string Code => "kuaishou";
        public override string Name => "快手";

        public KuaishouBackend(BackendStateChangeListener stateChangeListener)
            : base("ws://127.0.0.1:16888/ks/printer", stateChangeListener) { }

        protected override PreviewResponse ParsePreview(JObject data)
        {
            string cmd = data["cmd"]?.ToString() ?? string.Empty;
            string previewImage = data["previewImage"]?.ToString() ?? string.Empty;
            // Previews are taken from print messages, not result notices. Both that cmd and a
            // non-blank previewImage string are required.
            if (!"print".Equals(cmd) || string.IsNullOrWhiteSpace(previewImage))
            {
                return PreviewResponse.SkipResponse();
            }
            return new PreviewResponse
            {
                TaskID = data["taskID"]?.ToString(),
                Status = data["status"]?.ToString() ?? "success",
                PreviewUrl = JArray.Parse(previewImage)?.ToArray() ?? new JToken[0],
            };
        }


        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            if (data["cmd"]?.ToString() != "notifyPrintResult")
            {
                return PrintNotify.SkipResponse();
            }
            string taskID = data["taskID"]?.ToString();
            string taskStatus = data["taskStatus"]?.ToString();
            // A wrong status is a whole-task error rather than a set of per-document failures, so
            // the message is plain text. It is msg when present, otherwise the shared RequestTools
            // error template formatted with this backend's Name.
            if(taskStatus == "wrong")
            {
                string ErrorMsg = (data != null ? data["msg"]?.ToString() : null) ?? string.Format(RequestTools.formatError, Name);
                return PrintNotify.FailResponse(taskID, ErrorMsg);
            }
            else if (taskStatus == "failed" || taskStatus == "partPrinted")
            {
                var failedDocuments = new JArray();
                foreach (var printStatus in (data?["printStatus"] as JArray))
                {
                    //筛选失败的信息
                    if ("failed".Equals(printStatus?["status"]?.ToString()))
                    {
                        failedDocuments.Add(new JObject { ["documentID"] = printStatus?["documentID"], ["detail"] = printStatus?["detail"] });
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
