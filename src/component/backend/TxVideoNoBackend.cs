/*
 * Adapts a print component that answers each print request with a per-item results list, so
 * SupportNotify is false and notify parsing always skips. The requestID serves as both request and
 * task identifier, and the document count is the size of taskList.
 */
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using System;

namespace print_helper.component.backend
{
    internal class TxVideoNoBackend : WebsocketBackend
    {
        public override string Code => "txsph";
        public override string Name => "腾讯视频号";

        public TxVideoNoBackend(BackendStateChangeListener stateChangeListener)
            : base("ws://127.0.0.1:12705", stateChangeListener) { }

        protected override PrintRequest ParsePrintRequest(JToken data)
        {
            return new PrintRequest
            {
                RequestID = data["requestID"].ToString(),
                TaskID = data["requestID"].ToString(),
                DocumentCount = data["taskList"].Count()
            };
        }

        protected override PrintResponse ParseResponse(JToken data)
        {
            string requestID = data["requestID"]?.ToString();
            var failedDocuments = new JArray();

            // Each result whose success field does not convert to true is collected. A missing
            // success value converts to false, so such an item counts as failed.
            foreach (var item in (data?["results"]?.ToList() ?? new List<JToken>()))
            {
                //筛选失败的信息
                if (!Convert.ToBoolean(item?["success"]?.ToString()))
                {
                    failedDocuments.Add(new JObject { ["documentID"] = item?["taskID"], ["detail"] = item?["failureReason"] });
                }
            }
            return new PrintResponse
            {
                RequestID = requestID,
                Success = failedDocuments.Count == 0,
                Message = failedDocuments.ToString(),
                Skip = string.IsNullOrEmpty(requestID),
            };
        }

        protected override bool SupportNotify => false;

        protected override PrintNotify ParsePrintNotify(JToken data)
        {
            return PrintNotify.SkipResponse();
        }
    }
}
