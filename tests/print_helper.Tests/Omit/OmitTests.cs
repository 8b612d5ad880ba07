/*
 * Checks missed-print detection end to end. Each test starts the shared environment, sets options
 * through DBUtil and prints waybills with a PageClient. It feeds codes through a Scanner whose
 * serial pair is opened by SerialPortHelper. Results are read back from omit records with
 * OmitRecord, and also from spool files, log lines and the components' received queues. Waybill
 * numbers and task IDs carry a fresh NewId suffix, so rows left in the database by earlier tests
 * never match.
 */
using Newtonsoft.Json.Linq;
using print_helper.component.backend.bases;
using print_helper.page.MainPage;
using print_helper.page.Pojo;
using print_helper.Tests.Pipeline;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Omit;

/// <summary>
/// Missed-print checking: waybills printed through the local server (the in-process norvito
/// platform, backend name 慧策) and scanned through a scanner on a socat port pair.
/// </summary>
public class OmitTests
{
    /// <summary>
    /// Every task built by Print names this printer, and the missed records are expected to carry
    /// it.
    /// </summary>
    private const string Printer = "Omit-Printer";

    /// <summary>
    /// Takes ten hex characters of a new GUID; used as a suffix, it keeps each test's waybills and
    /// tasks apart from every other run's rows.
    /// </summary>
    private static string NewId()
    {
        return Guid.NewGuid().ToString("N")[..10];
    }

    /// <summary>
    /// Prints the waybills as one norvito task, in this order, and waits for its print result.
    /// </summary>
    private static void Print(string taskID, params string[] waybillNos)
    {
        // A task naming an unregistered printer is refused (see PrintV2RefusesAnInvalidTask), so
        // the printer is added before the page sends anything.
        TestEnv.AddPrinter(Printer);
        using var page = new PageClient();
        var documents = new JArray();
        foreach (var waybillNo in waybillNos)
        {
            // Each document's content is the waybill number inside a paragraph, the text that
            // SpoolFilesWith later searches the spooled output for.
            documents.Add(new JObject
            {
                ["documentID"] = "doc-" + waybillNo,
                ["waybillNo"] = waybillNo,
                ["orderNo"] = "order-" + waybillNo,
                ["contents"] = new JArray { new JObject { ["encryptedData"] = "<p>" + waybillNo + "</p>" } },
            });
        }
        page.Send(new JObject
        {
            ["version"] = "2.0.0",
            ["cmd"] = "print",
            ["requestID"] = "req-" + taskID,
            ["tasks"] = new JArray
            {
                new JObject
                {
                    ["taskID"] = taskID,
                    ["printer"] = Printer,
                    ["platform"] = "norvito",
                    ["width"] = 100,
                    ["height"] = 150,
                    ["documents"] = documents,
                }
            },
        });
        // Waits for the notifyPrintResult of this task only, passing over other messages on the
        // page.
        var result = page.Next(m => m["cmd"]?.ToString() == "notifyPrintResult" && m["taskID"]?.ToString() == taskID);
        Assert.Equal("success", result["status"]!.ToString());
    }

    /// <summary>
    /// Uses the problem query with day count "6", which
    /// FailedDocumentIsListedWithItsErrorAndEachFilterNarrowsIt shows includes a record three days
    /// old; the first match, or null when the query returns nothing.
    /// </summary>
    private static TaskDocument OmitRecord(string waybillNo)
    {
        return DBUtil.getOmitTaskProblem(new TaskProblemVo { date = "6", searchNo = waybillNo }).FirstOrDefault();
    }

    private static int SpoolFilesWith(string text)
    {
        // A missing spool folder means nothing was spooled yet and counts as 0 files;
        // ReprintOfAMissedWaybillResendsItsPrintData expects 1 after printing and 2 after the
        // reprint.
        string spool = Path.Combine(AppContext.BaseDirectory, "spool");
        return Directory.Exists(spool) ? Directory.GetFiles(spool).Count(f => File.ReadAllText(f).Contains(text)) : 0;
    }

    /// <summary>
    /// A scanner on one end of a socat pty pair, opened by SerialPortHelper.CreateScanDevice; codes
    /// are written to the other end.
    /// </summary>
    private sealed class Scanner : IDisposable
    {
        /// <summary>
        /// The device reads one end of this pair and Scan writes to the other.
        /// </summary>
        private readonly SerialPair pair = new SerialPair();

