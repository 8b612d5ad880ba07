using System.Collections.Concurrent;
using System.IO.Ports;
using print_helper.page.Pojo;

namespace print_helper.util;

public static class SerialPortHelper
{
    /// <summary>
    /// What this program has open, by port name, so that a port is not opened twice.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> openPorts = new ConcurrentDictionary<string, object>();

    public static void CreateDevice(string port, string requestID, bool isOverride) => throw new NotImplementedException();

    /// <summary>
    /// Opens the scanner on its port; SerialPortBean hands each scanned code to CompareManager.
    /// </summary>
    public static void CreateScanDevice(EquipmentVo equipment)
    {
        if (openPorts.ContainsKey(equipment.port_number))
        {
            return;
        }
        openPorts[equipment.port_number] = new SerialPortBean(new SerialPort(equipment.port_number, Convert.ToInt32(equipment.baud_number)));
        Logger.Log(LogType.MAINPAGE, "扫描设备已连接: " + equipment.port_number);
    }

    public static void CloseSerialPort(string port) => throw new NotImplementedException();
}

public class WeightBean
{
    public string weight { get; set; }
    public string port { get; set; }
}
