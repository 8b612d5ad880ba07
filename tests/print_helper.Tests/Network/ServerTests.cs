/*
 * Tests the helper's calls to its own server, with FakeServer answering and recording each
 * request. Replies share one JSON envelope of code, msg and data built by Reply; tests then read
 * either the values returned or the bodies FakeServer received. Tests with no FakeServer running
 * check what happens when nothing listens.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.api;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Network;

/// <summary>
/// The helper's own server: versions, log and settings upload, cloud print.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// Every reply is HTTP 200; a failure is told only by a non-zero code and its msg.
    /// </summary>
    private static (int, string) Reply(object data, int code = 0, string msg = "")
    {
        return (200, JsonConvert.SerializeObject(new { code, msg, data }));
    }

    private static long LogRows()
    {
        // InitConnection runs first so the private connection field read by reflection is set
        // before counting.
        DBUtil.InitConnection();
        var connection = (SqliteConnection)typeof(DBUtil).GetField("connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        using var command = new SqliteCommand("select count(*) from log_collect", connection);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// A print's log row, for a printer with the hardware info InitManagement reads on Windows.
    /// </summary>
    private static void InsertLog(string printer)
    {
        // Registering the hardware info in printerMap gives the row its printer fields; the count
        // 2 comes back as documentCount.
        CommonUtil.printerMap[printer] = new PrinterVo { Brand = "Acme", Driver = "Acme M1", Model = "M1" };
        DBUtil.InsertLog(new PrintServer.PrintTaskData { printer = printer, backend = new print_helper.component.backend.bases.NorvitoBackend() }, 2);
    }

    [Fact]
    public void GetStableVersionsCommandReturnsTheServersVersions()
    {
        using var server = new FakeServer(r => r.Path == "/openapi/getStableVersions"
            ? Reply(new[] { new { Version = "3.1.0", DownloadUrl = "http://127.0.0.1/3.1.0.exe" } })
            : (404, ""));
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getStableVersions", requestID = "stable-1" });
        var reply = page.Next("getStableVersions");
        Assert.Equal("3.1.0", reply["stableVersions"]![0]!["Version"]!.ToString());
    }

    [Fact]
    public async Task GetVersionReportsANewerVersionOrTheServersMessage()
    {
        // Any version but 3.1.0 is told of 3.1.0, while 3.1.0 itself gets code 1 with a message,
        // so Success tells the two apart.
        using var server = new FakeServer(r => r.Path == "/openapi/checkVersion" && r.Param("version") != "3.1.0"
            ? Reply(new { Version = "3.1.0", MustUpgrade = 0 })
            : Reply(null, 1, "已是最新版本"));
        var newer = await BaseApi.GetVersion("3.0.0");
        Assert.True(newer.Success());
        Assert.Equal("3.1.0", newer.data.Version);
        var latest = await BaseApi.GetVersion("3.1.0");
        Assert.False(latest.Success());
        Assert.Equal("已是最新版本", latest.msg);
    }

    [Fact]
    public async Task VersionRequestsGiveNullWhenTheServerIsUnreachable()
    {
        // Nothing listens here, so GetVersion gives null and GetStableVersions an empty list
        // instead of throwing.
        Assert.Null(await BaseApi.GetVersion("3.0.0"));
        Assert.Empty(await PrintServer.GetStableVersions());
    }

    [Fact]
    public void UploadLogPostsTheCollectedRowsThenDeletesThem()
    {
        TestEnv.Start();
        InsertLog("Log-Printer-1");
        using var server = new FakeServer(r => Reply(null));
        DBUtil.UploadLog();
        // The rows arrive as a JSON array in the body; once posted, the table must be empty.
        var rows = JArray.Parse(server.Next("/openapi/uploadLogV2").Text);
        Assert.Contains(rows, row => row["printerName"]!.ToString() == "Log-Printer-1" && row["documentCount"]!.ToString() == "2");
        Assert.Equal(0, LogRows());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FailedLogUploadKeepsTheRows(bool serverAnswers)
    {
        TestEnv.Start();
        InsertLog("Log-Printer-2");
        var rows = LogRows();
        // Both a code-500 reply and no server at all must make UploadLog throw and leave the row
        // count unchanged.
        using var server = serverAnswers ? new FakeServer(r => Reply(null, 500, "busy")) : null;
        Assert.ThrowsAny<Exception>(() => DBUtil.UploadLog());
        Assert.Equal(rows, LogRows());
    }

    [Fact]
    public void LoginPostsTheSettingsToUploadUserConfig()
    {
        using var server = new FakeServer(r => Reply(null));
        using var page = new PageClient();
        // Set before login so the uploaded config carries the new value.
        DBUtil.Set("documentTimeout", "7");
        page.Send(new { version = "2.0.0", cmd = "login", sid = "sid-login", product = "erp2", requestID = "login-1" });
        // The body is an array whose first element holds the sid and the helper config.
        var body = JArray.Parse(server.Next("/openapi/uploadUserConfig").Text)[0]!;
        Assert.Equal("sid-login", body["sid"]!.ToString());
        Assert.Equal("7", body["helperConfig"]!["documentTimeout"]!.ToString());
    }

    [Fact]
    public async Task PulledCloudPrintJobIsHandledAndTheReplyPostedToCallback()
    {
        // The printer is added so the task's printer name can be found.
        TestEnv.AddPrinter("Cloud-Printer");
        DBUtil.Set("clientId", "client-1");
        var job = new JObject
        {
            ["cmd"] = "print",
            ["version"] = "2.0.0",
            ["requestID"] = "cloud-1",
            ["tasks"] = new JArray(new JObject
            {
                ["taskID"] = "cloud-task-1",
                ["printer"] = "Cloud-Printer",
                ["platform"] = "norvito",
                ["width"] = 100,
                ["height"] = 150,
                ["documents"] = new JArray(new JObject { ["documentID"] = "cloud-doc-1", ["contents"] = new JArray(new JObject { ["encryptedData"] = "<p>cloud</p>" }) }),
            }),
        };
        using var server = new FakeServer(r => r.Path == "/printClient/api/pull" && JObject.Parse(r.Text)["clientId"]!.ToString() == "client-1"
            ? Reply(job.ToString(Formatting.None))
            : Reply(null));
        // The pulled job is JSON text inside data, so it is parsed once more before PrintV2Handle
        // runs it.
        var pulled = await NetEngine.CloudPrintPostAsync<string>("/printClient/api/pull", new Dictionary<string, string> { { "clientId", "client-1" }, { "sid", "" } });
        PrintServer.GetInstance().PrintV2Handle(JObject.Parse(pulled.data), new HttpClientConnection());
        // Two replies, in either order: the job was taken, and the print's result.
        var callbacks = new[] { server.Next("/printClient/api/callback"), server.Next("/printClient/api/callback") }.Select(r => JObject.Parse(r.Text)).ToList();
        Assert.All(callbacks, c => Assert.Equal("client-1", c["clientId"]!.ToString()));
        // Each callback's successMessage is itself JSON text and is parsed a second time.
        var messages = callbacks.Select(c => JObject.Parse(c["successMessage"]!.ToString())).ToList();
        Assert.Contains(messages, m => m["cmd"]!.ToString() == "print" && m["status"]!.ToString() == "success");
        Assert.Contains(messages, m => m["cmd"]!.ToString() == "notifyPrintResult" && m["taskID"]!.ToString() == "cloud-task-1" && m["status"]!.ToString() == "success");
    }

    [Fact]
    public async Task CloudPrintPostReturnsAServerErrorAndThrowsWhenUnreachable()
    {
        var req = new Dictionary<string, string> { { "sid", "s" }, { "clientId", "c" } };
        using (new FakeServer(r => Reply(null, 40001, "客户端未注册")))
        {
            // An error code in the envelope comes back in the response, while an unreachable
            // server makes the same call throw, unlike GetVersion.
            var resp = await NetEngine.CloudPrintPostAsync<string>("/printClient/api/register", req);
            Assert.Equal(40001, resp.code);
            Assert.Equal("客户端未注册", resp.msg);
        }
        await Assert.ThrowsAnyAsync<Exception>(() => NetEngine.CloudPrintPostAsync<string>("/printClient/api/pull", req));
    }
}
