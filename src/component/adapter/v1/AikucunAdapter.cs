/*
 * Adapts Aikucun print jobs, whose documents sit in data.customData alongside a parallel
 * senderInfo array. BuildPrintRequest turns one backend request into one or more printable bodies,
 * split by the platform's batch size read through DBUtil. HandleFailedDocument writes each
 * document the backend reports as failed to the omit-task store. InitCompareTask fills the shared
 * waybill map and the ordered waybill queue used for scan comparison, one entry per document, each
 * holding a copy of the request that carries only that document. Validate accepts every request.
 */
using print_helper.component.backend.bases;
using print_helper.component.utils;
using print_helper.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static print_helper.PrintServer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace print_helper.component.adapter.v1
{
    /// <summary>
    /// 爱库存适配器
    /// </summary>
    class AikucunAdapter : IPrintAdapter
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
            // Uses this class's own SplitDocumentV1 rather than the RequestTools one; the full
            // request argument is not consulted.
            return SplitDocumentV1(data, platform);
        }
        /// <summary>
        /// 组装打印请求的Data数据，其中包含面单所需的数据（根据分批配置切割报文）
        /// </summary>
        /// <param name="data">打印请求的基本格式，数据在 Data 字段中，对应 PDD reqJson</param>
        /// <param name="platform">当前处理的电商平台，用于读取分批配置</param>
        /// <returns></returns>
        public static List<JToken> SplitDocumentV1(JToken data, String platform)
        {
            List<JToken> tasksData = new List<JToken>();
            // Batch size comes from the per-platform key "splitConfig.<platform>"; Convert.ToInt16
            // throws if the stored value is not numeric or lies outside the short range.
            int splitSize = Convert.ToInt16( DBUtil.Get("splitConfig." + platform));
            // Missing customData or senderInfo nodes become empty lists, so a request without
            // senderInfo is never split.
            List<JToken> customDataTokens = data["customData"]?.ToList() ?? new List<JToken>();
            List<JToken> senderInfoTokens = data["senderInfo"]?.ToList() ?? new List<JToken>();
            // A split happens only when the size is positive and senderInfo has strictly more
            // entries than it: with splitSize 50, 50 entries pass through unchanged while 51 are
            // grouped.
            if (splitSize > 0 &&  senderInfoTokens.Count > splitSize)
            {
                List<List<JToken>> senderInfoLists = RequestTools.GetGroupLists(senderInfoTokens, splitSize);
                // Emptying the arrays on the original before copying keeps each Copy below from
                // duplicating the full lists; as a side effect the caller's data is left with
                // empty senderInfo and customData.
                data["senderInfo"] = new JArray();
                // customData is grouped with the same size, and group i of customData is paired
                // with group i of senderInfo by index in the loop.
                List<List<JToken>> customDataLists = RequestTools.GetGroupLists(customDataTokens, splitSize);
                data["customData"] = new JArray();
                for (int i =0;i< senderInfoLists.Count;i++)
                {
                    // Each batch starts as a deep copy of the remaining fields, so no two batches
                    // share tokens.
                    JToken copy = data.Copy();
                    // Suffixes are 1-based: requestID "R1" split into three batches gives "R1_1",
                    // "R1_2" and "R1_3"; a missing requestID gives just "_1".
                    copy["requestID"] = copy["requestID"]?.ToString() + "_"+(i+1).ToString();
                    copy["taskId"] = copy["taskId"]?.ToString() + "_" + (i + 1).ToString();
                    copy["senderInfo"] = Newtonsoft.Json.Linq.JToken.FromObject(senderInfoLists[i]);
                    copy["customData"] = Newtonsoft.Json.Linq.JToken.FromObject(customDataLists[i]);
                    tasksData.Add(copy);
                }
            }
            else
            {
                // The unsplit path returns the original token itself, not a copy.
                tasksData.Add(data);
            }
            return tasksData;
        }
        /// <summary>
        /// 处理请求发送给后台时返回的失败信息
        /// </summary>
        /// <param name="backendResponse">后台 message 接口返回的数据</param>
        /// <param name="data">当前组件接收到的后台原始请求中的 data 字段</param>
        /// <param name="printData">当前组件接收到的后台原始请求 base64 解码之后的原始报文</param>
        /// <param name="platform">当前组件所处理的电商平台</param>
        public void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken printData, String platform)
        {
            // Maps documentID to error message for the documents the backend reported as failed.
            var failedMap = backendResponse.GetFailedDocumentMap();

            // Documents are read from printData, the decoded raw request, not from data; a null
            // printData or an absent path yields no documents.
            var documents = printData?.SelectTokens("$.data.customData[*]")?.ToList() ?? new List<JToken>();
            foreach (var document in documents)
            {
                String documentId = document["documentID"]?.ToString() ?? String.Empty;
                // documentID is read directly on each customData entry; entries not in failedMap
                // leave errorMessage null and are skipped.
                failedMap.TryGetValue(documentId, out String? errorMessage);
                if (!String.IsNullOrEmpty(errorMessage))
                {
                    // One omit-task record per failed document; waybill and order numbers come
                    // from the document's nested data node, and printData is stored empty.
                    DBUtil.insertOmitTask(new TaskDocument()
                    {
                        platform = platform,
                        printer = printData["printer"]?.ToString() ?? String.Empty,
                        taskId = printData["taskId"]?.ToString() ?? String.Empty,
                        waybillNo = document["data"]?["waybillNo"]?.ToString() ?? String.Empty,
                        orderNo = document["data"]?["orderNo"]?.ToString() ?? String.Empty,
                        documentId = documentId,
                        errorMsg = errorMessage,
                        source = "平台组件",
                        printTime = DateTime.Now.ToString(),
                        status = "打印失败",
                        printData = ""
                    });
                }
            }
        }

        /// <summary>
        /// 初始化当前请求对应的扫描比面任务
        /// </summary>
        /// <param name="task">当前请求的任务包装对象，包含对应的 Task 对象，请求对象等信息</param>
        /// <param name="printDocumentMap">面单容器对象，将面单号和待比对面单文档数据的映射缓存在这里</param>
        /// <param name="waybillNoQueue">
        /// 面单号容器，将面单号按照顺序缓存到队列中
        /// 面单号必须严格按照面单解析出来的顺序缓存到这里，以达到顺序打印的目标
        /// </param>
        public virtual void InitCompareTask(PrintServer.PrintTaskData task,
                                    ConcurrentDictionary<String, TaskDocument> printDocumentMap, ConcurrentQueue<String> waybillNoQueue)
        {
            JToken request = task.request;
            var taskId = request?["taskId"]?.ToString() ?? String.Empty;

            // printData is a template: a deep copy of the whole request whose customData is
            // emptied here and refilled with one document per iteration below.
            JToken? printData = request?.Copy();
            printData.SelectToken("$.data.customData").Replace(new JArray());

            // 解析当前节点下所有的面单
            var documents = request?.SelectTokens("$.data.customData[*]")?.ToList() ?? new List<JToken>();
            // Queue order follows the order of customData in the request.
            foreach (var document in documents)
            {
                // Documents without data.waybillNo are only logged and get neither a map entry nor
                // a queue slot.
                String waybillNo = document?["data"]?["waybillNo"]?.ToString() ?? String.Empty;
                if (!String.IsNullOrEmpty(waybillNo))
                {
                    // Puts just this document into the template, so the serialized printData below
                    // is a full request that prints only this waybill.
                    printData["data"]["customData"] = new JArray()
                                                    {
                                                        document
                                                    };
                    // Entries start with status 漏单 and source 扫描模块; printData is serialized at
                    // once, so refilling the same template on the next iteration leaves this entry
                    // unchanged.
                    TaskDocument taskDocument = new TaskDocument()
                    {
                        printer = request?["printer"]?.ToString() ?? String.Empty,
                        platform = request?["platform"]?.ToString() ?? String.Empty,
                        taskId = taskId,
                        waybillNo = waybillNo,
                        documentId = document?["data"]?["documentID"]?.ToString() ?? String.Empty,
                        orderNo = document?["data"]?["orderNo"]?.ToString() ?? String.Empty,
                        printTime = DateTime.Now.ToString(),
                        status = "漏单",
                        source = "扫描模块",
                        printData = printData.ToString()
                    };
                    // TryAdd keeps the first entry when a waybill number repeats, yet the Enqueue
                    // below still appends the repeat, so the queue can hold a number twice.
                    printDocumentMap.TryAdd(waybillNo, taskDocument);

                    // 添加到面单号队列的队尾
                    waybillNoQueue.Enqueue(waybillNo);

                    Logger.Log("添加面单: " + waybillNo);
                }
                else
                {
                    // The log names the request's taskId so a document lacking a waybill number
                    // can be traced.
                    Logger.Log("未传入面单号: " + request?["taskId"]?.ToString());
                }
            }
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
            // No checks are made; every request passes with an empty message.
            message = String.Empty;
            return true;
        }
    }
}
