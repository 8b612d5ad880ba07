/*
 * Drives the weight command end to end: a scale configured on a SerialPair port is fed text, and
 * the pushes reaching PageClient are checked for weight, precision, interval, takeover and refusal
 * messages. Configure must run before the command, since it switches weighing on, stores accuracy
 * and push interval, and registers the port as a scale. The tests that open a port close it in
 * finally, so no reader is left holding it.
 */
using print_helper.page.Pojo;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Devices;

public class WeightTests
{
    /// <summary>
    /// Accuracy is the stored digit count and PushDate the push interval, in milliseconds going by
    /// the 600 ms check below; the defaults are 3 digits and 100.
    /// </summary>
    private static void Configure(string port, string model, string accuracy = "3", double pushDate = 100)
    {
        TestEnv.Start();
        DBUtil.Set("weightOpenSetting", "weightCheck");
        DBUtil.Set("Accuracy", accuracy);
        DBUtil.SetDouble("PushDate", pushDate);
        DBUtil.addEquipment(new EquipmentVo
        {
            port_number = port, equipment_type = "电子秤", equipment_number = model, equipment_name = "秤", baud_number = "9600"
        });
    }

    [Fact]
    public void WeightPushesTheScalesWeightAtTheSetAccuracy()
    {
        using var scale = new SerialPair();
        Configure(scale.Port, "湘平", "2", 300);
        scale.Feed("  1.236 kg\r\n");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-xp", port = scale.Port });
        try
        {
            var first = page.Next(m => m["requestID"]?.ToString() == "w-xp");
            long firstAt = Environment.TickCount64;
            Assert.Equal("success", first["status"]!.ToString());
            // With accuracy 2 the fed 1.236 is rounded to 1.24.
            Assert.Equal("1.24", first["data"]!["weight"]!.ToString());
            Assert.Equal(scale.Port, first["data"]!["port"]!.ToString());
            // Three more pushes take three PushDate intervals; the first may have come late.
            for (int i = 0; i < 3; i++)
            {
                page.Next(m => m["requestID"]?.ToString() == "w-xp");
            }
            // PushDate 300 gives 900 ms for three intervals; checking only 600 allows the first
            // push to have come up to one interval late.
            Assert.True(Environment.TickCount64 - firstAt >= 600, "pushed faster than PushDate");
        }
        finally
        {
            SerialPortHelper.CloseSerialPort(scale.Port);
        }
    }

    [Fact]
    public void APortBeingReadIsTakenOverOnlyWithIsOverride()
    {
        using var scale = new SerialPair();
        Configure(scale.Port, "湘平");
        scale.Feed("  3.000 kg\r\n");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-first", port = scale.Port });
        try
        {
            page.Next(m => m["requestID"]?.ToString() == "w-first");
            page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-second", port = scale.Port });
            // A second request for a port already being read is refused, while the third, with
            // isOverride, takes the port over and gets the weight.
            Assert.Equal("failed", page.Next(m => m["requestID"]?.ToString() == "w-second")["status"]!.ToString());
            page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-third", port = scale.Port, isOverride = true });
            Assert.Equal("3.000", page.Next(m => m["requestID"]?.ToString() == "w-third")["data"]!["weight"]!.ToString());
        }
        finally
        {
            SerialPortHelper.CloseSerialPort(scale.Port);
        }
    }

    [Theory]
    [InlineData("友声(TCS-150A)", "ST,GS,  2.345 kg\r\n")]
    [InlineData("耀华3(XK3190A1+)(R)", "=543.200")]
    public void OtherModelsReadTheirCaptureGroupAndReversedText(string model, string line)
    {
        using var scale = new SerialPair();
        Configure(scale.Port, model);
        scale.Feed(line);
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-model", port = scale.Port });
        try
        {
            var push = page.Next(m => m["requestID"]?.ToString() == "w-model");
            // Both models must give 2.345: the first from the number inside its line, the second
            // from "=543.200" read in reverse.
            Assert.Equal("2.345", push["data"]!["weight"]!.ToString());
        }
        finally
        {
            SerialPortHelper.CloseSerialPort(scale.Port);
        }
    }

    /// <summary>
    /// A model with no terminator after the number: the first part of a reading is not pushed as the
    /// weight, the whole reading is once the next one begins.
    /// </summary>
    [Fact]
    public void AReadingWrittenInTwoPartsGivesTheWholeWeight()
    {
        using var scale = new SerialPair();
        Configure(scale.Port, "秋毫衡器(WXL-Q10)");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-parts", port = scale.Port });
        try
        {
            // Waits for the port to be open, so the first write is not sent before anything reads
            // it.
            TestEnv.WaitUntil(scale.IsOpenHere, what: "the scale's port open");
            // The reading arrives as "=43" and then "2.1=" after a pause; joined, "=432.1="
            // reversed gives 1.234.
            scale.Write("=43");
            Thread.Sleep(400);
            scale.Write("2.1=");
            Assert.Equal("1.234", page.Next(m => m["requestID"]?.ToString() == "w-parts")["data"]!["weight"]!.ToString());
        }
        finally
        {
            SerialPortHelper.CloseSerialPort(scale.Port);
        }
    }

    [Theory]
    [InlineData("weightNone", "configured", "电子秤称重开关未打开")]
    [InlineData("weightCheck", "unconfigured", "没有配置设备")]
    [InlineData("weightCheck", "", "读取串口与配置串口不符")]
    public void WeightIsRefused(string weightOpen, string requestPort, string message)
    {
        string port = "/tmp/ph-refused-" + Guid.NewGuid().ToString("N");
        Configure(port, "湘平");
        // Overrides the switch Configure turned on, which only the first case changes.
        DBUtil.Set("weightOpenSetting", weightOpen);
        using var page = new PageClient();
        // Maps each case to a port: the configured one, a different one, or the value as given,
        // here empty.
        string asked = requestPort == "configured" ? port : requestPort == "unconfigured" ? port + "-other" : requestPort;
        page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-refused", port = asked });
        var reply = page.Next(m => m["requestID"]?.ToString() == "w-refused");
        Assert.Equal("failed", reply["status"]!.ToString());
        Assert.Equal(message, reply["message"]!.ToString());
    }
}