        // What the scanner sends after each code: CR, or CR LF as many scanners do.
        private readonly string end;

        public Scanner(string end = "\r")
        {
            this.end = end;
            // The device is opened in the constructor at 9600 baud, so it is reading before the
            // first Scan.
            SerialPortHelper.CreateScanDevice(new EquipmentVo { port_number = pair.Port, baud_number = "9600" });
        }

        public void Scan(string code)
        {
            // A code only counts as complete once the end characters follow it.
            pair.Write(code + end);
        }

        /// <summary>
        /// Writes a code in two parts, the second after the reader's poll has taken the first.
        /// </summary>
        public void Scan(string start, string rest)
        {
            pair.Write(start);
            // The pause lets the reader take the first part on its own before the rest arrives.
            Thread.Sleep(500);
            Scan(rest);
        }

        /// <summary>
        /// Scans a waybill that has a 漏单 record and waits until the scan marked it, so every code
        /// scanned before it has been handled too.
        /// </summary>
        public void Sync()
        {
            string marker = "SYNC-" + NewId();
            // The marker needs its own 漏单 record so its scan has a status to change to 已重打.
            DBUtil.insertOmitTask(new TaskDocument { waybillNo = marker, printTime = DateTime.Now.ToString(), status = "漏单" });
            Scan(marker);
            TestEnv.WaitUntil(() => OmitRecord(marker)?.status == "已重打", 10000, "the scans");
        }

        public void Dispose()
        {
            // The port opened in the constructor is closed before the pair itself is disposed.
            SerialPortHelper.CloseSerialPort(pair.Port);
            pair.Dispose();
        }
    }

    /// <summary>
    /// Prints W1, W2, W3 in that order and scans only W1 and W3, so W2 is printed before a scanned
    /// waybill and never scanned; the same scans run under each omitSetting.
    /// </summary>
    [Theory]
    [InlineData("omitCheck")]
    [InlineData("omitStop")]
    [InlineData("omitNone")]
    public void WaybillPrintedBeforeAScannedOneAndNotScannedIsMissed(string omitSetting)
    {
        TestEnv.Start();
        DBUtil.Set("omitSetting", omitSetting);
        string id = NewId();
        string first = "W1-" + id, second = "W2-" + id, third = "W3-" + id;
        Print("T-" + id, first, second, third);

        using var scanner = new Scanner();
        scanner.Scan(first);
        scanner.Scan(third);
        scanner.Sync();

        // Scanned waybills get no record.
        Assert.Null(OmitRecord(first));
        Assert.Null(OmitRecord(third));
        // Stop-list entries for the printer, kept only for the skipped waybill.
        var stopped = DBUtil.getOmitStopTask(Printer, "", "", "")!.Where(t => t.waybillNo == second).ToList();
        // With omitNone nothing is recorded or stopped and the test ends here.
        if (omitSetting == "omitNone")
        {
            Assert.Null(OmitRecord(second));
            Assert.Empty(stopped);
            return;
        }
        // Under omitCheck and omitStop the skipped waybill gets a 漏单 record from 扫描模块, carrying
        // the task's printer.
        var missed = OmitRecord(second);
        Assert.NotNull(missed);
        Assert.Equal("漏单", missed.status);
        Assert.Equal("扫描模块", missed.source);
        Assert.Equal(Printer, missed.printer);
        // The platform filter of the record windows lists backend names.
        Assert.Equal("慧策", missed.platform);
        // The stored print data is a task holding just the missed document, not all three.
        Assert.Equal(second, JToken.Parse(missed.printData)["documents"]!.Single()["waybillNo"]!.ToString());
        // Only omitStop also puts the waybill on the stop list: one entry there against none for
        // omitCheck.
        Assert.Equal(omitSetting == "omitStop" ? 1 : 0, stopped.Count);

        // Scanning the missed waybill afterwards clears it.
        scanner.Scan(second);
        // The rescan changes the record to 已重打 rather than removing it, so OmitRecord still finds
        // it.
        TestEnv.WaitUntil(() => OmitRecord(second)?.status == "已重打", 10000, "the rescan");
    }

