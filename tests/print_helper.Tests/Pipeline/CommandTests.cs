/*
 * Sends v1 and v2 messages to the server through a PageClient and checks the replies. The tests
 * cover printer and platform lists, login storing the shop and product, the BarTender templates
 * and the machine id. Unknown, malformed or invalid print requests must be refused with a specific
 * message. v2 messages use cmd and requestID and answer with a status, while v1 messages use
 * command and answer with a numeric code. Components.Start readies the backend or printer each
 * test relies on.
 */
using Newtonsoft.Json.Linq;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Pipeline;

public class CommandTests
{
    [Fact]
    public void GetPrintersListsTheInstalledPrinters()
    {
        // The printer is registered first so that getPrinters has it to list.
        TestEnv.AddPrinter("Printer-A");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getPrinters", requestID = "r1" });
        var reply = page.Next("getPrinters");
        Assert.Equal("success", reply["status"]!.ToString());
        Assert.Contains(reply["printers"]!, p => p["name"]!.ToString() == "Printer-A");
    }

    [Fact]
    public void GetPlatformsListsEveryBackendWithItsState()
    {
        Components.Start("cainiao");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getPlatforms", requestID = "r-platforms" });
        // Keys the listed platforms by code so each can be looked up by name.
        var platforms = page.Next("getPlatforms")["platforms"]!.ToDictionary(p => p["code"]!.ToString());

        // The list holds exactly the backends in printBackendMap, no more and no fewer.
        Assert.Equal(PrintServer.GetInstance().printBackendMap.Keys.OrderBy(k => k), platforms.Keys.OrderBy(k => k));
        Assert.Equal("菜鸟", platforms["cainiao"]["name"]!.ToString());
        // cainiao, started above, shows connected, while PDF shows not install.
        Assert.Equal("connected", platforms["cainiao"]["status"]!.ToString());
        Assert.Equal("not install", platforms["PDF"]["status"]!.ToString());
    }

    [Fact]
    public void LoginV2StoresTheShopAndProduct()
    {
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "login", requestID = "r-login", sid = "shop-v2", product = "erp2" });
        Assert.Equal("success", page.Next("login")["status"]!.ToString());
        // The sid and product land under loginSid and loginPid with an empty first key, and the
        // product also becomes PrintServer.pid.
        Assert.Equal("shop-v2", DBUtil.GetValue("", "loginSid"));
        Assert.Equal("erp2", DBUtil.GetValue("", "loginPid"));
        Assert.Equal("erp2", PrintServer.pid);
    }

    [Fact]
    public void LoginV1StoresTheShopAndProduct()
    {
        using var page = new PageClient();
        page.Send(new { command = "login", sid = "shop-v1", product = "erp1" });
        var reply = page.Next("login");
        Assert.Equal(0, (int)reply["code"]!);
        // A v1 login answers with code 0 and a message of the product name followed by 连接成功.
        Assert.Equal("erp1连接成功", reply["message"]!.ToString());
        Assert.Equal("shop-v1", DBUtil.GetValue("", "loginSid"));
        Assert.Equal("erp1", DBUtil.GetValue("", "loginPid"));
        Assert.Equal("erp1", PrintServer.pid);
    }

    [Fact]
    public void GetBartenderTemplateListsTheTemplates()
    {
        // For bartender, Start writes label.btw and waits for the templates to load, so the reply
        // lists it under key "1".
        Components.Start("bartender");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getBartenderTemplate", requestID = "r-bt" });
        var reply = page.Next("getBartenderTemplate");
        Assert.Equal("label.btw", reply["template"]!["1"]!.ToString());
    }

    [Fact]
    public void GetComputerIdGivesTheMachineId()
    {
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getComputerId", requestID = "r-id" });
        var reply = page.Next("getComputerId");
        Assert.Equal("success", reply["status"]!.ToString());
        // The expected id is the trimmed contents of /etc/machine-id.
        Assert.Equal(File.ReadAllText("/etc/machine-id").Trim(), reply["computerId"]!.ToString());
    }

    /// <summary>
    /// An unknown v2 cmd is answered under that cmd, while a v1 unknown command and unparsable text
    /// are answered under print. A print whose printData entry is a string instead of an object
    /// counts as malformed.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"2.0.0\",\"cmd\":\"nosuch\",\"requestID\":\"r-x\"}", "nosuch", "unknown `cmd`")]
    [InlineData("{\"command\":\"nosuch\"}", "print", "unknown `cmd`")]
    [InlineData("not json", "print", "报文格式不正确")]
    [InlineData("{\"command\":\"print\",\"printData\":[\"not a task\"]}", "print", "报文格式不正确")]
    public void AnUnknownOrMalformedMessageIsRefused(string message, string replyCommand, string expected)
    {
        using var page = new PageClient();
        page.Send(message);
        var reply = page.Next(replyCommand);
        Assert.Equal(expected, reply["message"]!.ToString());
        // v2 refusals set status failed and v1 refusals set code 1; either form passes.
        Assert.True(reply["status"]?.ToString() == "failed" || (int?)reply["code"] == 1);
    }

    /// <summary>A valid in-process task with one field changed.</summary>
    [Theory]
    [InlineData("printer", "No-Such-Printer", "unknown printer `No-Such-Printer`")]
    [InlineData("taskID", "", "invalid `taskID`")]
    [InlineData("platform", "", "empty platform")]
    [InlineData("platform", "nosuch", "unknown platform `nosuch`")]
    [InlineData("width", "0", "invalid width/height")]
    [InlineData("requestID", "", "invalid `requestID`")]
    public void PrintV2RefusesAnInvalidTask(string field, string value, string expected)
    {
        Components.Start("norvito");
        using var page = new PageClient();
        string taskID = Components.NewId();
        // Starts from a valid norvito task, so the one changed field is the only reason for the
        // refusal; requestID is changed on the request, every other field on its first task.
        var request = Components.PrintV2("norvito", taskID, Components.Document(taskID + "-1", true));
        (field == "requestID" ? request : request["tasks"]![0]!)[field] = value;
        page.Send(request);
        var reply = page.Next("print");
        Assert.Equal("failed", reply["status"]!.ToString());
        Assert.Equal(expected, reply["message"]!.ToString());
    }

    [Theory]
    [InlineData("printer", "No-Such-Printer", "unknown printer `No-Such-Printer`")]
    [InlineData("taskId", "", "invalid `taskID`")]
    [InlineData("platform", "nosuch", "unknown platform `nosuch`")]
    [InlineData("platform", "PDF", "url required")]
    [InlineData("platform", "bartender", "data node required")]
    [InlineData("width", "0", "invalid width/height")]
    public void PrintV1RefusesAnInvalidTask(string field, string value, string expected)
    {
        Components.Start("norvito");
        using var page = new PageClient();
        string taskId = Components.NewId();
        var request = Components.PrintV1("慧策", taskId, Components.V1Data("norvito", taskId));
        var task = request["printData"]![0]!;
        // width is read from the task's data, the other fields from the task itself.
        if (field == "width")
        {
            task["data"]![field] = value;
        }
        else
        {
            task[field] = value;
        }
        // For bartender the data node is removed as well, which gives data node required; for PDF
        // the data stays and the url is what is missing.
        if (value == "bartender")
        {
            ((JObject)task).Remove("data");
        }
        page.Send(request);
        var reply = page.Next("print");
        // v1 refusals answer with code 1 and the message.
        Assert.Equal(1, (int)reply["code"]!);
        Assert.Equal(expected, reply["message"]!.ToString());
    }
}
