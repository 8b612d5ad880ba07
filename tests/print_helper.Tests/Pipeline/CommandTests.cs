using Newtonsoft.Json.Linq;
using Xunit;

namespace print_helper.Tests.Pipeline;

public class CommandTests
{
    [Fact]
    public void GetPrintersListsTheInstalledPrinters()
    {
        TestEnv.AddPrinter("Printer-A");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getPrinters", requestID = "r1" });
        var reply = page.Next("getPrinters");
        Assert.Equal("success", reply["status"]!.ToString());
        Assert.Contains(reply["printers"]!, p => p["name"]!.ToString() == "Printer-A");
    }
}