    [Theory]
    [InlineData("\r")]
    [InlineData("\r\n")]
    public void ACodeArrivingInTwoPartsIsScannedWhole(string end)
    {
        TestEnv.Start();
        DBUtil.Set("omitSetting", "omitCheck");
        string id = NewId();
        string first = "P1-" + id, second = "P2-" + id;
        Print("T-" + id, first, second);

        using var scanner = new Scanner(end);
        // first[..5] is "P1-" plus two id characters; the rest follows after the pause.
        scanner.Scan(first[..5], first[5..]);
        scanner.Scan(second);
        scanner.Sync();

        // Read as two codes, the first waybill would count as unscanned and, being printed before
        // the scanned second one, would get a record under omitCheck.
        Assert.Null(OmitRecord(first));
    }

    [Fact]
    public void WaybillPrintedAgainWithinTheRepeatTimeIsReportedOnce()
    {
        TestEnv.Start();
        DBUtil.Set("omitSetting", "omitNone");
        // Both prints below run straight after each other, inside this repeat time.
        DBUtil.Set("reperPrintTimeout", "1");
        string id = NewId();
        string waybillNo = "R-" + id;
        Print("T1-" + id, waybillNo);
        Print("T2-" + id, waybillNo);

        var lines = MainPageState.GetInstance().LogLines.ToList();
        // Assert.Single with a filter needs exactly one matching log line, so the repeat is
        // reported once, not once per task or per document.
        Assert.Single(lines, line => line.Contains("重复打印") && line.Contains(waybillNo));
        Assert.Single(DBUtil.getRepeatPrint(waybillNo));
    }

    [Fact]
    public void FailedDocumentIsListedWithItsErrorAndEachFilterNarrowsIt()
    {
        TestEnv.Start();
        string id = NewId();
        string printerA = "Problem-A-" + id, printerB = "Problem-B-" + id;
        string failedA = "FA-" + id, failedB = "FB-" + id, older = "FO-" + id;
        // What the print path hands to a platform adapter when the component fails a document.
        foreach (var (printer, platform, waybillNo) in new[] { (printerA, "菜鸟", failedA), (printerB, "拼多多", failedB) })
        {
            // A one-document response whose document failed with a 缺纸 message naming its waybill.
            var response = new BackendResponse("T-" + waybillNo, 1);
            response.AppendFailResponse("doc-" + waybillNo, "缺纸: " + waybillNo);
            var task = new JObject
            {
                ["taskID"] = "T-" + waybillNo,
                ["printer"] = printer,
                ["documents"] = new JArray { new JObject { ["documentID"] = "doc-" + waybillNo, ["waybillNo"] = waybillNo } },
            };
            // The same CainiaoAdapter handles both platforms; the stored platform is the argument
            // given, as the 拼多多 filter below shows.
            component.adapter.IPrintAdapter adapter = new component.adapter.v2.CainiaoAdapter();
            adapter.HandleFailedDocument(response, task, task, platform);
        }
        // A third record on printerA, printed three days ago, which the day-count filter drops.
        DBUtil.insertOmitTask(new TaskDocument
        {
            printer = printerA, platform = "菜鸟", waybillNo = older, status = "打印失败", source = "平台组件",
            errorMsg = "缺纸", printTime = DateTime.Now.AddDays(-3).ToString(),
        });

        // Keeps only this run's waybills by their id suffix and sorts them so the expected arrays
        // list them in order; 全部 stands for no printer or platform filter.
        List<string> Query(string printer = "全部", string platform = "全部", string date = "6", string searchNo = "")
        {
            var records = DBUtil.getOmitTaskProblem(new TaskProblemVo { printer = printer, platform = platform, date = date, searchNo = searchNo });
            return records.Select(r => r.waybillNo).Where(w => w.EndsWith(id)).OrderBy(w => w).ToList();
        }

        var failed = OmitRecord(failedA);
        Assert.Equal("打印失败", failed.status);
        Assert.Equal("缺纸: " + failedA, failed.errorMsg);
        // Unfiltered with day count 6: both failed documents and the three-day-old record.
        Assert.Equal(new[] { failedA, failedB, older }, Query());
        Assert.Equal(new[] { failedA, older }, Query(printer: printerA));
        Assert.Equal(new[] { failedB }, Query(platform: "拼多多"));
        // Day count 0 leaves out the record from three days ago.
        Assert.Equal(new[] { failedA, failedB }, Query(date: "0"));
        Assert.Equal(new[] { failedB }, Query(searchNo: failedB));
    }

