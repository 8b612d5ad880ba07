using System;
using System.Runtime.InteropServices;

namespace print_helper.util;

/// <summary>
/// Win32 imports for reading a printer's DEVMODE through DocumentProperties and for locking,
/// unlocking and freeing HGLOBAL memory.
/// </summary>
internal class PrinterHelper
{
    /// <summary>
    /// Binds the wide-character entry point exactly, so the device name is passed as UTF-16.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [MarshalAs(UnmanagedType.LPWStr)] string pDeviceNameg, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalFree(IntPtr handle);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalUnlock(IntPtr handle);
}
