/*
 * Starts the helper as a single instance and brings its services up in order. The global error
 * hook is set first. A named mutex and a check of TCP port 53528 then end a second copy before the
 * database is touched. After that DBUtil is initialised and seeded from app settings, the main
 * window is shown, and the print, scan, video, HTTP and third-party helpers are started. DBUtil is
 * the shared store: InitConfig writes it, and later steps read page state and settings from it.
 * Third-party launches, hardware info, HttpServer and the Baidu token and quota work run on
 * background tasks that OnStartup does not wait for.
 */
using print_helper.api;
using print_helper.component.backend.bases;
using print_helper.page.MainPage;
using print_helper.page.Pojo;
using print_helper.util;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using FloatingBall;

namespace print_helper
{
public partial class App : Application
{
    public static FloatingBallWindow floatingBallWindow;

    /// <summary>
    /// Kept in a static field so the named mutex stays referenced for the life of the app.
    /// </summary>
    private static Mutex iMutex;

    public static MainWindow mainWindow;

    /// <summary>
    /// Only listening TCP sockets are checked, so a port held by a UDP socket or by an outgoing
    /// connection counts as free.
    /// </summary>
    public static bool IsPortInUse(int port)
    {
        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        foreach (var endpoint in ipGlobalProperties?.GetActiveTcpListeners())
        {
            if (endpoint.Port == port)
            {
                return true;
            }
        }
        return false;
    }

    public void InitConfig()
    {
        // 云打印配置
        UpdateConfig("splitConfig.cainiao", false);
        UpdateConfig("splitConfig.pinduoduo", false);
        UpdateConfig("splitConfig.jingdong", false);
        UpdateConfig("splitConfig.doudian", false);
        UpdateConfig("splitConfig.kuaishou", false);
        UpdateConfig("splitConfig.vip", false);
        UpdateConfig("splitConfig.xiaohongshu", false);
        UpdateConfig("splitConfig.MTOB", false);
        UpdateConfig("splitConfig.txsph", false);
        UpdateConfig("splitConfig.dewu", false);
        UpdateConfig("splitConfig.aikucun", false);
        // Only this key is converted: its app setting "true" becomes "1", and any other text, or a
        // missing setting, becomes "0".
        UpdateConfig("useWssUrl.pinduoduo", true);
        UpdateConfig("documentTimeout", false);
        UpdateConfig("UploadTimeOut", false);
        UpdateConfig("reperPrintTimeout", false);
        // Unlike the other keys, ftpSave is copied on every start (see UpdateConfig).
        UpdateConfig("ftpSave", false);

    }

