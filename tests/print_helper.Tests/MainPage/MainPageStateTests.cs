using Newtonsoft.Json.Linq;
using print_helper.page.MainPage;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.MainPage;

public class MainPageStateTests
{
    private static readonly MainPageState state = MainPageState.GetInstance();

    private static bool Logged(string text)
    {
        lock (state.LogLines)
        {
            return state.LogLines.Any(line => line.EndsWith(text));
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
            Assert.True(Logged("抖店组件已连接"));
        }
        TestEnv.WaitUntil(() => !doudian.Running, 15000, "抖店 stopped");
        lock (state.LogLines)
        {
            Assert.Contains(state.LogLines.Skip(logged), line => line.EndsWith("抖店组件已断开"));
        }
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
        Parallel.For(0, 200, i => state.AddLog(id + "-" + i));
        lock (state.LogLines)
        {
            Assert.Equal(200, state.LogLines.Count(line => line.Contains(id)));
        }
        Assert.True(Logged(id + "-199"));
    }
}
