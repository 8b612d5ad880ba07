/*
 * Adapts Cainiao cloud-stack print jobs, whose documents live under data.task.documents with
 * waybill and order numbers directly on each document. Batching is handed to
 * RequestTools.SplitDocumentV1 with the platform name. HandleFailedDocument records
 * backend-reported failures to the omit-task store, and InitCompareTask works on the task node to
 * fill the shared waybill map and ordered queue, skipping a waybill equal to the queue's current
 * tail. Validate accepts every request.
 */
using print_helper.component.backend.bases;
using print_helper.component.utils;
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
using print_helper.util;

namespace print_helper.component.adapter.v1
{
    /// <summary>
    /// 菜鸟云栈适配器
    /// </summary>
    class CainiaoAdapter : IPrintAdapter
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
            // Split rules live in RequestTools; only the data node and platform are passed on.
            return RequestTools.SplitDocumentV1(data,platform);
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

            // Documents come from the decoded raw request at data.task.documents, not from the
            // data argument.
            var documents = printData.SelectTokens("$.data.task.documents[*]").ToList();
            foreach (var document in documents)
            {
                String documentId = document["documentID"]?.ToString() ?? String.Empty;
                // Documents missing from failedMap leave errorMessage null and produce no record.
                failedMap.TryGetValue(documentId, out String? errorMessage);
                if (!String.IsNullOrEmpty(errorMessage))
                {
                    // One omit-task record per failed document, with status 打印失败, source 平台组件 and
                    // an empty printData.
                    DBUtil.insertOmitTask(new TaskDocument()
                    {
                        platform = platform,
                        printer = printData["printer"]?.ToString() ?? String.Empty,
                        taskId = printData["taskId"]?.ToString() ?? String.Empty,
                        waybillNo = document["waybillNo"]?.ToString() ?? String.Empty,
                        orderNo = document["orderNo"]?.ToString() ?? String.Empty,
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
            JToken data = task.data;
            // Works on the task node inside task.data rather than the full request, so printer,
            // taskID and documents are all read from that node.
            data = data?["task"];

            var taskId = data?["taskID"]?.ToString() ?? String.Empty;

            JToken? printData = data?.Copy();
            // The template is a deep copy of the task node only, with documents emptied, so each
            // stored printData is a task node rather than a whole request.
            printData?.SelectToken("$.documents")?.Replace(new JArray());

            // 解析当前节点下所有的面单
            var documents = data?.SelectTokens("$.documents[*]")?.ToList() ?? new List<JToken>();
            // Queue order follows the order of documents in the task node.
            foreach (var document in documents)
            {
                String waybillNo = document?["waybillNo"]?.ToString() ?? String.Empty;
                if (!String.IsNullOrEmpty(waybillNo))
                {
                    // Puts just this document into the template so the serialized printData prints
                    // only this waybill.
                    printData["documents"] = new JArray()
                                                    {
                                                        document
                                                    };
                    // platform is the only field taken from task.request; printData is serialized
                    // immediately, so the template's reuse on the next iteration does not change
                    // this entry.
                    TaskDocument taskDocument = new TaskDocument()
                    {
                        printer = data?["printer"]?.ToString() ?? String.Empty,
                        platform = task.request["platform"]?.ToString() ?? String.Empty,
                        taskId = taskId,
                        waybillNo = waybillNo,
                        documentId = document?["documentID"]?.ToString() ?? String.Empty,
                        orderNo = document?["orderNo"]?.ToString() ?? String.Empty,
                        printTime = DateTime.Now.ToString(),
                        status = "漏单",
                        source = "扫描模块",
                        printData = printData.ToString()
                    };
                    // TryAdd keeps the first entry when a waybill number repeats.
                    printDocumentMap.TryAdd(waybillNo, taskDocument);

                    // 添加到面单号队列的队尾
                    string? peekWaybillNo = waybillNoQueue.LastOrDefault();
                    if (peekWaybillNo != waybillNo)
                    {
                        waybillNoQueue.Enqueue(waybillNo);
                    }
                    Logger.Log("添加面单: " + waybillNo);
                }
                else
                {
                    Logger.Log("未传入面单号: " + data?["taskId"]?.ToString());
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
            message = String.Empty;
            return true;
        }
    }
}
