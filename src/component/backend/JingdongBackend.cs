/*
 * Adapts a print component whose messages are keyed by key rather than requestID. Results are read
 * only from the direct reply to a print request, so SupportNotify is false and ParsePrintNotify
 * always skips. Preview replies are recognised by code 8 and carry a base64 image, which is
 * wrapped into a data URL. The request key serves as both request and task identifier.
 */
using System;
using print_helper.util;
using System.Linq;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using System.Collections.Concurrent;

namespace print_helper.component.backend
{
    internal class JingdongBackend : WebsocketBackend
    {
        public override string Code => "jingdong";
        public override string Name => "京东";

        public JingdongBackend(BackendStateChangeListener stateChangeListener)
            : base("ws://127.0.0.1:9113", stateChangeListener) { }

        protected override PreviewResponse ParsePreview(JObject data)
        {
            string code = data["code"]?.ToString();
            JToken detailInfo = data["detailinfo"] ?? new JObject();
            // Previews are accepted only for code 8; every other message is skipped here.
            if (!"8".Equals(code) || detailInfo.Type == JTokenType.None)
            {
                return PreviewResponse.SkipResponse();
            }
            string status = data["status"]?.ToString();
            // Status 500 maps to success and any other value to failed. The raw base64 from
            // detailinfo.imgdata is prefixed to form a one-element data URL array, and a missing
            // imgdata leaves only the prefix.
            return new PreviewResponse
            {
                TaskID = data["key"]?.ToString(),
                Status = "500".Equals(status) ? "success" : "failed",
                PreviewUrl = new JToken[] { $"data:image/Jpeg;base64,{detailInfo["imgdata"]?.ToString()}" }
            };
        }

        protected override PrintRequest ParsePrintRequest(JToken data)
        {
            string requestID = data["key"].ToString();
            return new PrintRequest
            {
                RequestID = requestID,
                TaskID = requestID,
                DocumentCount = Math.Max(data.SelectTokens("$.parameters.printData[*]").Count(), data.SelectTokens("$.parameters.contents[*]").Count()),
            };
        }

        protected override PrintResponse ParseResponse(JToken data)
        {
            try
            {
                var status = data["status"]?.ToString() ?? string.Empty;
                var _detail = data["detailinfo"]?["info"]?.ToString() ?? string.Empty;
                return new PrintResponse
                {
                    RequestID = data["key"]?.ToString() ?? string.Empty,
                    Success = "500".Equals(status),
                    Message = "500".Equals(status) ? "" : new JArray(new JObject { ["documentID"] = "", ["detail"] = _detail }).ToString(),
                    Skip = false,
                };
            } catch (Exception e)
            {
                Logger.Log(LogType.FILE, "京东组件解析报错" + data.ToString());
                Logger.Log(LogType.FILE, e.Message);
            }
            return new PrintResponse { };
        }

        protected override bool SupportNotify => false;

        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            return PrintNotify.SkipResponse(); ;
        }
    }
}
