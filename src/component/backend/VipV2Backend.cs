/*
 * Adapts a second traceId-keyed component on the same port as VipBackend but without its path. In
 * the request, traceId sits under task, and the document count comes from
 * task.printParamDTO.printDatas. Failures are reported as plain text lines rather than a JSON
 * array. Notify messages are always skipped, since SupportNotify is false.
 */
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using static print_helper.component.backend.bases.WebsocketBackend;

namespace print_helper.component.backend
{
    internal class VipV2Backend : WebsocketBackend
    {
        public override string Code => "vipv2";
        public override string Name => "唯品会";

        public VipV2Backend(BackendStateChangeListener stateChangeListener)
            : base("ws://127.0.0.1:12233", stateChangeListener) { }

        protected override PrintRequest ParsePrintRequest(JToken data)
        {
            return new PrintRequest
            {
                RequestID = data["task"]["traceId"].ToString(),
                TaskID = data["task"]?["traceId"]?.ToString() ?? string.Empty,
                DocumentCount = data.SelectTokens("$.task.printParamDTO.printDatas[*]").Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data)
        {

            string code = data["code"]?.ToString() ?? string.Empty;
            StringBuilder detailStr = new StringBuilder();
            if (!"200".Equals(code))
            {
                foreach (var detail in (data["details"]?.ToArray() ?? new JToken[0]))
                {
                    // Only details whose result is fail are included, each serialized whole on its
                    // own line.
                    if ("fail".Equals(detail["result"]?.ToString()))
                    {
                        detailStr.Append(detail.ToString()).AppendLine();
                    }
                }
                // If no detail qualified, msg is used, or a fixed fallback text when msg is
                // absent. On code 200 the message stays empty.
                if (string.IsNullOrWhiteSpace(detailStr.ToString()))
                {
                    detailStr.Append(data["msg"]?.ToString() ?? "未知原因，请查询组件日志");
                }
            }
            return new PrintResponse
            {
                RequestID = data["traceId"].ToString(),
                Success = "200".Equals(code),
                Message = detailStr.ToString(),
                Skip = false
            };
        }

        protected override bool SupportNotify => false;

        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            // The skip is built directly by setting Skip rather than through the SkipResponse
            // factory.
            return new PrintNotify
            {
                Skip = true,
            };
        }
    }
}
