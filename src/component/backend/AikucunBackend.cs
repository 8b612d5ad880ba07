using System.Configuration;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;

namespace print_helper.component.backend;

/// <summary>
/// The 爱库存 component takes the SendPdfToPrint request AikucunAdapter builds, keyed by requestId
/// and taskId, and its reply is the final result.
/// </summary>
internal class AikucunBackend : WebsocketBackend
{
    public override string Code => "aikucun";
    public override string Name => "爱库存";

    public AikucunBackend(BackendStateChangeListener stateChangeListener)
        : base(ConfigurationManager.AppSettings["componentUrl.aikucun"] ?? "ws://127.0.0.1:23826", stateChangeListener)
    {
    }

    protected override bool SupportNotify => false;

    protected override PrintRequest ParsePrintRequest(JToken data)
    {
        // DocumentCount is the number of senderInfo entries but never below 1, so a request
        // without them still counts as one document.
        return new PrintRequest
        {
            RequestID = data["requestId"]?.ToString() ?? string.Empty,
            TaskID = data["taskId"]?.ToString() ?? string.Empty,
            DocumentCount = Math.Max(data.SelectTokens("$.senderInfo[*]").Count(), 1)
        };
    }

    protected override PrintResponse ParseResponse(JToken data)
    {
        if (!"SendPdfToPrint".Equals(data["esubrc"]?.ToString()))
        {
            // Messages for other subcommands carry no print result and are skipped.
            return PrintResponse.SkipResponse();
        }
        string requestID = data["requestId"]?.ToString() ?? string.Empty;
        if ("success".Equals(data["status"]?.ToString()))
        {
            return PrintResponse.SuccessResponse(requestID);
        }
        // Without msg the reason is formatError filled with this Name, giving "爱库存打印失败,请查看组件日志".
        return PrintResponse.FailResponse(requestID, data["msg"]?.ToString() ?? string.Format(RequestTools.formatError, Name));
    }
}
