/*
 * Runs print jobs end to end against the one print server that TestEnv starts for the whole test
 * process. Most tests start a platform's component with Components.Start, open a PageClient
 * websocket, send a request built by Components, and then check the reply and the result notice
 * for their own task. The database is shared across tests, so the splitConfig and omit-task checks
 * depend on fresh ids and on putting settings back afterwards. A few tests skip the page and call
 * a backend, a recording connection or IniFile directly.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend;
using print_helper.component.backend.bases;
using print_helper.page.MainPage;
using print_helper.page.Pojo;
using print_helper.util;
using PrintComponent;
using Xunit;

namespace print_helper.Tests.Pipeline;

/// <summary>
/// Print jobs from a page through the local server, the platform's adapter and backend, to the
/// platform's component and back.
/// </summary>
public class PrintTests
{
    /// <summary>
    /// Platform codes fed one at a time to PrintV2RepliesThenNotifiesSuccess; the same codes key
    /// PrintServer's printBackendMap, as PrintV1RepliesThenNotifies reads it.
    /// </summary>
    public static readonly TheoryData<string> Platforms = new TheoryData<string>
    {
        "cainiao", "pinduoduo", "jingdong", "doudian", "kuaishou", "vip", "xiaohongshu", "txsph", "vipv2",
        "youzan", "aikucun", "dewu", "MTOB", "xiaohongshunew", "norvito", "bartender",
    };

    /// <summary>
    /// The page first gets the reply to its print request, then a notifyPrintResult notice, and
    /// both must say success.
    /// </summary>
    [Theory]
    [MemberData(nameof(Platforms))]
    public void PrintV2RepliesThenNotifiesSuccess(string platform)
    {
        Components.Start(platform);
        // Disposing the page closes its websocket with a normal closure, so each test leaves no
        // connection open.
        using var page = new PageClient();
        // A fresh id per test keeps its tasks, documents and omit-task rows apart from those of
        // other tests in the same process and database.
        string taskID = Components.NewId();
        // The second argument of Document says whether the document carries print data; true here,
        // so the component has something to print.
        page.Send(Components.PrintV2(platform, taskID, Components.Document(taskID + "-1", true)));

        // The notice filter also checks taskID, so a notice for any other task is skipped rather
        // than taken.
        var (reply, notice) = page.ReplyAndNotice("print", m => m["cmd"]?.ToString() == "notifyPrintResult" && m["taskID"]?.ToString() == taskID);
        Assert.Equal("success", reply["status"]!.ToString());
        Assert.Equal("success", notice["status"]!.ToString());
    }

    /// <summary>
    /// A document without print data fails at the component; where the platform's answer names the
    /// document, it is kept in omit_task.
    /// </summary>
    [Theory]
    [InlineData("cainiao", true)]
    [InlineData("pinduoduo", true)]
    [InlineData("doudian", true)]
    [InlineData("kuaishou", true)]
    [InlineData("xiaohongshu", true)]
    [InlineData("MTOB", true)]
    [InlineData("vip", true)]
    [InlineData("txsph", true)]
    [InlineData("jingdong", false)]
    [InlineData("vipv2", false)]
    [InlineData("youzan", false)]
    [InlineData("xiaohongshunew", false)]
    [InlineData("dewu", false)]
    [InlineData("aikucun", false)]
    public void PrintV2OfADocumentWithoutPrintDataFails(string platform, bool recordsOmitTask)
    {
        Components.Start(platform);
        using var page = new PageClient();
        string taskID = Components.NewId();
        // The bad document comes first and the good one second in the same task; the task's notice
        // still fails.
        page.Send(Components.PrintV2(platform, taskID, Components.Document(taskID + "-bad", false), Components.Document(taskID + "-ok", true)));

        var notice = page.NextNotice(taskID);
        Assert.Equal("failed", notice["status"]!.ToString());
        Assert.Contains(PrintComponentServer.NoPrintData, notice["message"]!.ToString());
        // Looks up the bad document in the omit-task records with no date filter; platforms whose
        // answer does not name the document leave no row, so the expected count is 0 for them.
        var omitted = DBUtil.getOmitTaskProblem(new TaskProblemVo { date = null, searchNo = "W" + taskID + "-bad" });
        Assert.Equal(recordsOmitTask ? 1 : 0, omitted.Count);
        if (recordsOmitTask)
        {
            Assert.Equal(taskID + "-bad", omitted[0].documentId);
            Assert.Equal(taskID, omitted[0].taskId);
            Assert.Contains(PrintComponentServer.NoPrintData, omitted[0].errorMsg);
        }
        // The good document in the same task is never recorded, on any platform.
        Assert.Empty(DBUtil.getOmitTaskProblem(new TaskProblemVo { date = null, searchNo = "W" + taskID + "-ok" }));
    }

    /// <summary>
    /// splitConfig.&lt;platform&gt; cuts a task into requests of that many documents, each with its
    /// own requestID and taskID, and each notified.
    /// </summary>
    [Fact]
    public void PrintV2SplitsATaskBySplitConfig()
    {
        var component = Components.Start("cainiao");
        using var page = new PageClient();
        string taskID = Components.NewId();
        // The setting is stored in the shared database, so finally puts it back to 0, the value
        // TestEnv starts with, even when a wait times out; otherwise later cainiao tests would be
        // split too.
        DBUtil.Set("splitConfig.cainiao", "1");
        try
        {
            page.Send(Components.PrintV2("cainiao", taskID, Components.Document(taskID + "-1", true), Components.Document(taskID + "-2", true)));
            // One notice per split request: two documents at a split size of 1 give two notices.
            Assert.Equal("success", page.NextNotice(taskID)["status"]!.ToString());
            Assert.Equal("success", page.NextNotice(taskID)["status"]!.ToString());
        }
        finally
        {
            DBUtil.Set("splitConfig.cainiao", "0");
        }
        var requests = component.Received.ToList();
        // With a split size of 1 and two documents, the task becomes taskID_1 and taskID_2, each
        // carrying one document in the original order.
        Assert.Equal(new[] { taskID + "_1", taskID + "_2" }, requests.Select(r => r["task"]!["taskID"]!.ToString()));
        Assert.Equal(new[] { taskID + "-1", taskID + "-2" }, requests.Select(r => r["task"]!["documents"]!.Single()["documentID"]!.ToString()));
        // The requestID of the second part also ends with its part number.
        Assert.EndsWith("_2", requests[1]["requestID"]!.ToString());
    }

    /// <summary>A component whose result notice comes before its reply: the print succeeds.</summary>
    [Fact]
    public void PrintV2SucceedsWhenTheNoticeComesBeforeTheReply()
    {
        var component = Components.Start("cainiao");
        // The component then sends its result notice before its reply to the request.
        component.NoticeFirst = true;
        using var page = new PageClient();
        string taskID = Components.NewId();
        page.Send(Components.PrintV2("cainiao", taskID, Components.Document(taskID + "-1", true)));

        Assert.Equal("success", page.NextNotice(taskID)["status"]!.ToString());
    }

    /// <summary>A document with its standard area alone prints on the platforms that read a custom area.</summary>
    [Theory]
    [InlineData("txsph")]
    [InlineData("vipv2")]
    public void PrintV2OfADocumentWithOneContentSucceeds(string platform)
    {
        Components.Start(platform);
        using var page = new PageClient();
        string taskID = Components.NewId();
        // contents holds two entries; removing index 1 leaves only the first, the standard area.
        var document = Components.Document(taskID + "-1", true);
        ((JArray)document["contents"]!).RemoveAt(1);
        page.Send(Components.PrintV2(platform, taskID, document));

        Assert.Equal("success", page.NextNotice(taskID)["status"]!.ToString());
    }

    [Fact]
    public void MeituanPrintSendsTheSenderCity()
    {
        var component = Components.Start("MTOB");
        using var page = new PageClient();
        string taskID = Components.NewId();
        page.Send(Components.PrintV2("MTOB", taskID, Components.Document(taskID + "-1", true)));
        // Waiting for the notice makes sure the request has reached the component before Received
        // is read.
        page.NextNotice(taskID);

        // The taskID filter picks this test's request out of whatever the component has received.
        var request = component.Received.Single(r => r.SelectToken("task.taskID")?.ToString() == taskID);
        Assert.Equal("C", request.SelectToken("task.documents[0].contents[0].data.senders[0].sender.sender_city")!.ToString());
    }

    /// <summary>A backend that is stopped stays closed, and connects again when started.</summary>
    [Fact]
    public void AStoppedBackendStaysClosedUntilStarted()
    {
        Components.Start("kuaishou");
        // A backend of its own, apart from the server's, which connects to the component started
        // just above.
        var backend = new KuaishouBackend(null);
        backend.Start();
        TestEnv.WaitUntil(backend.IsReady, what: "connected");
        backend.Stop();
        // The backend retries 1 s after a close, so 2.5 s gives a stopped backend more than one
        // chance to reconnect if Stop did not hold.
        Thread.Sleep(2500);
        Assert.False(backend.IsReady());
        backend.Start();
        TestEnv.WaitUntil(backend.IsReady, what: "connected again");
        // Stopping again leaves no extra connection to the component after the test.
        backend.Stop();
    }

    /// <summary>
    /// An in-process preview answers with its outcome: a document the print library fails, or one
    /// without print data, fails it.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(null)]
    public void NorvitoPreviewOfABadDocumentFails(string html)
    {
        // Linux has no printers, so the printer name is put straight into the server's printer
        // set.
        TestEnv.AddPrinter(Components.Printer);
        string taskID = Components.NewId();
        // null gives a content with no encryptedData at all, "" gives one with an empty value; the
        // two cases come from the InlineData rows.
        var content = html == null ? new JObject() : new JObject { ["encryptedData"] = html };
        // Only the first task of the V2 request is passed on, the part Preview reads.
        var task = Components.PrintV2("norvito", taskID, new JObject { ["documentID"] = taskID + "-1", ["contents"] = new JArray(content) })["tasks"]![0]!;
        // A connection that records what the backend sends, in place of a page's socket.
        var page = new Sent();

        new NorvitoBackend().Preview(task, page);

        // Exactly one message must be sent, and it is the preview notice.
        var preview = JObject.Parse(Assert.Single(page.Messages));
        Assert.Equal("PreviewNotify", preview["cmd"]!.ToString());
        Assert.Equal("failed", preview["status"]!.ToString());
    }

    /// <summary>
    /// Each Send call appends the string to Messages, in the order the backend sent them.
    /// </summary>
    private sealed class Sent : print_helper.util.AbstractConnection
    {
        public List<string> Messages { get; } = new List<string>();

        public override void Send(string message) => Messages.Add(message);
    }

    [Fact]
    public void NorvitoMergedPreviewIsWrittenToAFileOfItsOwn()
    {
        TestEnv.AddPrinter(Components.Printer);
        string taskID = Components.NewId();
        var task = Components.V1Data("norvito", taskID);
        task["printer"] = Components.Printer;
        task["taskID"] = taskID;
        task["merge"] = true;

        // Called in process, with no page or server between the test and the backend.
        var response = new NorvitoBackend().PrintEx(task, null, true);

        Assert.True(response.Success, response.Message);
        // A merged preview gives exactly one file.
        string file = Assert.Single(response.previewList);
        Assert.Contains("<p>x</p>", File.ReadAllText(file));
        // The file is deleted so it does not stay on disk after the test.
        File.Delete(file);
    }

    [Fact]
    public void BartenderPrintWithAnUnknownTemplateFails()
    {
        Components.Start("bartender");
        using var page = new PageClient();
        string taskID = Components.NewId();
        var request = Components.PrintV2("bartender", taskID, Components.Document(taskID + "-1", true));
        // No template has id "99", so the print fails and the failure message names the document.
        request["tasks"]![0]!["id"] = "99";
        page.Send(request);

        var notice = page.NextNotice(taskID);
        Assert.Equal("failed", notice["status"]!.ToString());
        Assert.Contains(taskID + "-1", notice["message"]!.ToString());
    }

    [Fact]
    public void PdfPrintOfAnUnreachableUrlFailsWithTheReason()
    {
        TestEnv.AddPrinter(Components.Printer);
        using var page = new PageClient();
        string taskID = Components.NewId();
        var request = Components.PrintV2("PDF", taskID);
        // Nothing is expected to listen on port 9 of the loopback address, so the download is
        // refused.
        request["tasks"]![0]!["url"] = "http://127.0.0.1:9/" + taskID + ".pdf";
        request["tasks"]![0]!["token"] = "token-" + taskID;
        page.Send(request);

        var (reply, notice) = page.ReplyAndNotice("print", m => m["cmd"]?.ToString() == "notifyPrintResult");
        // The request itself is accepted; the download failure comes later, in the notice.
        Assert.Equal("success", reply["status"]!.ToString());
        Assert.Equal("failed", notice["status"]!.ToString());
        Assert.Contains("refused", notice["message"]!.ToString());
    }

    [Theory]
    [InlineData("cainiao")]
    [InlineData("pinduoduo")]
    [InlineData("doudian")]
    [InlineData("jingdong")]
    [InlineData("kuaishou")]
    [InlineData("xiaohongshu")]
    [InlineData("youzan")]
    public void PreviewV2SendsThePreviewUrls(string platform)
    {
        Components.Start(platform);
        using var page = new PageClient();
        string taskID = Components.NewId();
        var request = Components.PrintV2(platform, taskID, Components.Document(taskID + "-1", true));
        // preview turns the print into a preview, answered with a PreviewNotify message carrying
        // the URLs.
        request["tasks"]![0]!["preview"] = true;
        page.Send(request);

        var (reply, preview) = page.ReplyAndNotice("print", m => m["cmd"]?.ToString() == "PreviewNotify");
        Assert.Equal("success", reply["status"]!.ToString());
        Assert.Equal(taskID, preview["taskID"]!.ToString());
        Assert.Equal("success", preview["status"]!.ToString());
        Assert.NotEmpty(preview["previewUrl"]!);
    }

    [Theory]
    [InlineData("菜鸟", "cainiao")]
    [InlineData("拼多多", "pinduoduo")]
    [InlineData("京东", "jingdong")]
    [InlineData("抖店", "doudian")]
    [InlineData("快手", "kuaishou")]
    [InlineData("唯品会", "vip")]
    [InlineData("小红书", "xiaohongshu")]
    [InlineData("慧策", "norvito")]
    [InlineData("腾讯视频号", "txsph")]
    [InlineData("有赞", "youzan")]
    [InlineData("爱库存", "aikucun")]
    [InlineData("得物平台", "dewu")]
    [InlineData("美团", "MTOB")]
    [InlineData("小红书(新)", "xiaohongshunew")]
    public void PrintV1RepliesThenNotifies(string alias, string code)
    {
        Components.Start(code);
        using var page = new PageClient();
        string taskId = Components.NewId();
        // V1 requests name the platform by its display alias, while the component and V1Data use
        // the code.
        page.Send(Components.PrintV1(alias, taskId, Components.V1Data(code, taskId)));

        var (reply, notice) = page.ReplyAndNotice("print", m => m["command"]?.ToString() == "printNotify");
        Assert.Equal(0, (int)reply["code"]!);
        // The reply's requestID is the task id with "R" in front.
        Assert.Equal("R" + taskId, reply["requestID"]!.ToString());
        Assert.Equal(0, (int)notice["code"]!);
        // The notice names the platform by the server backend's Name for that code.
        Assert.Equal(PrintServer.GetInstance().printBackendMap[code].Name, notice["platform"]!.ToString());
    }

    /// <summary>
    /// A component that exits: the backend reports UNREADY, the print it was sending fails, new
    /// prints are refused, and it connects again once the component is back.
    /// </summary>
    [Fact]
    public void AComponentThatClosesFailsItsPrintsUntilItIsBack()
    {
        // The server's own backend and the main page's helper, which together report the
        // component's state.
        var backend = PrintServer.GetInstance().printBackendMap["kuaishou"];
        var helper = MainPageState.GetInstance().PlatformHelperList.Find(h => h.Code == "kuaishou")!;
        var component = Components.Start("kuaishou");
        // Waits for READY so the print below goes to a connected backend.
        TestEnv.WaitUntil(() => helper.Running, what: "READY reported");
        // Silent: the component takes requests without answering, so the print stays in flight.
        component.Silent = true;
        using var page = new PageClient();
        string taskID = Components.NewId();
        page.Send(Components.PrintV2("kuaishou", taskID, Components.Document(taskID + "-1", true)));
        Assert.Equal("success", page.Next("print")["status"]!.ToString());
        // Taking the request confirms it reached the component before the component is stopped.
        Assert.True(component.Received.TryTake(out _, 10000));

        // The backend tries again 1 s after the close; the component is back before that.
        Components.Stop("kuaishou");
        // The print in flight fails with the component-closed message.
        var notice = page.NextNotice(taskID);
        Assert.Equal("failed", notice["status"]!.ToString());
        Assert.Equal("组件关闭", notice["message"]!.ToString());
        // Both the backend and the helper must show the component as gone.
        TestEnv.WaitUntil(() => !backend.IsReady() && !helper.Running, what: "UNREADY reported");
        Assert.Contains(MainPageState.GetInstance().LogLines, l => l.EndsWith("快手组件已断开"));
        // While the component is gone, a new V2 print is refused in the reply itself, with no
        // notice.
        page.Send(Components.PrintV2("kuaishou", Components.NewId(), Components.Document(taskID + "-2", true)));
        var refusal = page.Next("print");
        Assert.Equal("failed", refusal["status"]!.ToString());
        Assert.Equal("快手组件未开启，请检查开启后再尝试", refusal["message"]!.ToString());
        // V1 prints are refused with the same message.
        page.Send(Components.PrintV1("快手", Components.NewId(), Components.V1Data("kuaishou", taskID + "-3")));
        Assert.Equal("快手组件未开启，请检查开启后再尝试", page.Next("print")["message"]!.ToString());

        // Restarting and waiting for READY leaves kuaishou running for later tests.
        Components.Start("kuaishou");
        TestEnv.WaitUntil(() => helper.Running, what: "READY reported again");
    }

    /// <summary>
    /// How the Bullzip preview sets its options in global.ini: a new key goes under its own
    /// section, whether that section is followed by another or is not there yet.
    /// </summary>
    [Fact]
    public void IniFileWritesANewKeyUnderItsOwnSection()
    {
        // The testdata folder is cleared at every process start, so the file is new.
        string path = Path.Combine(AppContext.BaseDirectory, "testdata", Components.NewId() + ".ini");
        File.WriteAllLines(path, new[] { "[PDF Printer]", "Output=a", "[Other]", "x=1" });
        var ini = new IniFile(path);
        // The section exists and is followed by another, so the key must go in before [Other].
        ini.WriteValue("PDF Printer", "resx", "100");
        // The section does not exist yet, so it must be created.
        ini.WriteValue("New", "resy", "150");

        Assert.Equal("100", ini.ReadValue("PDF Printer", "resx"));
        // The new keys must not end up in the section that follows.
        Assert.Null(ini.ReadValue("Other", "resx"));
        Assert.Equal("150", ini.ReadValue("New", "resy"));
        Assert.Null(ini.ReadValue("Other", "resy"));
    }
}
