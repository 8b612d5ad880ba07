/*
 * Reads a TSPL label printer's status over USB and reports it as text to the main page log, the
 * log file and speech. getPrinterStatus creates a printer handle, opens the USB port, queries the
 * status and turns each set bit into a message through statusErrorMap. If the query fails, it
 * looks up the return code in resultErrorMap instead. After creation succeeds, the handle is
 * destroyed on both exit paths, and the port is closed once it was opened.
 */
using System;
using System.Collections.Concurrent;
using System.Text;

namespace print_helper.util;

internal class K180Helper
{
    /// <summary>
    /// Return codes of the tspl_dll calls mapped to messages; filled once in the static constructor
    /// and only read afterwards.
    /// </summary>
    private static readonly ConcurrentDictionary<int, String> resultErrorMap;
    /// <summary>
    /// Keyed by single-bit values of the status byte, 0x01 through 0x80.
    /// </summary>
    private static readonly ConcurrentDictionary<int, String> statusErrorMap;

    static K180Helper()
    {
        resultErrorMap = new ConcurrentDictionary<int, string>();
        statusErrorMap = new ConcurrentDictionary<int, string>();

        resultErrorMap.TryAdd(-1, "无效的参数");
        resultErrorMap.TryAdd(-2, "内存不足");
        resultErrorMap.TryAdd(-3, "该机型不支持此功能");
        resultErrorMap.TryAdd(-6, "句柄无效");
        resultErrorMap.TryAdd(-309, "端口未打开");
        resultErrorMap.TryAdd(-321, "写入数据失败");
        resultErrorMap.TryAdd(-322, "写入数据超时");
        resultErrorMap.TryAdd(-332, "未知异常");

        statusErrorMap.TryAdd(0x01, "打印头被打开");
        statusErrorMap.TryAdd(0x02, "卡纸");
        statusErrorMap.TryAdd(0x04, "缺纸");
        statusErrorMap.TryAdd(0x08, "缺碳带");
        statusErrorMap.TryAdd(0x10, "打印暂停");
        statusErrorMap.TryAdd(0x20, "打印中");
        statusErrorMap.TryAdd(0x40, "上盖打开");
        statusErrorMap.TryAdd(0x80, "其它错误");
    }

    public static void getPrinterStatus()
    {
        int ret = 0;
        // FormatError writes into this fixed 512-byte buffer; the whole buffer is decoded with the
        // system default code page, so unused zero bytes remain in the string.
        byte[] error_msg = new byte[512];
        tspl_dll tsplPrinter = new tspl_dll();

        // CREATOR
        ret = tspl_dll.PrinterCreator(ref tsplPrinter.printer, "R42");
        if (ret != 0)
        {
            ret = tspl_dll.FormatError(ret, 1, error_msg, 0, 512);
            print_helper.page.MainPage.MainPageState.GetInstance().AddLog(Encoding.Default.GetString(error_msg));
            Logger.Log(Encoding.Default.GetString(error_msg));
            TTSHelper.Speek(Encoding.Default.GetString(error_msg));
            return;
        }

        // 打开
        if ((ret = tspl_dll.PortOpen(tsplPrinter.printer, "USB")) != 0)
        {
            string msg = "请检查设备是否开启并且已连接";
            tspl_dll.PrinterDestroy(tsplPrinter.printer);
            print_helper.page.MainPage.MainPageState.GetInstance().AddLog(msg);
            Logger.Log(msg);
            TTSHelper.Speek(msg);
            return;
        }


        int status = 0;
        string statusError = "";

        ret = tspl_dll.TSPL_GetPrinterStatus(tsplPrinter.printer, ref status);
        if (ret == 0)
        {
            // Walks bit values from 128 down, subtracting each one found, until status reaches
            // zero. Example: status 0x45 (69) takes 64 for the cover message, then 4 for out of
            // paper, then 1 for the print head message, giving three messages each followed by a
            // comma.
            for (int i = 128; status > 0; i /= 2)
            {

                if (status >= i)
                {
                    // 0x20 (printing) is not reported as an error, but it is still subtracted so
                    // the lower bits are read. Status 0 leaves statusError empty, and the empty
                    // text is still logged and spoken.
                    if (i != 32)
                    {
                        statusErrorMap.TryGetValue(i, out string s);
                        statusError += s + ",";
                    }
                    status -= i;
                }
            }
        }
        else
        {
            string error = "";

            // An unlisted code leaves error null; concatenating null adds nothing, so only the
            // prefix is reported.
            resultErrorMap.TryGetValue(ret, out error);
            statusError = "查询接口异常," + error;
        }

        print_helper.page.MainPage.MainPageState.GetInstance().AddLog(statusError);
        Logger.Log(statusError);
        TTSHelper.Speek(statusError);

        ret = tspl_dll.PortClose(tsplPrinter.printer);
        ret = tspl_dll.PrinterDestroy(tsplPrinter.printer);
    }
}
