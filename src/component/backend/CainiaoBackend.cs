using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;

namespace print_helper.component.backend;

internal class CainiaoBackend : WebsocketBackend
{
    public override string Code => "cainiao";
    public override string Name => "菜鸟";

    public CainiaoBackend(BackendStateChangeListener stateChangeListener)
        : base("ws://127.0.0.1:13528", stateChangeListener)
    {
    }

    /// <summary>
    /// A preview task's result notice carries the preview's address: previewURL, or previewImage
    /// with the image addresses.
    /// </summary>
    protected override PreviewResponse ParsePreview(JObject data)
    {
        JToken previewURL = data["previewURL"];
        // A single previewURL wins over the previewImage list; when both are missing, urls is null
        // and the notice is skipped.
        JToken[] urls = previewURL != null ? new[] { previewURL } : (data["previewImage"] as JArray)?.ToArray();
        if (data["cmd"]?.ToString() != "notifyPrintResult" || urls == null || urls.Length == 0)
        {
            return PreviewResponse.SkipResponse();
        }
        // Only taskStatus "printed" counts as a successful preview; every other status is reported
        // as failed.
        return new PreviewResponse
        {
            TaskID = data["taskID"]?.ToString(),
            Status = "printed".Equals(data["taskStatus"]?.ToString()) ? "success" : "failed",
            PreviewUrl = urls,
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
        if (taskStatus == "failed")
        {
            var failedDocuments = new JArray();
            foreach (var printStatus in (data["printStatus"] as JArray) ?? new JArray())
            {
                if ("failed".Equals(printStatus?["status"]?.ToString()))
                {
                    // Keeps only the failed documents, as {documentID, detail}, with detail
                    // falling back to msg. For example, A failed with msg "x" and B succeeded give
                    // [{"documentID":"A","detail":"x"}].
                    failedDocuments.Add(new JObject { ["documentID"] = printStatus["documentID"], ["detail"] = printStatus["detail"] ?? printStatus["msg"] });
                }
            }
            return PrintNotify.FailResponse(taskID, failedDocuments.ToString());
        }
        if (taskStatus == "printed")
        {
            return PrintNotify.SuccessResponse(taskID);
        }
        // Statuses other than failed and printed are skipped, so no outcome is reported for them.
        return PrintNotify.SkipResponse();
    }
}