    [Fact]
    public void ReprintOfAMissedWaybillResendsItsPrintData()
    {
        TestEnv.Start();
        DBUtil.Set("omitSetting", "omitCheck");
        string id = NewId();
        string missedNo = "M1-" + id, scannedNo = "M2-" + id;
        Print("T-" + id, missedNo, scannedNo);
        // Scanning only the second waybill makes the first one missed; the scanner is disposed
        // before the reprint.
        using (var scanner = new Scanner())
        {
            scanner.Scan(scannedNo);
            TestEnv.WaitUntil(() => OmitRecord(missedNo) != null, 10000, "the missed record");
        }
        Assert.Equal(1, SpoolFilesWith("<p>" + missedNo + "</p>"));

        // Reprint returns an empty string when it succeeds.
        Assert.Equal("", CompareManager.Reprint(OmitRecord(missedNo)));

        // The reprint spools the stored print data a second time and moves the record to 重打中.
        Assert.Equal(2, SpoolFilesWith("<p>" + missedNo + "</p>"));
        Assert.Equal("重打中", OmitRecord(missedNo).status);
    }

    /// <summary>
    /// Missed documents of v1 抖店 and 菜鸟 tasks and of a vipv2 task are resent, each to its own
    /// component in its own protocol.
    /// </summary>
    [Fact]
    public void ReprintRebuildsV1AndV2RecordsForTheirOwnComponents()
    {
        TestEnv.Start();
        DBUtil.Set("omitSetting", "omitCheck");
        // Each Start returns the component on that backend's address once the backend is
        // connected.
        var doudian = Components.Start("doudian");
        var cainiao = Components.Start("cainiao");
        var vip = Components.Start("vipv2");
        using var page = new PageClient();
        string doudianId = Components.NewId(), cainiaoId = Components.NewId(), vipId = Components.NewId();
        // Each v1 task waits for its printNotify before the next one is sent.
        foreach (var (alias, code, id) in new[] { ("抖店", "doudian", doudianId), ("菜鸟", "cainiao", cainiaoId) })
        {
            page.Send(Components.PrintV1(alias, id, Components.V1Data(code, id)));
            page.Next(m => m["command"]?.ToString() == "printNotify");
        }
        page.Send(Components.PrintV2("vipv2", vipId, Components.Document(vipId + "-1", true), Components.Document(vipId + "-2", true)));
        page.NextNotice(vipId);
        using (var scanner = new Scanner())
        {
            // One scan marks the first document of all three tasks missed, since all of them were
            // printed before it on the same printer.
            scanner.Scan("W" + vipId + "-2");
            TestEnv.WaitUntil(() => new[] { doudianId, cainiaoId, vipId }.All(id => OmitRecord("W" + id + "-1") != null), 10000, "the missed records");
        }
        // Drains the requests from the original prints, so the TryTake calls below see only the
        // reprints.
        foreach (var component in new[] { doudian, cainiao, vip })
        {
            while (component.Received.TryTake(out _))
            {
            }
        }

        Assert.Equal("", CompareManager.Reprint(OmitRecord("W" + doudianId + "-1")));
        Assert.Equal("", CompareManager.Reprint(OmitRecord("W" + cainiaoId + "-1")));
        Assert.Equal("", CompareManager.Reprint(OmitRecord("W" + vipId + "-1")));

        // Each component gets the missed document in its own form: task.documents for doudian and
        // cainiao, task.printParamDTO.printDatas for vipv2.
        Assert.True(doudian.Received.TryTake(out var doudianRequest, 5000));
        Assert.Equal(doudianId + "-1", doudianRequest.SelectToken("task.documents[0].documentID")!.ToString());
        Assert.True(cainiao.Received.TryTake(out var cainiaoRequest, 5000));
        Assert.Equal("print", cainiaoRequest["cmd"]!.ToString());
        Assert.Equal(cainiaoId + "-1", cainiaoRequest.SelectToken("task.documents[0].documentID")!.ToString());
        Assert.True(vip.Received.TryTake(out var vipRequest, 5000));
        Assert.Equal(vipId + "-1", vipRequest.SelectToken("task.printParamDTO.printDatas[0].printId")!.ToString());
    }

