using System.Collections.ObjectModel;
using System.Configuration;
using System.Windows.Threading;
using print_helper.component.backend.bases;
using print_helper.util;

namespace print_helper.page.MainPage;

/// <summary>
/// The main window's state (its DataContext). The members the print path calls name no window
/// type, so they also run where there is no window.
/// </summary>
public class MainPageState : BaseState
{
    private static readonly MainPageState instance = new MainPageState();

    public static MainPageState GetInstance()
    {
        return instance;
    }

    private MainPageState()
    {
        PlatformHelperList = new List<PlatformHelper>
        {
            new PlatformHelper { PlatformName = "菜鸟", Code = "cainiao", Platform = Platform.CN },
            new PlatformHelper { PlatformName = "拼多多", Code = "pinduoduo", Platform = Platform.PDD },
            new PlatformHelper { PlatformName = "抖店", Code = "doudian", Platform = Platform.DD },
            new PlatformHelper { PlatformName = "京东", Code = "jingdong", Platform = Platform.JD },
            new PlatformHelper { PlatformName = "快手", Code = "kuaishou", Platform = Platform.KS },
            new PlatformHelper { PlatformName = "唯品会", Code = "vip", Platform = Platform.WPH },
            new PlatformHelper { PlatformName = "小红书", Code = "xiaohongshu", Platform = Platform.XHS },
            new PlatformHelper { PlatformName = "腾讯视频号", Code = "txsph", Platform = Platform.VIDEONO },
            new PlatformHelper { PlatformName = "爱库存", Code = "aikucun", Platform = Platform.AKC },
            new PlatformHelper { PlatformName = "得物", Code = "dewu", Platform = Platform.DEWU },
            new PlatformHelper { PlatformName = "美团", Code = "MTOB", Platform = Platform.MTOB },
            new PlatformHelper { PlatformName = "小红书(新)", Code = "xiaohongshunew", Platform = Platform.XHSNEW },
        };
    }

    /// <summary>
    /// The main window's dispatcher, set by MainWindow; null where no window exists.
    /// </summary>
    public Dispatcher Dispatcher { get; set; }

    public List<PlatformHelper> PlatformHelperList { get; }

    /// <summary>
    /// DBUtil's auto-start value of each component, in PlatformHelperList's order.
    /// </summary>
    private static readonly string[] autoBootsKeys =
    {
        nameof(DBUtil.CnAutoBoots), nameof(DBUtil.PddAutoBoots), nameof(DBUtil.DdAutoBoots), nameof(DBUtil.JdAutoBoots),
        nameof(DBUtil.KsAutoBoots), nameof(DBUtil.WphAutoBoots), nameof(DBUtil.XhsAutoBoots), nameof(DBUtil.VideoNoAutoBoots),
        nameof(DBUtil.AikucunAutoBoots), nameof(DBUtil.DeWuAutoBoots), nameof(DBUtil.MeiTuanBoots), nameof(DBUtil.XhsNewBoots),
    };

    /// <summary>
    /// The lines the log window shows, newest last. Changed only under a lock on the collection
    /// itself, which the log window also takes (it enables collection synchronization on it), so
    /// worker threads may add lines while the window shows them.
    /// </summary>
    public ObservableCollection<string> LogLines { get; } = new ObservableCollection<string>();

    private List<string> printers = new List<string>();
    /// <summary>
    /// The installed printers, as the print server found them at the last reload.
    /// </summary>
    public List<string> Printers { get => printers; set => SetProperty(ref printers, value); }

    private int pendingTasks;
    public int PendingTasks { get => pendingTasks; set => SetProperty(ref pendingTasks, value); }

    private int sentDocuments;
    public int SentDocuments { get => sentDocuments; set => SetProperty(ref sentDocuments, value); }

    private int printedSuccess;
    public int PrintedSuccess { get => printedSuccess; set => SetProperty(ref printedSuccess, value); }

    public bool PrinterHelperAutoBoots
    {
        get => Convert.ToBoolean(DBUtil.PrinterHelperAutoBoots);
        set
        {
            DBUtil.PrinterHelperAutoBoots = value.ToString();
            OnPropertyChanged(nameof(PrinterHelperAutoBoots));
        }
    }

    public void OnWindowInit()
    {
        UpdatePlatformHelperMessage();
        ReloadPrinters();
    }

    public void AddLog(string log)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + log;
        lock (LogLines)
        {
            LogLines.Add(line);
        }
    }

    public void OnLinkStateChange(IPrintBackend backend, BackendState state)
    {
        PlatformHelper helper = PlatformHelperList.Find(h => h.Code == backend.Code);
        if (helper != null)
        {
            helper.Running = state == BackendState.READY;
        }
        AddLog(backend.Name + (state == BackendState.READY ? "组件已连接" : "组件已断开"));
    }

    /// <summary>
    /// Reads each component's install path, log folder and download address from the settings
    /// (keys exePath.code, logPath.code, downloadUrl.code) and its auto-start from the database.
    /// </summary>
    public void UpdatePlatformHelperMessage()
    {
        for (int i = 0; i < PlatformHelperList.Count; i++)
        {
            PlatformHelper helper = PlatformHelperList[i];
            helper.ExePath = ConfigurationManager.AppSettings["exePath." + helper.Code] ?? "";
            helper.LogPath = ConfigurationManager.AppSettings["logPath." + helper.Code] ?? "";
            helper.DownloadUrl = ConfigurationManager.AppSettings["downloadUrl." + helper.Code] ?? "";
            helper.AutoBoots = Convert.ToBoolean(DBUtil.GetValue("true", autoBootsKeys[i]));
        }
    }

    public void ReloadPrinters()
    {
        PrintServer.GetInstance().ReloadPrinters();
        Printers = PrintServer.GetInstance().Printers();
    }

    public void ChangeAutoBootsSetting(PlatformHelper helper)
    {
        helper.AutoBoots = !helper.AutoBoots;
        DBUtil.SetValue(helper.AutoBoots.ToString(), autoBootsKeys[PlatformHelperList.IndexOf(helper)]);
    }
}
