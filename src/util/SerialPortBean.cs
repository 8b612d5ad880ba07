using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace print_helper.util;

/// <summary>
/// The constructor opens the port, and an Open failure reaches the caller. A background loop then
/// hands each scanned code, ended by CR or CR LF, to CompareManager.
/// </summary>
internal class SerialPortBean
{

    private SerialPort serialPort;

    private bool keepReading = true;

    // The part after the last CR or LF: a code still arriving, completed by the next read.
    private string pending = "";

    public SerialPortBean(SerialPort port)
    {
        serialPort = port;
        serialPort.Open();
        Task.Run(SerialPortRead);

    }

    public void Close()
    {
        keepReading = false;
        serialPort.Close();
    }

    private void SerialPortRead()
    {
        while (keepReading)
        {
            // While the port is closed, a reopen is tried every 3 seconds, and failures are
            // ignored.
            if (serialPort is null || !serialPort.IsOpen)
            {
                try
                {
                    serialPort?.Open();
                }
                catch (Exception)
                {

                }
                Thread.Sleep(3000);
            }
            else
            {
                try
                {
                    // Reads only the bytes already buffered; with none waiting, the array is empty
                    // and count is 0.
                    byte[] readBuffer = new byte[serialPort.BytesToRead];
                    int count = serialPort.Read(readBuffer, 0, readBuffer.Length);
                    if (0 != count)
                    {
                        string text = pending + Encoding.UTF8.GetString(readBuffer, 0, count);

                        // Empty pieces are dropped, so "A1\rB2\r" and "A1\r\nB2\r\n" yield "A1" and "B2".
                        string[] dataArray = text.Split('\r', '\n');
                        pending = dataArray[dataArray.Length - 1];
                        foreach (string data in dataArray[..^1])
                        {
                            if (!string.IsNullOrEmpty(data))
                            {
                                CompareManager.compareTask(data);
                            }
                        }
                    }

                    // Polls every 200 ms instead of blocking on Read.
                    Thread.Sleep(200);
                }
                catch (Exception e)
                {
                    Logger.Log("串口读取异常：" + e.StackTrace);
                    // A port whose device is gone keeps failing here; closed, it is reopened above
                    // every 3 seconds instead.
                    try
                    {
                        serialPort.Close();
                    }
                    catch (Exception)
                    {

                    }
                }

            }
        }

    }
}
