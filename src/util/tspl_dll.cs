using System.Runtime.InteropServices;

namespace print_helper.util;

/// <summary>
/// The TSPL label-printer SDK's exports that K180Helper calls; the library ships with the printer
/// driver on Windows.
/// </summary>
internal class tspl_dll
{
    private const string DLL = "TSPL_SDK.dll";

    public IntPtr printer;

    [DllImport(DLL)]
    public static extern int PrinterCreator(ref IntPtr printer, string model);

    [DllImport(DLL)]
    public static extern int FormatError(int error, int language, byte[] buffer, int offset, int size);

    [DllImport(DLL)]
    public static extern int PortOpen(IntPtr printer, string port);

    [DllImport(DLL)]
    public static extern int TSPL_GetPrinterStatus(IntPtr printer, ref int status);

    [DllImport(DLL)]
    public static extern int PortClose(IntPtr printer);

    [DllImport(DLL)]
    public static extern int PrinterDestroy(IntPtr printer);
}
