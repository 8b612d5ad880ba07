/*
 * Adapts a print component keyed by traceId that reports results only in its direct reply to a
 * print request, so SupportNotify is false. Documents are counted from printParamDTO.printDatas. A
 * reply code other than 200 becomes a failure message, either plain text or the usual JSON array
 * of failed documents.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;

namespace print_helper.component.backend
{
    internal class VipBackend : WebsocketBackend
    {
        public override string Code => "vip";
        public override string Name => "唯品会";

        public VipBackend(BackendStateChangeListener stateChangeListener)
            : base("ws://127.0.0.1:12233/print", stateChangeListener) { }

        protected override PrintRequest ParsePrintRequest(JToken data)
        {

            return new PrintRequest
            {
                RequestID = data["traceId"].ToString(),
                TaskID = data["traceId"]?.ToString() ?? string.Empty,
                DocumentCount = data.SelectTokens("$.printParamDTO.printDatas[*]").Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data)
        {

            string code = data["code"]?.ToString() ?? string.Empty;
            string requestID = data["traceId"]?.ToString() ?? string.Empty;
            // Any code other than 200, including a missing code, is treated as a failure.
            if (!"200".Equals(code))
            {
                JToken[] details = data["details"]?.ToArray() ?? new JToken[0];
                // With no details list there is nothing per-document to report. The result text is
                // used instead, or the shared error template formatted with Name when result is
                // absent.
                if (details.Length == 0)
                {
                    return PrintResponse.FailResponse(requestID, data["result"]?.ToString() ?? string.Format(RequestTools.formatError, Name));
                }
                var failedDocuments = new JArray();
                foreach (var detail in details)
                {
                    //筛选失败的信息
                    if (!"success".Equals(detail["status"]?.ToString()))
                    {
                        failedDocuments.Add(new JObject { ["documentID"] = detail?["printId"], ["detail"] = detail?["result"] ?? detail?["msg"] });
                    }
                }
                return PrintResponse.FailResponse(requestID, failedDocuments.ToString());
            }
            return PrintResponse.SuccessResponse(requestID);
        }

        protected override bool SupportNotify => false;

        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            return PrintNotify.SkipResponse();
        }
    }
}
