/*
 * Wraps a task unchanged in a version 1.0 print command and returns the requests that
 * RequestTools.SplitDocumentV1 makes from it; Validate accepts every task.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using System;
using System.Collections.Generic;

namespace print_helper.component.adapter.v2
{
    class YouzanAdapter : IPrintAdapter
    {
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken request, string platform)
        {
        }

        /// <summary>
        /// This is the same envelope the other 1.0 adapters use: cmd, version, requestID and the
        /// task itself, with no ISV fields.
        /// </summary>
        public List<JToken> BuildPrintRequest(JToken data, JToken request, string platform)
        {
            return RequestTools.SplitDocumentV1(new JObject
            {
                ["cmd"] = "print",
                ["version"] = "1.0",
                ["requestID"] = $"{DateTime.UtcNow.Ticks}{new Random().Next(1, 1000)}",
                ["task"] = data
            }, platform);
        }

        public bool Validate(JToken data, JToken request, out string message)
        {
            message = string.Empty;
            return true;
        }
    }
}
