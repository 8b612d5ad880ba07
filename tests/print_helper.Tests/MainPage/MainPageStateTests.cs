using print_helper.page.MainPage;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.MainPage;

public class MainPageStateTests
{
    private static readonly MainPageState state = MainPageState.GetInstance();

    private static bool LoggedSince(int count, string text)
    {
        lock (state.LogLines)
        {
            return state.LogLines.Skip(count).Any(line => line.EndsWith(text));
        }
    }

    [Fact]
    public void ComponentConnectingAndClosingMarksItRunningAndLogsIt()
    {
        TestEnv.Start();
        PlatformHelper doudian = state.PlatformHelperList.Find(h => h.Code == "doudian");
        int logged;
        lock (state.LogLines)
        {
            logged = state.LogLines.Count;
        }
        using (new ComponentStandIn(13888))
        {
            TestEnv.WaitUntil(() => doudian.Running, 15000, "抖店 running");
            Assert.True(LoggedSince(logged, "抖店组件已连接"));
        }
        TestEnv.WaitUntil(() => !doudian.Running, 15000, "抖店 stopped");
        Assert.True(LoggedSince(logged, "抖店组件已断开"));
    }

    [Fact]
    public void GetPlatformsReportsEachComponentsState()
    {
        TestEnv.Start();
        using var component = new ComponentStandIn(9113);
        TestEnv.WaitUntil(() => state.PlatformHelperList.Find(h => h.Code == "jingdong").Running, 15000, "京东 running");
        using var page = new PageClient();
        page.Send(new { version = "2.0.0", cmd = "getPlatforms", requestID = "platforms-1" });
        var platforms = page.Next("getPlatforms")["platforms"]!;
        string Status(string code) => platforms.First(p => p["code"]!.ToString() == code)["status"]!.ToString();
        Assert.Equal("connected", Status("jingdong"));
        Assert.Equal("not connect", Status("kuaishou"));
        // 有赞 is no component of PlatformHelperList.
        Assert.Equal("not install", Status("youzan"));
    }

    [Fact]
    public void AutoStartSettingsPersistAndReadBack()
    {
        TestEnv.Start();
        DBUtil.SetValue("true", "MeiTuanBoots");
        state.UpdatePlatformHelperMessage();
        PlatformHelper meituan = state.PlatformHelperList.Find(h => h.Code == "MTOB");
        Assert.True(meituan.AutoBoots);

        state.ChangeAutoBootsSetting(meituan);
        state.UpdatePlatformHelperMessage();
        Assert.False(meituan.AutoBoots);
        Assert.False(Convert.ToBoolean(DBUtil.MeiTuanBoots));

        state.PrinterHelperAutoBoots = false;
        Assert.False(state.PrinterHelperAutoBoots);
        state.PrinterHelperAutoBoots = true;
        Assert.True(Convert.ToBoolean(DBUtil.PrinterHelperAutoBoots));
    }

    [Fact]
    public void LogsFromWorkerThreadsReachTheLogLines()
    {
        string id = Guid.NewGuid().ToString("N");
        var workers = Enumerable.Range(0, 8).Select(w => new Thread(() =>
        {
            for (int i = 0; i < 5000; i++)
            {
                state.AddLog(id + "-" + w + "-" + i);
            }
        })).ToList();
        workers.ForEach(t => t.Start());
        workers.ForEach(t => t.Join());
        lock (state.LogLines)
        {
            Assert.Equal(40000, state.LogLines.Count(line => line.Contains(id)));
        }
    }
}
