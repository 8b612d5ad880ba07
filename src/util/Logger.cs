/*
 * Appends timestamped messages to a daily text file, and, when the detailLog app setting is true,
 * to a separate daily detail file. Both files live in a log folder beside the entry assembly. The
 * static constructor opens writers for today's files and starts a one-minute timer whose handler
 * switches to new files once the date changes. Every write and every swap takes writerLock, so no
 * message goes to a writer in the middle of being replaced. Log(LogType, ...) routes a message to
 * the main page list, the file, or both.
 */
using System;
using System.IO;
using System.Reflection;

namespace print_helper.util;

internal class Logger
{
    private static StreamWriter streamWriterDetail;
    private static StreamWriter streamWriter;
    // Held while a writer is written or swapped: logs come from the UI, serial and timer threads.
    private static readonly object writerLock = new object();

    public static string logPath;
    public static bool detailLog;

    public static void Log(string message)
    {
        try
        {
            lock (writerLock)
            {
                // Each entry is a timestamp-and-version line, the message and a blank line; Flush
                // after each entry puts it on disk at once.
                streamWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " version:" + Constant.version);
                streamWriter.WriteLine(message);
                streamWriter.WriteLine();
                streamWriter.Flush();
            }
        }
        catch (Exception)
        {
            // A failure is reported only to the main page, not back into this method, so a broken
            // writer cannot recurse.
            Logger.Log(LogType.MAINPAGE, "Log日志打印失败");
        }
    }

    static Logger()
    {
        // A missing setting converts from null to false; text other than true or false throws here
        // and fails type initialization.
        detailLog = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["detailLog"]);
        logPath = Assembly.GetEntryAssembly()?.Location;
        if (logPath is not null)
        {
            // Fallback to the base directory applies when the entry assembly or its location is
            // unavailable.
            logPath = Path.GetDirectoryName(logPath) + "\\log";
        }
        else
        {
            logPath = AppDomain.CurrentDomain.BaseDirectory + "log";
        }

        DirectoryInfo directoryInfo = new DirectoryInfo(logPath);

        if (!directoryInfo.Exists)
        {
            Directory.CreateDirectory(directoryInfo.FullName);
        }

        string file = logPath + $"/{DateTime.Now:yyyy-MM-dd}.txt";
        // Append keeps entries already written earlier the same day when the program restarts.
        streamWriter = new StreamWriter(new FileStream(file, !File.Exists(file) ? FileMode.Create : FileMode.Append));

        swapLogFile();

        string fileDetail = logPath + $"/{DateTime.Now:yyyy-MM-dd}-Detail.txt";
        streamWriterDetail = new StreamWriter(new FileStream(fileDetail, !File.Exists(fileDetail) ? FileMode.Create : FileMode.Append));
    }

    /// <summary>
    /// 
    /// 每60秒判断日志文件是否存在，不存在就重新创建
    /// 
    /// </summary>
    private static void swapLogFile()
    {
        // 60 000 ms with AutoReset, so it fires every minute; entries written in the first minute
        // after midnight can still land in the previous day's file.
        System.Timers.Timer timer = new System.Timers.Timer(1000 * 60 * 1);
        timer.Elapsed += new System.Timers.ElapsedEventHandler(checkLogFile);
        timer.AutoReset = true;
        timer.Enabled = true;
    }

    /// <summary>
    /// Runs on a thread-pool thread. After midnight the new day's file does not exist yet, so a new
    /// writer is opened and the old one closed; this is how the main and detail logs roll over.
    /// </summary>
    private static async void checkLogFile(object state, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            string file = logPath + $"/{DateTime.Now:yyyy-MM-dd}.txt";
            string fileDetail = logPath + $"/{DateTime.Now:yyyy-MM-dd}-Detail.txt";
            lock (writerLock)
            {
                // Also recreates today's file within a minute if it is deleted while the program
                // runs.
                if (!File.Exists(file))
                {
                    streamWriter.Dispose();
                    streamWriter = new StreamWriter(new FileStream(file, FileMode.Create));
                }
                if (!File.Exists(fileDetail))
                {
                    streamWriterDetail.Dispose();
                    streamWriterDetail = new StreamWriter(new FileStream(fileDetail, FileMode.Create));
                }
            }
        }
        catch (Exception e2)
        {
            // The failure goes to the main log file.
            Log("checkLogFile检查错误" + e2.Message);
        }
    }

    public static void Log(LogType logType, string log)
    {
        // ALL goes to both the main page and the file, MAINPAGE only to the page, and any other
        // value only to the file.
        if (logType == LogType.ALL)
        {
            print_helper.page.MainPage.MainPageState.GetInstance().AddLog(log);
            Log(log);
        }
        else if (logType == LogType.MAINPAGE)
        {
            print_helper.page.MainPage.MainPageState.GetInstance().AddLog(log);
        }
        else
        {
            Log(log);
        }

    }

    public static void LogDetail(string log)
    {
        try
        {
            // When detailLog is false nothing is written, though the detail writer stays open.
            if (detailLog)
            {
                lock (writerLock)
                {
                    streamWriterDetail.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " version:" + Constant.version);
                    streamWriterDetail.WriteLine(log);
                    streamWriterDetail.WriteLine();
                    streamWriterDetail.Flush();
                }
            }
        }
        catch (Exception)
        {
            Logger.Log(LogType.MAINPAGE, "LogDetail日志打印失败");
        }

    }
}
