/*
 * Checks stored device settings against serial-port behaviour: listing devices through the page
 * command, and closing a port after a device is edited or deleted. Each test uses its own port
 * name, from a Guid or a SerialPair, so rows left by other tests in the shared table do not match
 * its assertions.
 */
using print_helper.page.Pojo;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Devices;

public class EquipmentTests
{
    /// <summary>
    /// Builds a device row with a fixed name and a baud rate of 9600; only the port, type and model
    /// vary between tests.
    /// </summary>
    private static EquipmentVo Device(string port, string type, string model)
    {
        return new EquipmentVo { port_number = port, equipment_type = type, equipment_number = model, equipment_name = "设备", baud_number = "9600" };
    }

    [Fact]
    public void GetSerialPortsListsTheConfiguredDevices()
    {
        TestEnv.Start();
        // The Guid suffix keeps this test's two rows apart from any rows already in the table.
        string port = "/tmp/ph-list-" + Guid.NewGuid().ToString("N");
        DBUtil.addEquipment(Device(port + "-scale", "电子秤", "湘平"));
        DBUtil.addEquipment(Device(port + "-scan", "扫描模块", "F3S"));
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getSerialPorts", requestID = "ports" });
        var reply = page.Next("getSerialPorts");
        Assert.Contains(reply["serialPorts"]!, p => p["port_number"]!.ToString() == port + "-scale" && p["equipment_number"]!.ToString() == "湘平");
        Assert.Contains(reply["serialPorts"]!, p => p["port_number"]!.ToString() == port + "-scan" && p["equipment_type"]!.ToString() == "扫描模块");
    }

    [Fact]
    public void EditingADeviceClosesItsOldPort()
    {
        using var scale = new SerialPair();
        TestEnv.Start();
        DBUtil.Set("weightOpenSetting", "weightCheck");
        DBUtil.addEquipment(Device(scale.Port, "电子秤", "湘平"));
        scale.Feed("  1.000 kg\r\n");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "weight", requestID = "w-edit", port = scale.Port });
        // Waiting for the first weight push shows the helper has opened the port before the edit.
        page.Next(m => m["requestID"]?.ToString() == "w-edit");
        Assert.True(scale.IsOpenHere());

        // What AddPlant does on saving an edit.
        DBUtil.updataEquipment(Device(scale.Port + "-new", "电子秤", "英展"), scale.Port);
        // updataEquipment rewrites the row found by the old port name, so CloseSerialPort is then
        // given that old name because the row now holds the new one.
        SerialPortHelper.CloseSerialPort(scale.Port);

        Assert.Empty(DBUtil.GetSerialPorts(scale.Port, "", ""));
        Assert.Equal("英展", DBUtil.GetSerialPorts(scale.Port + "-new", "", "")[0].equipment_number);
        Assert.False(scale.IsOpenHere());
    }

    [Fact]
    public void DeletingAScannerStopsItsReader()
    {
        using var scanner = new SerialPair();
        TestEnv.Start();
        EquipmentVo device = Device(scanner.Port, "扫描模块", "F3S");
        DBUtil.addEquipment(device);
        SerialPortHelper.CreateScanDevice(device);
        Assert.True(scanner.IsOpenHere());

        // What the device window does on delete.
        DBUtil.deleteEquipment(device);
        SerialPortHelper.CloseSerialPort(device.port_number);

        Assert.Empty(DBUtil.GetSerialPorts(scanner.Port, "", ""));
        // A reader still running would have reopened the port by now.
        Thread.Sleep(1000);
        Assert.False(scanner.IsOpenHere());
    }
}
