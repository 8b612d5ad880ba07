/*
 * Exercises the shared MainPageState singleton: auto-start switches stored through DBUtil and read
 * back, log lines added from many threads, and the fallback when the log file cannot be written.
 * All tests share one instance, so the thread test counts only lines carrying its own Guid.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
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
        // UpdatePlatformHelperMessage reloads the stored setting into the helper with code MTOB,
        // so its AutoBoots reads true.
        PlatformHelper meituan = state.PlatformHelperList.Find(h => h.Code == "MTOB");
        Assert.True(meituan.AutoBoots);

        // Flips both the helper's flag and the stored MeiTuanBoots value.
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
            // 8 threads of 5000 lines each give 40000; counting under the LogLines lock keeps the
            // collection from changing during the count.
            Assert.Equal(40000, state.LogLines.Count(line => line.Contains(id)));
        }
    }

    /// <summary>
    /// A log file that cannot be written while every thrown exception is logged, as ErrorCatcher
    /// has it from the start.
    /// </summary>
    [Fact]
    public void AFailingLogFileWhileFirstChanceExceptionsAreLoggedFallsBackToTheLogLines()
    {
        // Reflection reaches Logger's private static writer and ErrorCatcher's private handler, so
        // the test can break one and subscribe the other.
        var field = typeof(Logger).GetField("streamWriter", BindingFlags.NonPublic | BindingFlags.Static)!;
        var handler = (EventHandler<FirstChanceExceptionEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<FirstChanceExceptionEventArgs>),
            typeof(ErrorCatcher).GetMethod("CurrentDomain_FirstChanceException", BindingFlags.NonPublic | BindingFlags.Static)!);
        Logger.Log("before the log file fails");
        var writer = field.GetValue(null);
        // A disposed StreamWriter makes the next write throw, as an unwritable file would.
        var broken = new StreamWriter(new MemoryStream());
        broken.Dispose();
        field.SetValue(null, broken);
        AppDomain.CurrentDomain.FirstChanceException += handler;
        try
        {
            Logger.Log("while the log file fails");
        }
        finally
        {
            AppDomain.CurrentDomain.FirstChanceException -= handler;
            // The handler is removed and the saved writer put back even if Log throws, so later
            // tests log normally.
            field.SetValue(null, writer);
        }
        lock (state.LogLines)
        {
            Assert.Contains(state.LogLines, line => line.Contains("Log日志打印失败"));
        }
    }
}
