/*
 * Calls winspool DocumentProperties and the Win32 global memory functions on behalf of a
 * PrinterSettings object. The current DEVMODE handle is locked, the size the driver needs is
 * queried, and a new buffer is filled through the driver dialog. That buffer is applied to both
 * the printer settings and their default page settings, and then both memory blocks are released.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace print_helper.util;

internal class PrinterHelper
{
    [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalFree(IntPtr handle);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern IntPtr GlobalUnlock(IntPtr handle);

    /// <summary>
    /// Shows the printer driver's preferences dialog and keeps what the user chose in the
    /// settings.
    /// </summary>
    public static void OpenPrinterPropertiesDialog(PrinterSettings printerSettings)
    {
        IntPtr hDevMode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
        IntPtr pDevMode = GlobalLock(hDevMode);
        // fMode 0 only asks for the size in bytes of the full DEVMODE, including driver-private
        // data, to allocate below.
        int sizeNeeded = DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerSettings.PrinterName, IntPtr.Zero, pDevMode, 0);
        IntPtr devModeData = Marshal.AllocHGlobal(sizeNeeded);
        // DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER: start from the current mode, prompt, write back.
        DocumentProperties(IntPtr.Zero, IntPtr.Zero, printerSettings.PrinterName, devModeData, pDevMode, 14);
        GlobalUnlock(hDevMode);
        printerSettings.SetHdevmode(devModeData);
        // The default page settings get the same mode, so page setup later reflects the user's
        // choices.
        printerSettings.DefaultPageSettings.SetHdevmode(devModeData);
        // The handle from GetHdevmode belongs to this method and is released with GlobalFree once
        // it is no longer used.
        GlobalFree(hDevMode);
        Marshal.FreeHGlobal(devModeData);
    }
}
