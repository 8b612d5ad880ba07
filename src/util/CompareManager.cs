using System.Collections.Concurrent;
using print_helper.component.utils;

namespace print_helper.util;

/// <summary>
/// 漏单检查: every waybill sent to a printer waits in print order until a scanner reads it; the
/// waybills printed before a scanned one and not scanned are missed. Also records each printed
/// waybill, so that one printed again within reperPrintTimeout is reported.
/// </summary>
public static class CompareManager
{
    private static readonly ConcurrentDictionary<string, TaskDocument> printDocumentMap = new ConcurrentDictionary<string, TaskDocument>();

    private static readonly ConcurrentQueue<string> waybillNoQueue = new ConcurrentQueue<string>();

    private static readonly object compareLock = new object();

    /// <summary>
    /// Called for every task sent to a printer.
    /// </summary>
    public static void AddCompareTask(PrintServer.PrintTaskData task)
    {
        ConcurrentDictionary<string, TaskDocument> documents = new ConcurrentDictionary<string, TaskDocument>();
        ConcurrentQueue<string> waybillNos = new ConcurrentQueue<string>();
        if (task.adapter != null)
        {
            task.adapter.InitCompareTask(task, documents, waybillNos);
        }
        else
        {
            RequestTools.InitCompareTask(task, documents, waybillNos);
        }

        bool omitNone = "omitNone".Equals(DBUtil.GetValue("omitNone", "omitSetting"));
        lock (compareLock)
        {
            foreach (string waybillNo in waybillNos)
            {
                if (!documents.TryGetValue(waybillNo, out TaskDocument document))
                {
                    continue;
                }
                var repeatPrints = DBUtil.getRepeatPrint(waybillNo);
                if (repeatPrints.Count > 0)
                {
                    Logger.Log(LogType.ALL, $"面单重复打印: {waybillNo}, 上次打印时间: {repeatPrints[0].printTime}, 打印机: {repeatPrints[0].printer}");
                }
                else
                {
                    DBUtil.insertWaybillRecord(waybillNo, document.printer, document.documentId, document.orderNo, document.platform, document.taskId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                if (!omitNone)
                {
                    printDocumentMap[waybillNo] = document;
                    waybillNoQueue.Enqueue(waybillNo);
                }
            }
        }
    }

    /// <summary>
    /// Called for every code a scanner reads.
    /// </summary>
    public static void compareTask(string scannedCode)
    {
        Logger.Log("扫描面单: " + scannedCode);
        lock (compareLock)
        {
            if (printDocumentMap.ContainsKey(scannedCode))
            {
                bool omitStop = "omitStop".Equals(DBUtil.GetValue("omitNone", "omitSetting"));
                while (waybillNoQueue.TryDequeue(out string waybillNo) && waybillNo != scannedCode)
                {
                    if (printDocumentMap.TryRemove(waybillNo, out TaskDocument document))
                    {
                        DBUtil.AddOmitTaskAction(document);
                        if (omitStop)
                        {
                            DBUtil.AddOmitStopTaskAction(document);
                        }
                        Logger.Log(LogType.ALL, $"漏单: {waybillNo}, 打印机: {document.printer}, 平台: {document.platform}");
                    }
                }
                printDocumentMap.TryRemove(scannedCode, out _);
            }
            DBUtil.RemoveOmitTaskAction(new TaskDocument { waybillNo = scannedCode });
        }
    }

    /// <summary>
    /// Sends a recorded document again and marks it 重打中; returns the error of a failed resend,
    /// or "" when it was sent.
    /// </summary>
    public static string Reprint(TaskDocument document)
    {
        string message;
        try
        {
            message = PrintServer.GetInstance().Reprint(document);
        }
        catch (Exception ex)
        {
            message = ex.Message;
        }
        if (string.IsNullOrEmpty(message))
        {
            DBUtil.updateOmitTaskStatus(document.waybillNo, "重打中");
        }
        else
        {
            Logger.Log(LogType.ALL, $"重打失败: {document.waybillNo}, {message}");
        }
        return message;
    }
}
