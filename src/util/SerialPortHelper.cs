using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using print_helper.page.Pojo;

namespace print_helper.util;

public static class SerialPortHelper
{
    /// <summary>
    /// What this program has open, by port name, so that a port is not opened twice: a scale's
    /// SerialPort or a scanner's SerialPortBean.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> openPorts = new ConcurrentDictionary<string, object>();

    /// <summary>
    /// Opens the scale configured on the port and pushes its weight to the page under requestID.
    /// A port that is already open is taken over only when isOverride is set.
    /// </summary>
    public static void CreateDevice(string port, string requestID, bool isOverride)
    {
        string errorMsg = PrintServer.checkWeight(port);
        if (errorMsg.Length == 0)
        {
            EquipmentVo equipment = DBUtil.GetSerialPorts(port, "", "")[0];
            WeighVo weigh = DBUtil.GetWeighConfig(equipment.equipment_number);
            if (weigh == null)
            {
                errorMsg = "未找到电子秤型号: " + equipment.equipment_number;
            }
            else
            {
                if (isOverride)
                {
                    CloseSerialPort(port);
                }
                if (openPorts.ContainsKey(port))
                {
                    errorMsg = "串口已被占用: " + port;
                }
                else
                {
                    try
                    {
                        SerialPort serialPort = new SerialPort(port, Convert.ToInt32(equipment.baud_number));
                        serialPort.Open();
                        openPorts[port] = serialPort;
                        int accuracy = Convert.ToInt32(DBUtil.GetValue("3", "Accuracy"));
                        int pushDate = Convert.ToInt32(DBUtil.GetValue("300", "PushDate"));
                        Task.Run(() => ReadWeight(serialPort, requestID, weigh, accuracy, pushDate));
                        Logger.Log(LogType.MAINPAGE, "电子秤已连接: " + port);
                    }
                    catch (Exception e)
                    {
                        errorMsg = "串口打开失败: " + e.Message;
                    }
                }
            }
        }
        if (errorMsg.Length != 0)
        {
            PrintServer.WeightResponse(PrintServer.ConnectionBean, requestID, "weight", "failed", null, errorMsg);
        }
    }

    /// <summary>
    /// Reads the scale until its port is closed. The last complete match in what has arrived is the
    /// weight; it is pushed at most every pushDate ms.
    /// </summary>
    private static void ReadWeight(SerialPort serialPort, string requestID, WeighVo weigh, int accuracy, int pushDate)
    {
        Regex regex = new Regex(weigh.pattern);
        string text = "";
        long lastPush = 0;
        while (serialPort.IsOpen)
        {
            try
            {
                text += serialPort.ReadExisting();
                MatchCollection matches = regex.Matches(text);
                // A match that runs to the end of the text may still grow while the scale sends
                // the rest of that reading: it is complete only once more text has followed it.
                int last = matches.Count - 1;
                if (last >= 0 && matches[last].Index + matches[last].Length == text.Length)
                {
                    last--;
                }
                if (last < 0)
                {
                    // Text that never matches (a wrong model) is not kept forever.
                    text = text.Length > 4096 ? text.Substring(text.Length - 1024) : text;
                    Thread.Sleep(100);
                    continue;
                }
                Match match = matches[last];
                text = text.Substring(match.Index + match.Length);
                // Presets whose pattern has fewer groups than capture_id (湘平, 英展, 坤宏) read the
                // last group.
                string value = match.Groups[Math.Min(weigh.capture_id, match.Groups.Count - 1)].Value;
                if (weigh.reversed)
                {
                    value = new string(value.Reverse().ToArray());
                }
                // ratio is grams per unit of the number the scale sends; the page gets kilograms.
                if (decimal.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal weight)
                    && Environment.TickCount64 - lastPush >= pushDate)
                {
                    lastPush = Environment.TickCount64;
                    WeightBean data = new WeightBean
                    {
                        weight = Math.Round(weight * weigh.ratio / 1000, accuracy).ToString("F" + accuracy, CultureInfo.InvariantCulture),
                        port = serialPort.PortName
                    };
                    PrintServer.WeightResponse(PrintServer.ConnectionBean, requestID, "weight", "success", data);
                }
            }
            catch (Exception e)
            {
                if (serialPort.IsOpen)
                {
                    Logger.Log("电子秤读取异常：" + e.Message);
                    Thread.Sleep(100);
                }
            }
        }
    }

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

    /// <summary>
    /// Closes whatever this program has open on the port; its reader stops with it.
    /// </summary>
    public static void CloseSerialPort(string port)
    {
        if (openPorts.TryRemove(port ?? "", out object device))
        {
            if (device is SerialPortBean serialPortBean)
            {
                serialPortBean.Close();
            }
            else
            {
                ((SerialPort)device).Close();
            }
            Logger.Log(LogType.MAINPAGE, "串口已关闭: " + port);
        }
    }
}

/// <summary>
/// The data of a weight push: the weight in kilograms with the set decimals, and the port.
/// </summary>
public class WeightBean
{
    public string weight { get; set; }
    public string port { get; set; }
}
