/*
 * WaybillRecord holds a waybill's numbers, document id, printer name and record time as strings
 * defaulting to empty. WindowsPositionConstant holds two static int window position codes, 0 and
 * 1.
 */
namespace print_helper.page.Pojo
{
    public class WaybillRecord
    {
        public string waibillNo { get; set; } = string.Empty;
        public string orderNo { get; set; } = string.Empty;
        public string documentId { get; set; } = string.Empty;
        public string printerName { get; set; } = string.Empty;
        public string recordTime { get; set; } = string.Empty;
    }

    /// <summary>
    /// 窗体位置常量
    /// </summary>
    public class WindowsPositionConstant
    {
        public static int MAIN_WINDOWS = 0;//主窗口
        public static int DESKTOP_WINDOWS = 1;//桌面靠右
    }
}