    /// <summary>
    /// A missed waybill of a v1 京东 task, whose labels are listed in parameters.printData beside
    /// parameters.customData, keeps its own label's print data only.
    /// </summary>
    [Fact]
    public void MissedJingdongWaybillKeepsOnlyItsOwnPrintData()
    {
        TestEnv.Start();
        DBUtil.Set("omitSetting", "omitCheck");
        Components.Start("jingdong");
        string id = NewId();
        string missedNo = "J1-" + id, scannedNo = "J2-" + id;
        // printData lists one label per customData entry in the same order, so P1 belongs to the
        // missed J1 and P2 to the scanned J2.
        var data = JObject.FromObject(new
        {
            orderType = "PRINT", version = "2", key = id,
            parameters = new
            {
                printName = Components.Printer, printData = new[] { "P1", "P2" },
                customData = new[] { new { waybillNo = missedNo, documentID = "d1" }, new { waybillNo = scannedNo, documentID = "d2" } },
            },
        });
        using (var page = new PageClient())
        {
            page.Send(Components.PrintV1("京东", id, data));
            page.Next(m => m["command"]?.ToString() == "printNotify");
        }
        using (var scanner = new Scanner())
        {
            scanner.Scan(scannedNo);
            TestEnv.WaitUntil(() => OmitRecord(missedNo) != null, 10000, "the missed record");
        }

        // Only P1 is left in the stored parameters.printData.
        var stored = JToken.Parse(OmitRecord(missedNo).printData);
        Assert.Equal(new[] { "P1" }, stored.SelectToken("parameters.printData")!.Select(p => p.ToString()));
    }

    [Fact]
    public void FailedReprintReturnsItsErrorAndKeepsTheStatus()
    {
        TestEnv.Start();
        string waybillNo = "F-" + NewId();
        // Failed documents are stored without print data.
        DBUtil.insertOmitTask(new TaskDocument
        {
            printer = Printer, platform = "慧策", waybillNo = waybillNo, status = "打印失败", printTime = DateTime.Now.ToString(),
        });

        // With no print data the reprint returns a non-empty error, and the status stays 打印失败.
        Assert.NotEqual("", CompareManager.Reprint(OmitRecord(waybillNo)));
        Assert.Equal("打印失败", OmitRecord(waybillNo).status);
    }

    /// <summary>
    /// The record lists with a day count, with an empty date filter, and with a row from before
    /// the error_msg column was added.
    /// </summary>
    [Fact]
    public void RecordListsTakeADayCountOrNoneAndRowsWithoutAnError()
    {
        TestEnv.Start();
        string id = NewId(), printer = "List-" + id;
        DBUtil.insertOmitTask(new TaskDocument
        {
            printer = printer, platform = "菜鸟", waybillNo = "L1-" + id, status = "漏单", printTime = DateTime.Now.AddDays(-3).ToString(),
        });
        // Reads DBUtil's private static connection by reflection, to write a row the insert helper
        // would not write.
        var connection = (Microsoft.Data.Sqlite.SqliteConnection)typeof(DBUtil)
            .GetField("connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        using (var command = connection.CreateCommand())
        {
            // The column list leaves out error_msg, like a row written before that column existed.
            command.CommandText = "INSERT INTO omit_task(printer,platform,task_id,document_id,waybill_no,order_no,print_data,print_time,status)" +
                " VALUES(@printer,'菜鸟','','',@waybill,'','',DATETIME('now'),'漏单')";
            command.Parameters.AddWithValue("@printer", printer);
            command.Parameters.AddWithValue("@waybill", "L2-" + id);
            command.ExecuteNonQuery();
        }

        // An empty date lists both rows, and day count 6 does too.
        Assert.Equal(2, DBUtil.getOmitTask(printer, "", "", "").Count);
        Assert.Equal(2, DBUtil.getOmitTask(printer, "", "6", "").Count);
        // Day count 0 keeps only the row printed now; its missing error reads back as an empty
        // string.
        Assert.Equal("", DBUtil.getOmitTask(printer, "", "0", "").Single().errorMsg);
        // The problem query also takes an empty date and lists both rows.
        Assert.Equal(2, DBUtil.getOmitTaskProblem(new TaskProblemVo { printer = printer, date = "" }).Count);
    }
}
