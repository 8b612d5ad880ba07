/*
 * Runs six system checks at once and shows each result in a row of a grid, colouring a row red for
 * a problem and black otherwise. Row indices 0 to 5 follow the order in which the constructor adds
 * the rows. As each check finishes, it adds its own index to updateColorNums or updateBlackNums,
 * and DetectButton_Click reads both bags only after every task has been awaited. If the red bag
 * holds anything, the summary text shows the abnormal message. Most checks catch their own
 * exceptions, mark their row red and return a text, so one failing check does not stop the others.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using print_helper.util;

namespace print_helper.page.MainPage;

/// <summary>
/// SystemDetection.xaml 的交互逻辑
/// </summary>
public partial class SystemDetection : Window
{
    /// <summary>
    /// Backs the grid rows. The checks write into it by fixed index, so the rows must stay in the
    /// constructor's order.
    /// </summary>
    private ObservableCollection<SystemParameter> _systemParameters;
    /// <summary>
    /// Row indices of checks that found a problem. Pool threads add to it, and each run starts with
    /// a new bag.
    /// </summary>
    private ConcurrentBag<int> updateColorNums = new ConcurrentBag<int>();
    /// <summary>
    /// Row indices of checks that passed; these rows are set back to black, which undoes red left
    /// from an earlier run.
    /// </summary>
    private ConcurrentBag<int> updateBlackNums = new ConcurrentBag<int>();
    private string exInfo = "";
    public SystemDetection()
    {
        InitializeComponent();
        _systemParameters = new ObservableCollection<SystemParameter>();
        // This order fixes each check's index: 0 network, 1 DNS, 2 memory, 3 C drive, 4 CPU, 5
        // time.
        AddSystemParameter("网络情况", "检测网络链接状态", "");
        AddSystemParameter("DNS服务", "检测DNS服务链接状态", "");
        AddSystemParameter("系统内存", "检测内存大小及使用情况", "");
        AddSystemParameter("C盘空间", "检测C盘大小及使用情况", "");
        AddSystemParameter("CPU使用率", "检测CPU使用率", "");
        AddSystemParameter("系统时间", "检测系统时间是否正确", "");

        ResultDataGrid.ItemsSource = _systemParameters;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        Hide();
        e.Cancel = true;
    }

    /// <summary>
    /// An async void handler on the UI thread. After each await it resumes there, so grid rows and
    /// controls are changed from the UI thread. An exception not caught inside a check reaches the
    /// catch below instead of leaving the handler.
    /// </summary>
    private async void DetectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears results left from a previous run before the new ones arrive.
            for (int i = 0; i < _systemParameters.Count; i++)
            {
                _systemParameters[i].Result = "";
            }
            updateColorNums = new ConcurrentBag<int>();
            updateBlackNums = new ConcurrentBag<int>();
            exInfo = "";
            
            // The button stays disabled until the run ends, so a second run cannot start while
            // tasks still write to the bags.
            DetectButton.IsEnabled = false;
            DetectButton.Content = $"检测中...";
            ProgressBar.Visibility = Visibility.Visible;

            // The checks start together on pool threads and each adds to the shared index bags,
            // which take concurrent adds.
            Task<string> networkSpeedTask = Task.Run(() => GetNetworkSpeed());
            Task<string> dnsServerTask = Task.Run(() => GetDNSServer());
            Task<string> memoryInfoTask = Task.Run(() => GetMemoryInfo());
            Task<string> driveInfoTask = Task.Run(() => GetDriveInfo());
            Task<string> cpuUsageTask = Task.Run(() => GetCPUUsage());
            Task<string> systemTimeTask = Task.Run(() => CheckSystemTime());
            


            // Awaiting in row order only orders the writes. The checks already run side by side,
            // so the whole wait lasts about as long as the slowest one.
            _systemParameters[0].Result = await networkSpeedTask;
            _systemParameters[1].Result = await dnsServerTask;
            _systemParameters[2].Result = await memoryInfoTask;
            _systemParameters[3].Result = await driveInfoTask;
            _systemParameters[4].Result = await cpuUsageTask;
            _systemParameters[5].Result = await systemTimeTask;

            // Colouring runs after every task has been awaited, so both bags are complete. Rows
            // the grid has not generated have no container and are skipped.
            updateRowColor(updateColorNums, "red");
            updateRowColor(updateBlackNums, "black");
            DetectButton.IsEnabled = true;
            DetectButton.Content = $"开始检测";
            ProgressBar.Visibility = Visibility.Hidden;
            // A red index from any check makes the summary abnormal.
            if (updateColorNums.Count != 0)
            {
                exInfo = "检测存在异常";
                exInfoText.Foreground = Brushes.Red;
            }
            else
            {
                exInfo = "检测正常";
                exInfoText.Foreground = Brushes.Green;
            }
            exInfoText.Text = exInfo;

        }
        catch (Exception ex)
        {
            // On failure only the button and progress bar are restored; the summary text and row
            // colours stay as they were.
            Logger.Log("检测失败" + ex.Message);
            DetectButton.IsEnabled = true;
            DetectButton.Content = $"开始检测";
            ProgressBar.Visibility = Visibility.Hidden;
        }

    }

    private bool IsNetworkAvailable()
    {
        return NetworkInterface.GetIsNetworkAvailable();
    }

    private string CheckSystemTime()
    {
        Thread.Sleep(1000);
        string time = "";
        var systemTime = GetSystemTime();
        // Without a network the two times cannot be compared, so row 5 is marked red.
        if (IsNetworkAvailable())
        {
            time = GetBeijingTime();
        }
        else
        {
            updateColorNums.Add(5);
            return "网络异常导致无法获取网络时间,系统时间为：" + systemTime;
        }
        // When GetBeijingTime fails it returns "Unknown" or an error text. Neither parses as a
        // TimeSpan, so both end up here.
        if (!TimeSpan.TryParse(time, out var networkTimeSpan))
        {
            updateColorNums.Add(5);
            return $"系统时间为：{systemTime}，网络时间为：{time}";
        }
        // Only the time of day is known, so the difference is taken within half a day either way:
        // 23:59:58 against 00:00:01 is 3 seconds, not nearly 24 hours.
        var systemTimeSpan = TimeSpan.Parse(systemTime);
        var intervalSecond = Math.IEEERemainder((networkTimeSpan - systemTimeSpan).TotalSeconds, 86400);
        // Times less than five seconds apart count as correct: a difference of -3 s stays black,
        // and one of 7 s turns red.
        if (Math.Abs(intervalSecond) < 5)
        {
            updateBlackNums.Add(5);
            return $"系统时间为：{systemTime}，网络时间为：{time}";
        }
        else
        {
            updateColorNums.Add(5);
            return $"系统时间为：{systemTime}，网络时间为：{time}";
        }
    }

    /// <summary>
    /// Returns the server's time as HH:mm:ss, the w32tm sample's local time plus its offset, or
    /// "Unknown" or an error text; CheckSystemTime treats any text that fails TimeSpan parsing as a
    /// failure.
    /// </summary>
    private string GetBeijingTime()
    {
        try
        {
            // Output is read to the end before WaitForExit, so a full output pipe cannot leave
            // both processes waiting on each other.
            using (Process process = new Process())
            {
                // 设置进程启动信息
                process.StartInfo.FileName = "cmd.exe";
                // The command asks the NTP server for one sample and prints only data lines; cmd
                // /C exits once the command finishes.
                process.StartInfo.Arguments = @"/C w32tm /stripchart /computer:ntp1.aliyun.com /dataonly /samples:1";
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;

                // 启动进程并执行命令
                process.Start();

                // 读取命令行输出内容
                string output = process.StandardOutput.ReadToEnd();

                // 关闭进程
                process.WaitForExit();

                // A sample line reads "10:22:01, +00.0123456s": the local time, then the server's
                // offset from it.
                string timePattern = @"([0-9]{2}:[0-9]{2}:[0-9]{2}), ([+-][0-9.]+)s";
                // 使用正则表达式匹配北京时间
                Match timeMatch = Regex.Match(output, timePattern);
                // Example: "23:59:59, +02.0000000s" becomes today at 23:59:59 plus 2 seconds,
                // which rolls into the next day and formats as "00:00:01". The offset is parsed
                // with the invariant culture, so '.' is read as the decimal point whatever the
                // machine's locale.
                return timeMatch.Success ? DateTime.Today.Add(TimeSpan.Parse(timeMatch.Groups[1].Value))
                    .AddSeconds(double.Parse(timeMatch.Groups[2].Value, CultureInfo.InvariantCulture)).ToString("HH:mm:ss") : "Unknown";
            }
        }
        catch (Exception ex)
        {
            // CheckSystemTime cannot parse this text as a time, so it marks the row red.
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Gives the local time of day in 24-hour form, which TimeSpan.Parse in CheckSystemTime
    /// accepts.
    /// </summary>
    private string GetSystemTime()
    {
        // 获取系统当前时间
        DateTime systemTime = DateTime.Now;

        // 格式化输出
        return systemTime.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Sets a row's text colour by grid index; a colorType other than "red" or "black" changes
    /// nothing.
    /// </summary>
    private void updateRowColor(IEnumerable<int> ints, string colorType)
    {
        foreach (int i in ints)
        {
            if (ResultDataGrid.Items.Count > 0 && ResultDataGrid.Columns.Count > 0)
            {
                // ContainerFromIndex returns null for rows the grid has not generated, and those
                // rows are left uncoloured.
                DataGridRow row = (DataGridRow)ResultDataGrid.ItemContainerGenerator.ContainerFromIndex(i);
                if (row != null)
                {
                    if ("red".Equals(colorType))
                    {
                        row.Foreground = Brushes.Red;
                    }
                    if ("black".Equals(colorType))
                    {
                        row.Foreground = Brushes.Black;
                    }
                }
            }
        }
    }

    private void AddSystemParameter(string name, string description, string result)
    {
        SystemParameter systemParameter = new SystemParameter
        {
            Name = name,
            Description = description,
            Result = result
        };
        _systemParameters.Add(systemParameter);
    }

    //0
    private async Task<string> GetNetworkSpeed()
    {
        Thread.Sleep(1000);
        try
        {
            using (WebClient client = new WebClient())
            {
                using (var cts = new CancellationTokenSource())
                {
                    // The token cancels after four seconds, which ends the delay task below and so
                    // limits the wait for the download.
                    cts.CancelAfter(TimeSpan.FromSeconds(4));

                    var startTime = DateTime.Now;
                    var downloadTask = client.DownloadStringTaskAsync("http://www.baidu.com");
                    var cancellationTask = Task.Delay(Timeout.Infinite, cts.Token);

                    // WhenAny completes with whichever task ends first. A cancelled delay counts
                    // as ended, which leads to the timeout branch.
                    var completedTask = await Task.WhenAny(downloadTask, cancellationTask);

                    // A download that ended with an error also reports the timeout text.
                    if (completedTask == downloadTask)
                    {
                        // 网络下载任务先完成

                        if (downloadTask.Status == TaskStatus.Faulted)
                        {
                            updateColorNums.Add(0);
                            return "网络异常：连接超时";
                        }

                        // The host's own addresses are looked up only to build the result text.
                        var ip = "";
                        var hostName = Dns.GetHostName();
                        var ipAddress = Dns.GetHostEntry(hostName).AddressList;
                        foreach (var ip_res in ipAddress)
                        {
                            if (ip_res.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                // The returned ip is the last IPv4 address found.
                                ip = ip_res.ToString();
                            }
                        }


                        // Elapsed time is read after the host address lookup, so it covers both
                        // the download and that lookup.
                        var estimatedTime = (int)(DateTime.Now - startTime).TotalMilliseconds;
                        updateBlackNums.Add(0);
                        return $"网络延迟为{estimatedTime} ms，网速通畅，id地址为：" + ip;
                    }
                    else
                    {
                        // 取消任务先完成
                        updateColorNums.Add(0);
                        return "网络异常：连接超时";
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any exception, including one from the address lookup, reports a timeout and marks
            // row 0 red.
            updateColorNums.Add(0);
            return "网络异常：连接超时";
        }
    }

    private string GetCPUUsage()
    {
        Thread.Sleep(1000);
        try
        {
            // 创建一个新的性能计数器，获取CPU使用率
            using PerformanceCounter cpuCounter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total");
            // 等待一段时间，以确保性能计数器捕获到当前CPU使用率
            System.Threading.Thread.Sleep(1000);

            // 获取当前CPU使用率
            double cpuUsage = cpuCounter.NextValue();

            // 暂停1秒钟后再次获取CPU使用率，以获得更准确的结果
            System.Threading.Thread.Sleep(1000);
            // The first NextValue of this counter only sets a starting sample and usually yields
            // 0. This second read, a second later, gives usage over that second.
            cpuUsage = cpuCounter.NextValue();
            // Any reading, however high, counts as normal; only an exception turns row 4 red.
            updateBlackNums.Add(4);

            return "CPU的使用率为：" + cpuUsage.ToString("0.00") + "%";
        }
        catch (Exception ex)
        {
            updateColorNums.Add(4);
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// The used and total space of a drive, in GB with two decimals.
    /// </summary>
    public static LocalDriverInfo GetDriveInfo(string driveLetter)
    {
        // Example: 500 GB total with 100 GB free gives used "400.00" and total "500.00". The byte
        // counts are subtracted as integers before the division.
        DriveInfo drive = new DriveInfo(driveLetter);
        double gb = 1024.0 * 1024.0 * 1024.0;
        return new LocalDriverInfo
        {
            used = ((drive.TotalSize - drive.AvailableFreeSpace) / gb).ToString("F2"),
            total = (drive.TotalSize / gb).ToString("F2")
        };
    }

    private string GetDriveInfo()
    {
        Thread.Sleep(1000);

        try
        {
            DriveInfo drive = new DriveInfo("C");
            double totalSize = drive.TotalSize / (1024.0 * 1024.0 * 1024.0);
            double freeSpace = drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0);
            // Usage is the used share of the drive in percent. 100 GB total with 8 GB free gives
            // 92, which is above 90, so row 3 turns red; exactly 90 stays black.
            double usedSpace = (1 - (double)drive.AvailableFreeSpace / (double)drive.TotalSize) * 100;
            if (usedSpace > 90)
            {
                updateColorNums.Add(3);
            }
            else
            {
                updateBlackNums.Add(3);
            }

            return $"C盘总大小：{totalSize:F2}GB，剩余空间：{freeSpace:F2}GB，使用率：{usedSpace:F2}%";
        }
        catch (Exception ex)
        {
            updateColorNums.Add(3);
            return "无法获取C盘信息：" + ex.Message;
        }
    }

    private string GetMemoryInfo()
    {
        Thread.Sleep(1000);

        try
        {
            ObjectQuery wql = new ObjectQuery("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
            {
                // Only the first returned object is read. If the query returns none, the method
                // falls through to the final return and adds no index, so row 2 gets neither
                // colour.
                foreach (ManagementBaseObject mo in searcher.Get())
                {
                    ulong totalMemorySize = Convert.ToUInt64(mo["TotalVisibleMemorySize"]);
                    ulong freePhysicalMemory = Convert.ToUInt64(mo["FreePhysicalMemory"]);
                    // The WMI values are in kilobytes, so dividing by 1048576 gives GB, for example
                    // 16777216 KB gives 16.00 GB.
                    float totalMemorySizeInGB = (float)totalMemorySize / 1048576.0f;
                    float freePhysicalMemoryInGB = (float)freePhysicalMemory / 1048576.0f;
                    // Example: 16777216 KB total and 4194304 KB free give 16.00 GB and 4.00 GB and
                    // 75% usage. That is not above 90, so row 2 stays black.
                    float memoryUsage = (1 - freePhysicalMemoryInGB / totalMemorySizeInGB) * 100;
                    if (memoryUsage > 90)
                    {
                        updateColorNums.Add(2);
                    }
                    else
                    {
                        updateBlackNums.Add(2);
                    }
                    return $"系统总内存：{totalMemorySizeInGB:F2} GB，可用内存：{freePhysicalMemoryInGB:F2} GB，使用率：{memoryUsage:F2}%";
                }
            }
        }
        catch (Exception ex)
        {
            updateColorNums.Add(2);
            return "未知";
        }

        return "未知";
    }

    private string GetDNSServer()
    {
        Thread.Sleep(1000);

        try
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var props = networkInterface.GetIPProperties();

                // Returns the first DNS address of the first interface that has any, in the order
                // the interfaces are listed.
                if (props.DnsAddresses.Count > 0)
                {
                    foreach (var dnsAddress in props.DnsAddresses)
                    {
                        updateBlackNums.Add(1);
                        return "DNS地址：" + dnsAddress.ToString();
                    }
                }
            }
            // Finding no DNS address still marks row 1 black; only an exception marks it red.
            updateBlackNums.Add(1);
            return "未检测到DNS连接";
        }
        catch
        {
            updateColorNums.Add(1);
            return "获取DNS地址异常";
        }


    }

}