    /// <summary>
    /// Seeds one key from app settings into the database only when the database value is null or
    /// empty, so a value changed later in the database wins over the config file. Example: with
    /// needConvert and the setting "true", "1" is stored; "True" stores "0" because the comparison
    /// is case-sensitive.
    /// </summary>
    private void UpdateConfig(string key, bool needConvert = false)
    {
        // 只在数据库中不存在时同步配置文件
        if (string.IsNullOrEmpty(DBUtil.Get(key)))
        {
            string v = ConfigurationManager.AppSettings[key];
            if (needConvert)
            {
                v = "true".Equals(v) ? "1" : "0";
            }
            DBUtil.Set(key, v);
        }
        // ftpSave is the exception: its app setting overwrites the database on every start, even
        // right after the seeding above.
        if ("ftpSave".Equals(key))
        {
            string v = ConfigurationManager.AppSettings[key];

            DBUtil.Set(key, v);
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            // 注册全局异常监听
            ErrorCatcher.Init(this);
              print_helper.util.Logger.Log("注册全局异常监听");
            string appName = "print_helper";
            // initiallyOwned is true, but if another process already created the mutex this
            // process does not own it, so the zero-timeout WaitOne below returns false at once
            // instead of blocking.
            iMutex = new Mutex(true, appName);
            // WaitOne 如果进程不唯一，将弹出对话框提示,关闭进程
            if (!iMutex.WaitOne(0, false))
            {
                if (MessageBox.Show("慧策精灵已经在运行！", "提示", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    // 结束当前应用程序
                    Application.Current.Shutdown();

                    // 结束当前进程
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }
            // The port check comes before DBUtil.Init, so a taken port ends the app without
            // opening the database; any program listening there triggers it, not only a second
            // copy.
            if (IsPortInUse(53528))
            {
                if (MessageBox.Show("助手使用端口53528被占用,请检查", "提示", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    // 结束当前应用程序
                    Application.Current.Shutdown();

                    // 结束当前进程
                    Process.GetCurrentProcess().Kill();
                    return;
                }
            }
              print_helper.util.Logger.Log("业务异常检查");
            // 初始化数据库连接
            DBUtil.Init();
              print_helper.util.Logger.Log("初始化数据库");
            // 同步配置文件到数据库
            InitConfig();
              print_helper.util.Logger.Log("配置文件同步到数据库");
            base.OnStartup(e);
            // 显示窗口
              print_helper.util.Logger.Log("启动主窗体");
            mainWindow = new MainWindow();
            mainWindow.Show();
            // 检查版本升级
            DBUtil.CheckVersion();
            // 获取页面状态
            MainPageState pageState = MainPageState.GetInstance();
            // The continuation runs on a thread-pool thread about three seconds later and is not
            // awaited. A helper is launched only when it has a non-empty path, AutoBoots set and
            // Running false. The working directory is the path up to its last backslash, e.g.
            // "C:\tools\x.exe" gives "C:\tools". A path with no backslash makes Remove throw,
            // which lands in the catch and is logged to the page.
            Task.Delay(3000).ContinueWith(t =>
            {
                // 拉起自启动的第三方工具
                foreach (PlatformHelper helper in pageState.PlatformHelperList)
                {
                    if (helper.ExePath != null && helper.AutoBoots && helper.ExePath.Length != 0 && !helper.Running)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = helper.ExePath,
                                WorkingDirectory = helper.ExePath.Remove(helper.ExePath.LastIndexOf("\\"))
                            });
                        }
                        catch (Exception ex)
                        {
                            pageState.AddLog("组件" + helper.PlatformName + "启动异常，启动路径：" + helper.ExePath);
                        }
                    }
                }
            });
              print_helper.util.Logger.Log("处理三方组件自启动");
            // 处理打印助手自启动
            AutoStartUtil.SetAutoStart(pageState.PrinterHelperAutoBoots);
              print_helper.util.Logger.Log("处理打印助手自启动");
            // 初始化打印组件
            NorvitoPrint.InitPrintLib();
              print_helper.util.Logger.Log("初始化HC打印组件");
            // 设置监听方法 并启动打印服务
            PrintServer.GetInstance().Start(pageState.OnLinkStateChange);
              print_helper.util.Logger.Log("设置组件状态改变监听");

            // 获取所有扫描设备
            CheckScanPlant();
              print_helper.util.Logger.Log("检查扫描设备");

            //cloud print check
            ConfigDialog.GetInstance().CloudPrintCheck();

            Task.Run(() =>
            {
                // 初始化设备信息
                CommonUtil.InitManagement();
            });
              print_helper.util.Logger.Log("初始化硬件信息");

            //bartender初始化，如果没有安装bartender，打印时会进行初始化提示
            BartenderHelper.Init();
              print_helper.util.Logger.Log("bartender初始化");

            // A missing videoOpen value reads as false; any text that is not a boolean string
            // makes Convert.ToBoolean throw, which ends startup in the outer catch.
            bool videoOpen = Convert.ToBoolean(string.IsNullOrEmpty(DBUtil.GetValue("", "videoOpen")) ? "false" : DBUtil.GetValue("", "videoOpen"));
            // Token refresh and quota check are both started without waiting, so neither is
            // ordered against the other or against the steps below.
            if (videoOpen)
            {
                RefreshBaiduToken();
                  print_helper.util.Logger.Log("更新百度网盘授权");
                CheckBaiduQuota();
                  print_helper.util.Logger.Log("检测百度网盘容量");
            }

            VedioDeviceManager.Init();//視頻設備初始化
              print_helper.util.Logger.Log("视频设备初始化");

            Task.Run(() =>
            {
                HttpServer.Init();
            });
              print_helper.util.Logger.Log("HttpServer初始化");

            // Every app setting key and value is written to the log at the end of a startup that
            // got this far.
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                  print_helper.util.Logger.Log(key + " : " + ConfigurationManager.AppSettings[key]);
            }
        }
        catch (Exception ex)
        {
              // Any exception stops all remaining startup steps; only its stack trace is logged,
              // and the app stays in whatever state was reached.
              print_helper.util.Logger.Log("app启动异常：" + ex.StackTrace);
        }
    }
    // 检查扫描器
    public void CheckScanPlant()
    {
        // Scanner set-up runs only when omitSetting is omitCheck or omitStop. A device is created
        // only when exactly one serial port of the scan module type is configured; zero or several
        // are just logged.
        try
        {
            if ("omitCheck".Equals(DBUtil.GetValue("", "omitSetting")) || "omitStop".Equals(DBUtil.GetValue("", "omitSetting")))
            {
                List<EquipmentVo> equipments = DBUtil.GetSerialPorts("", "扫描模块", "");
                if (equipments.Count == 1)
                {
                    //scan 创建扫描仪实例    
                    SerialPortHelper.CreateScanDevice(equipments[0]);
                }
                else if (equipments.Count == 0)
                {
                    Logger.Log(LogType.MAINPAGE, "未找到扫描设备,请检查设备管理是否配置完成");
                }
                else
                {
                    Logger.Log(LogType.MAINPAGE, $"检测到多个扫描设备，数量: {equipments.Count}，请检查设备管理配置");
                }

            }
        }
        catch (Exception ex)
        {
            Logger.Log("发生错误: " + ex.Message);
        }
    }
    // 通过vendorID 和 productID 查找出来扫描设备 备用
    public void GetPlantInfo()
    {
        using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort");
        using ManagementObjectCollection results = searcher.Get();

        // Each result is disposed after its iteration through the using declaration.
        foreach (ManagementObject queryObj in results)
        {
            using ManagementObject device = queryObj;
            string pnpDeviceID = queryObj["PNPDeviceID"]?.ToString();
            // 打印设备信息
            if (!string.IsNullOrEmpty(pnpDeviceID))
            {
                  print_helper.util.Logger.Log(LogType.MAINPAGE, "PNPDeviceID: " + pnpDeviceID);
                // For "A\B&C\D&E", vendorID is "B&C" and productID is "D"; IDs with fewer than
                // three segments are only logged.
                string[] parts = pnpDeviceID.Split('\\');
                if (parts.Length >= 3)
                {
                    string vendorID = parts[1];
                    string productID = parts[2].Split('&')[0];

                      print_helper.util.Logger.Log(LogType.MAINPAGE, "Vendor ID: " + vendorID);
                      print_helper.util.Logger.Log(LogType.MAINPAGE, "Product ID: " + productID);

                }
            }
        }
    }
    /// <summary>
    /// Fire-and-forget: the quota query runs on the thread pool, and any failure is only logged.
    /// </summary>
    private void CheckBaiduQuota()
    {
        Task.Run((async () =>
        {
            try
            {
                await BaseApi.GetBaiduInfo();
            }
            catch
            {
                Logger.Log("检测百度网盘容量失败");
            }
        }));
    }

    /// <summary>
    /// Uses the stored refresh token. Both tokens are replaced only when a response arrives with a
    /// blank error, so a failed refresh keeps the old pair.
    /// </summary>
    private void RefreshBaiduToken()
    {
        Task.Run((async () =>
        {
            try
            {
                var baiduAccess = await BaseApi.RefreshBaiduToken(DBUtil.GetValue("", "baiduRefreshToken"));
                if (baiduAccess != null && string.IsNullOrWhiteSpace(baiduAccess.error))
                {
                    DBUtil.Set("baiduAccessToken", baiduAccess.access_token);
                    DBUtil.Set("baiduRefreshToken", baiduAccess.refresh_token);
                }
            }
            catch
            {
                Logger.Log("更新百度网盘授权失败");
            }
        }));
    }

}
}
