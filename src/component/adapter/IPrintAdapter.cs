using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.component.utils;
using XAct;

namespace print_helper.component.adapter;

/// <summary>
/// Adapts one platform's print task to what its component expects. Members with a body are defaults
/// that adapters may replace.
/// </summary>
public interface IPrintAdapter
{
    /// <summary>
    /// 解析打印文档请求, 其中一份完整的打印请求可能可以拆解为多份打印请求
    /// </summary>
    /// <param name="data">打印文档内容, 请求中的task属性</param>
    /// <param name="request">打印文档请求</param>
    /// <param name="platform">打印平台</param>
    /// <returns>所有打印请求,包括已重新构造的文档请求内容</returns>
    List<JToken> BuildPrintRequest(JToken data, JToken request, string platform);

    /// <summary>
    /// 校验部分打印文档内容合法性
    /// </summary>
    /// <param name="data">打印文档内容, 请求中的task属性</param>
    /// <param name="request">打印文档请求</param>
    /// <param name="message">校验失败提示</param>
    /// <returns>打印文档内容是否合法</returns>
    bool Validate(JToken data, JToken request, out string message);

    /// <summary>
    /// 在打印文档失败时处理失败文档
    /// </summary>
    /// <param name="backendResponse">打印文档响应</param>
    /// <param name="data">打印文档内容, 请求中的task属性</param>
    /// <param name="request">打印文档请求</param>
    /// <param name="platform">打印平台</param>
    void HandleFailedDocument(BackendResponse backendResponse, JToken data, JToken request, string platform)
    {
        RequestTools.HandleFailedDocument(backendResponse, data, request, platform);
    }

    /// <summary>
    /// The default implementation hands off to RequestTools, where the comparison structures for
    /// the task are filled.
    /// </summary>
    void InitCompareTask(PrintServer.PrintTaskData task, ConcurrentDictionary<string, TaskDocument> printDocumentMap,
        ConcurrentQueue<string> waybillNoQueue)
    {
        RequestTools.InitCompareTask(task, printDocumentMap, waybillNoQueue);
    }
}
