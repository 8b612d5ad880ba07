using System.Diagnostics;
using System.Runtime.InteropServices;
using print_helper.util;

namespace print_helper.page.MainPage;

public static class WindowHelper
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Brings the main window of the component's running process (the one started from its
    /// ExePath) to the front, restoring it when minimized.
    /// </summary>
    public static void OpenWindow(PlatformHelper helper)
    {
        try
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(helper.ExePath)))
            {
                IntPtr handle = process.MainWindowHandle;
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SW_RESTORE);
                    SetForegroundWindow(handle);
                    return;
                }
            }
        }
        catch (Exception e)
        {
            Logger.Log("打开组件窗口失败" + e.Message);
        }
    }
}
