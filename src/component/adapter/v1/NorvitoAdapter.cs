using print_helper.component.backend.bases;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace print_helper.component.adapter.v1
{
    /// <summary>
    /// 惠速适配器
    /// </summary>
    class NorvitoAdapter : IPrintAdapter
    {
        /// <summary>
        /// 将后台下发的打印请求转换成可打印的请求报文对象列表
        /// 返回的对象列表交给打印组件底层打印
        /// </summary>
        /// <param name="data">后台下发的打印请求中的 data 节点</param>
        /// <param name="request">后台下发的打印请求</param>
        /// <param name="platform">当前处理的电商平台</param>
        public List<JToken> BuildPrintRequest(JToken data, JToken request, String platform)
        {
            // Printer and task ID are copied into data itself, so the caller's token changes; note
            // the key is renamed from "taskId" to "taskID".
            data["printer"] = request["printer"];
            data["taskID"] = request["taskId"];
            // Norvito jobs are never split, whatever the batch-size config says.
            return new List<JToken>() { data };
        }

        /// <summary>
        /// 处理请求发送给后台时返回的失败信息
        /// </summary>
        /// <param name="backendResponse">后台 message 接口返回的数据</param>
        /// <param name="data">当前组件接收到的后台原始请求中的 data 字段</param>
        /// <param name="request">当前组件接收到的后台原始请求 base64 解码之后的原始报文</param>
        /// <param name="platform">当前组件所处理的电商平台</param>
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken request, String platform)
        {
        }

        /// <summary>
        /// 检查组件接收到的后台原始请求中的 data 是否满足要求
        /// </summary>
        /// <param name="data">组件接收到的后台原始请求中的 data 字段</param>
        /// <param name="request">组件接收到的后台原始请求 base64 解码之后的原始报文</param>
        /// <param name="message">若校验不通过则该参数包含对应的失败信息</param>
        /// <returns>符合要求返回 true，不符合返回 false</returns>
        public bool Validate(JToken data, JToken request, out string message)
        {
            message = String.Empty;

            try
            {
                // Width and height must fit in a 16-bit signed integer; a missing, non-numeric or
                // out-of-range value throws and is reported as invalid.
                short width = Convert.ToInt16(data["width"]);
                short height = Convert.ToInt16(data["height"]);
                if (width <= 0 || height <= 0)
                {
                    message = "invalid width/height";
                    return false;
                }
            }
            catch (Exception)
            {
                message = "invalid width/height";
                return false;
            }

            // An absent or empty documents array fails validation, so an empty job is never
            // printed.
            List<JToken>? documents = data["documents"]?.ToList();
            if (documents == null || documents.Count == 0)
            {
                message = "no documents node";
                return false;
            }
            foreach (JToken document in documents)
            {
                // Each document needs at least one content entry, and validation stops at the
                // first failure.
                List<JToken>? content = document["contents"]?.ToList();
                if (content == null || content.Count == 0)
                {
                    message = "no contents node";
                    return false;
                }
                foreach (JToken? c in content)
                {
                    // 每个文档中加密的 PDF 不能为空
                    if (String.IsNullOrEmpty(c["encryptedData"]?.ToString()))
                    {
                        message = "no encryptedData node";
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
