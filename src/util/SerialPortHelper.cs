using print_helper.page.Pojo;

namespace print_helper.util;

public static class SerialPortHelper
{
    public static void CreateDevice(string port, string requestID, bool isOverride) => throw new NotImplementedException();
    public static void CreateScanDevice(EquipmentVo equipment) => throw new NotImplementedException();
    public static void CloseSerialPort(string port) => throw new NotImplementedException();
}

public class WeightBean
{
    public string weight { get; set; }
    public string port { get; set; }
}
