using print_helper.page.MainPage;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.MainPage;

public class MainPageStateTests
{
    private static readonly MainPageState state = MainPageState.GetInstance();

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
