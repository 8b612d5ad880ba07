/*
 * Drives the print helper's main window. It binds the window to the shared MainPageState, checks
 * for updates and loads stable versions in the background, rebuilds the notification menu from the
 * database, and keeps a tray icon that takes over when the window is hidden. The title bar close
 * button only hides the window to the tray, while the exit, window-close and restart paths ask for
 * confirmation and then end the process outright. Two static maps route incoming messages by type
 * either to global toasts or to a named notification container. Menu handlers open shared, lazily
 * created or fresh dialogs, launch helper programs, and store settings such as the floating ball
 * switch through DBUtil.
 */
using print_helper.Api.Bean;
using print_helper.api;
using print_helper.page.MainPage;
using print_helper.page.MainPage.Omit;
using print_helper.page.Pojo;
using print_helper.util;
using print_helper.widget;
using Rubyer;
using Stylet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using DataFormats = System.Windows.Forms.DataFormats;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
namespace print_helper
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
 
        /// <summary>
        /// Set from the Loaded handler rather than the constructor, so Instance stays null until
        /// the window has loaded; every handler that reads Instance relies on running after that
        /// point.
        /// </summary>
        private static MainWindow _instance;
        /// <summary>
        /// Created in the constructor but left invisible, since a NotifyIcon starts hidden;
        /// OnCloseClick shows it when the window goes to the tray, and the exit paths hide and
        /// dispose it.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// These three dialogs are built on their first click and then kept; their handlers call
        /// init before every Show, so the same window is refreshed on each opening.
        /// </summary>
        private OmitSettingDialog omitSettingDialog;//遗漏打印设置
        private NotPrintDialog notPrintDialog;//遗漏打印查看
        private OmitStopDialog omitStopDialog;// 遗漏打印停用
 
 
 
       
 
        /// <summary>
        /// Also used as the DataContext, so the XAML bindings and the handlers in this class act on
        /// the same state object.
        /// </summary>
        private readonly MainPageState state = MainPageState.GetInstance();
        /// <summary>
        /// Maps a version label to its version record; InitStableVersions replaces the whole map,
        /// and it stays empty until that call completes.
        /// </summary>
        public Dictionary<string, PrintHelperVersion> StableVersionMap = new Dictionary<string, PrintHelperVersion>();
 
        /// <summary>
        /// Order matters here: the state gets the window's Dispatcher before OnWindowInit runs, and
        /// the two async loaders return at their first await and finish later on the UI thread. The
        /// tray icon and notification menu are also set up before the window is ever shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = state;
            // Handed over before OnWindowInit, so that call already sees this window's dispatcher.
            state.Dispatcher = Dispatcher;
            state.OnWindowInit();
            StartCheckUpdateAsync();
            InitStableVersions();
            Loaded += (s, e) =>
            {
                // window loaded
                _instance = this;
                // The window's HwndSource only exists once it is loaded, which is why this runs
                // inside Loaded; the null checks cover a window without a Win32 source.
                var source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(Instance);
                if (source != null && source.CompositionTarget != null)
                {
                    // Forces software rendering for this window only; other windows keep their
                    // default render mode.
                    source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                }
                
            };
            
            System.IO.Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/assert/image/icon.ico"))!.Stream;
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon(iconStream),
                Text = "打印管家",
            };
            // Fills the notification menu at startup, so it reflects what is stored at that
            // moment.
            LoadNotificationsFromDatabase();
            InitLogList();
            _notifyIcon.MouseUp += NotifyIcon_MouseUp;
         
           
        }
        //悬浮球开启关闭属性字段常量
        public static string floatOpenSetting = "floatOpenSetting";
 
        /// <summary>
        /// Only the left and right buttons act; any other button is ignored.
        /// </summary>
        private void NotifyIcon_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                
                // 右键单击时弹出快捷菜单
                ShowCustomContextMenu();
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // 左键单击时还原窗体
                RestoreWindow(); // 还原窗体的方法
            }
        }
        #region 消息通知
        /// <summary>
        /// Routes a received message by its type constant to the Rubyer global toast of the
        /// matching kind; each entry passes content, title and timeout straight through.
        /// </summary>
        public static Dictionary<int, Action<ReceiveMessage>> windowMessageMap = new Dictionary<int, Action<ReceiveMessage>>()
        {
            [MessageTypeConstant.MESSAGE_TYPE_NULL] = NotificationBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_INFO] = InfoBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_WARNING] = WaringBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_SUCCESS] = SuccessBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_ERROR] = ErrorBtn_Click
        };
        /// <summary>
        /// Same routing as windowMessageMap, but each toast goes to the notification container
        /// identified as "NotificationDemo" instead of the global one.
        /// </summary>
        public static Dictionary<int, Action<ReceiveMessage>> windowMainMessageMap = new Dictionary<int, Action<ReceiveMessage>>()
        {
            [MessageTypeConstant.MESSAGE_TYPE_NULL] = NotificationContainerBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_INFO] = InfoContainerBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_WARNING] = WaringContainerBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_SUCCESS] = SuccessContainerBtn_Click,
            [MessageTypeConstant.MESSAGE_TYPE_ERROR] = ErrorContaionBtn_Click
        };
        /// <summary>
        /// Starts the shared log window hidden and off the taskbar; OnClickOpenHelperLogFile makes
        /// it visible again.
        /// </summary>
        public void InitLogList()
        {
            logList.ShowInTaskbar = false;
            logList.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Clears the menu before refilling it, so repeated calls never duplicate items; items
        /// appear in the order DBUtil.getNotifyMessage returns them.
        /// </summary>
        public void LoadNotificationsFromDatabase()
        {
            //清空消息通知列表
            NotificationsMenu.Items.Clear();
            //查询通知信息到消息通知
            foreach (var notification in DBUtil.getNotifyMessage())
            {
                var notificationMenuItem = new MenuItem() {Height = 50,FontSize = 12};
                // Each header stacks the title, cut at 160 pixels with an ellipsis, above a row
                // holding the notification's icon, loaded from its relative path, and its time in
                // gray.
                notificationMenuItem.Header = new StackPanel() { Orientation = Orientation.Vertical, Children =
               {
                  new TextBlock(){Text = notification.Title, FontSize = 16,Width=160,Height=20,TextWrapping=TextWrapping.NoWrap,TextTrimming = TextTrimming.CharacterEllipsis},
                   new StackPanel(){ Orientation=Orientation.Horizontal,Children =
                   {
                       new System.Windows.Controls.Image(){Source = new BitmapImage(new Uri(notification.IconPath, UriKind.Relative)),Width = 20,Height = 15,Margin=new Thickness(-5,0,0,0)},
                       new TextBlock(){Text = notification.NotifyTime,Foreground = new SolidColorBrush(Colors.Gray),FontSize = 12},
                   } }
                }
                };
                // The foreach variable is fresh in each iteration, so every item's handler shows
                // its own notification's title; Instance is read at click time, after the window
                // has loaded.
                notificationMenuItem.Click += (s, e) => new CustomerMessageBox(Instance, "消息通知", notification.Title, MessageBoxButton.OK).ShowDialog();
                NotificationsMenu.Items.Add(notificationMenuItem);
            }
           
        }
        /// <summary>
        /// These windows are created once, when the class is first used, and are shared by every
        /// click; the handlers only show them, so their state carries over between openings.
        /// </summary>
        public static LogList logList = new LogList();//日志查看
        public static ProblemDialog problemDialog = new ProblemDialog();
        public static SystemDetection allDetection = new SystemDetection();
        public static PlatformHelperMain platformHelper = new PlatformHelperMain();
        public static Equipment equipment = new Equipment();
        /// <summary>
        /// The five global handlers map one to one onto Rubyer's global notification kinds, showing
        /// the message for its timeout in milliseconds.
        /// </summary>
        public static void NotificationBtn_Click(ReceiveMessage sendMessage)
        {
            Rubyer.Notification.ShowGlobal(sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void InfoBtn_Click(ReceiveMessage sendMessage)
        {
            Rubyer.Notification.InfoGlobal(sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void WaringBtn_Click(ReceiveMessage sendMessage)
        {
            Rubyer.Notification.WarningGlobal(sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void SuccessBtn_Click(ReceiveMessage sendMessage)
        {
            Rubyer.Notification.SuccessGlobal(sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void ErrorBtn_Click(ReceiveMessage sendMessage)
        {
            Rubyer.Notification.ErrorGlobal(sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void NotificationContainerBtn_Click(ReceiveMessage sendMessage)
        {
            Notification.Show("NotificationDemo", sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void InfoContainerBtn_Click(ReceiveMessage sendMessage)
        {
            Notification.Info("NotificationDemo", sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void WaringContainerBtn_Click(ReceiveMessage sendMessage)
        {
            Notification.Warning("NotificationDemo", sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        public static void SuccessContainerBtn_Click(ReceiveMessage sendMessage)
        {
            Success("NotificationDemo", sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        /// <summary>
        /// Shows a success toast in the named container by passing NotificationType.Success to the
        /// general Show overload; the title defaults to empty and the timeout to 3000 milliseconds.
        /// </summary>
        public static void Success(string containerIdentifier, object content, 
            string title = "", int millisecondTimeOut = 3000)
        {
            Notification.Show(
                containerIdentifier,
                NotificationType.Success,
                content,
                title,
                millisecondTimeOut);
        }
        public static void ErrorContaionBtn_Click(ReceiveMessage sendMessage)
        {
            Notification.Error("NotificationDemo", sendMessage.messageContent, sendMessage.messageTitle, sendMessage.milliSecondTimeOut);
        }

        /// <summary>
        /// Both clear methods ignore their msg argument; this one empties the container
        /// notifications, and ClearBtn_Click empties the global ones.
        /// </summary>
        public static void ClearContainerBtn_Click(string msg)
        {
            Notification.ClearAll();
        }
        public static void ClearBtn_Click(string msg)
        {
            Notification.ClearAllGlobal();
        }
        #endregion 消息通知
        // 显示自定义右键菜单
        private void ShowCustomContextMenu()
        {
            // 创建菜单项
            var contextMenu = new ContextMenu();
            // A new menu is built on every right click, so nothing is kept between openings.
            var menuItem1 = new MenuItem() { Header = "打开主窗体" };
            var menuItem2 = new MenuItem() { Header = "退出助手" };

            menuItem1.Click += (sender, e) =>
            {
                RestoreWindow(); // 当点击菜单项1行为

            };

            menuItem2.Click += (sender, e) =>
            {
                ExitApplication(); // 当点击菜单项2行为
            };

            // 将这些菜单项添加到右键菜单中
            contextMenu.Items.Add(menuItem1);
            contextMenu.Items.Add(menuItem2);
            // 将菜单设置在鼠标位置
            contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            // 显示菜单
            contextMenu.IsOpen = true;
            contextMenu.LostFocus += (sender, e) => { contextMenu.IsOpen = false; };
            //菜单关闭时移除鼠标捕获
            contextMenu.Closed += (s, e) =>
            {
                Mouse.Capture(null);
            };
            // Capturing the mouse on the menu's subtree sends clicks to the menu while it is open;
            // the Closed handler above releases the capture when the menu closes.
            Mouse.Capture(contextMenu, CaptureMode.SubTree);
        }


        // 托盘打开事件方法
        public static void RestoreWindow()
        {
            // Undoes OnCloseClick. It shows the hidden window, puts it back on the taskbar,
            // restores it from minimized and activates it. The tray icon itself stays visible.
            var mainWindow = MainWindow.Instance;
            if (!mainWindow.IsVisible)
            {
                mainWindow.Show();
            }
            mainWindow.ShowInTaskbar = true;
            mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
        }

        /// <summary>
        /// Nothing happens unless the user confirms. On confirm it closes BartenderHelper, removes
        /// the tray icon so no stale icon is left, asks the application to shut down, and then
        /// kills the process so it ends at once.
        /// </summary>
        private void ExitApplication()
        {
            var customerMessageBox = new CustomerMessageBox(Instance, "提示", "退出助手可能导致打印中断，确定要退出吗？", MessageBoxButton.OKCancel);
            customerMessageBox.OnEnsureButtonClickListener += () =>
                    {
                        BartenderHelper.Close();
                        _notifyIcon.Visible = false; // 隐藏托盘图标
                        _notifyIcon.Dispose();
                        Application.Current.Shutdown();
                        Process.GetCurrentProcess().Kill();
                    };
            customerMessageBox.ShowDialog();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HelpRedDot.Visibility = Visibility.Collapsed;
        }

        public void BringWindowToFront()
        {
            // 如果窗口处于最小化状态，恢复窗口显示
            if (Instance.WindowState == WindowState.Minimized)
            {
                Instance.WindowState = WindowState.Normal;
            }
            // 将窗口置顶显示
            Instance.Activate();
            // Setting Topmost on and straight off lifts the window above others without leaving it
            // pinned on top.
            Instance.Topmost = true;
            Instance.Topmost = false;  // 这样做确保窗口获得焦点
            Instance.Focus();
        }

        public static MainWindow Instance => _instance;

        /// <summary>
        /// Only toggles the two red-dot markers. Both start hidden and stay hidden if the request
        /// returns null or fails. They turn visible on success, the same condition under which
        /// CheckUpdateAsync opens the upgrade dialog.
        /// </summary>
        private async void StartCheckUpdateAsync()
        {
            CheckHelpRedDotMenu.Visibility = Visibility.Collapsed;
            CheckHelpRedDot.Visibility = Visibility.Collapsed;
            BaseResponse<PrintHelperVersion>? baseResponse = await BaseApi.GetVersion(Constant.version);
            if (baseResponse == null)
            {
                return;
            }
            if (baseResponse.Success())
            {
                CheckHelpRedDotMenu.Visibility = Visibility.Visible;
                CheckHelpRedDot.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Fills the stable versions that a version switch may go to, and the menu listing them.
        /// </summary>
        private async void InitStableVersions()
        {
            // Until this await completes, StableVersionMap is the empty map from its initializer,
            // so StableVersionUpdate reports any version as missing during that time.
            StableVersionMap = await PrintServer.GetStableVersions();
            // Each menu item's DataContext becomes one key string, which OnVersionClick reads back
            // to look up the version.
            StableVersionMenu.ItemsSource = StableVersionMap.Keys;
        }

        public void OnProblemClick(object sender, RoutedEventArgs e)
        {
            problemDialog.ShowInTaskbar = false;
            problemDialog.Show();
        }

        public void OnDetectionClick(object sender, RoutedEventArgs e)
        {
            allDetection.ShowInTaskbar = false;
            allDetection.Show();
        }
        public void OnPlatformHelperMainClick(object sender, RoutedEventArgs e)
        {
            // A new window is created only if the static field has been set to null; otherwise the
            // shared instance is reused.
            platformHelper = platformHelper ?? new PlatformHelperMain();
            platformHelper.ShowInTaskbar = false;
            platformHelper.Show();
        }
        private void OnOmitSettingClick(object sender, RoutedEventArgs e)
        {
            if (omitSettingDialog == null)
            {
                omitSettingDialog = new OmitSettingDialog();
                omitSettingDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                omitSettingDialog.Owner = MainWindow.Instance;
            }
            // The omit setting dialog is handed the main window on each init call; the other two
            // omit dialogs are initialized without arguments.
            omitSettingDialog.init(MainWindow.Instance);
            omitSettingDialog.Show();
        }
        private void OnOmitCheckClick(object sender, RoutedEventArgs e)
        {
            if (notPrintDialog == null)
            {
                notPrintDialog = new NotPrintDialog();
                notPrintDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                notPrintDialog.Owner = MainWindow.Instance;
            }
            notPrintDialog.init();
            notPrintDialog.Show();
        }
        private void OnOmitStopClick(object sender, RoutedEventArgs e)
        {
            if (omitStopDialog == null)
            {
                omitStopDialog = new OmitStopDialog();
                omitStopDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                omitStopDialog.Owner = MainWindow.Instance;
            }
            omitStopDialog.init();
            omitStopDialog.Show();
        }
        private void OnConfigClick(object sender, RoutedEventArgs e)
        {
           
            // A new dialog is made on every click and shown modally at a fixed 50 pixel offset
            // from the main window's top-left corner; a main window at Left 100, Top 80 opens it
            // at 150, 130.
            var configDialog = new ConfigDialog();
            double offsetX = 50; // Offset from the left edge of the main window
            double offsetY = 50; // Offset from the top edge of the main window
            configDialog.Left = Instance.Left + offsetX;
            configDialog.Top = Instance.Top + offsetY;
            configDialog.Owner = Instance;
            configDialog.ShowDialog();
        }
        public void OnPlantClick(object sender, RoutedEventArgs e)
        {
            equipment.ShowInTaskbar = false;
            equipment.Show();
        }
        private void OnVersionClick(object sender, RoutedEventArgs e)
        {
            // The clicked item's DataContext is the version key bound by InitStableVersions.
            StableVersionUpdate((e.OriginalSource as MenuItem)?.DataContext?.ToString());
        }
        /// <summary>
        /// Looks the version up, optionally marks it mandatory, and opens the check update dialog
        /// relabelled for switching. Unlike CheckUpdateAsync, it shows the dialog modeless; the
        /// main window is shown first if it was hidden to the tray, so it can own the dialog.
        /// </summary>
        public void StableVersionUpdate(string version, bool forced = false)
        {
            // GetValueOrDefault yields null for an unknown key, which leads to the not-found
            // message.
            var printHelperVersion = StableVersionMap.GetValueOrDefault(version);
            if (printHelperVersion == null)
            {
                new CustomerMessageBox(Instance, "提示", "该版本不存在!", MessageBoxButton.OK).ShowDialog();
                return;
            }
            // A forced switch sets MustUpgrade to 1 on the record before the dialog is built from
            // it.
            if (forced)
            {
                printHelperVersion.MustUpgrade = 1;
            }
            var checkUpdateDialog = new page.MainPage.UpdateDialog.CheckUpdateDialog(printHelperVersion)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (!Instance.IsVisible)
            {
                Instance.Show();
            }
            checkUpdateDialog.title.Text = "版本：";
            checkUpdateDialog.handle.Content = "切换";
            checkUpdateDialog.Owner = Instance;
            checkUpdateDialog.Show();
        }


        /// <summary>
        /// Restores the floating ball switch from the stored setting when the button loads. Only
        /// the exact text "floatOpen" turns it on: the ball window is created if needed, placed
        /// near the bottom right, shown, and the button is checked. Any other value unchecks the
        /// button, and an exception is only logged.
        /// </summary>
        private void ToggleButton_Loaded(object sender, RoutedEventArgs e)
        {
            //设置悬浮球开关按钮的默认选中值
           
            try
            {
                // 获取发送者作为ToggleButton
                var toggleButton = sender as ToggleButton;
                string floatOpen = DBUtil.GetValue("floatClose", floatOpenSetting);
                if ("floatOpen".Equals(floatOpen))
                {
                    // 如果悬浮球窗口未初始化，则进行初始化
                    if (App.floatingBallWindow == null)
                    {
                        App.floatingBallWindow = new FloatingBall.FloatingBallWindow();
                    }
                    //获取当前机器屏幕宽高
                    Double rightEdge = System.Windows.SystemParameters.WorkArea.Width;
                    Double bottomEdge = System.Windows.SystemParameters.WorkArea.Height;

                    // 计算悬浮球窗口的左侧偏移值，使其与右侧边缘相距200像素
                    double fWindowWidth = App.floatingBallWindow.Width;
                    double fWindowHeight = App.floatingBallWindow.Height;
                    // Example: a work area width of 1920 and a ball width of 80 give Left = 1920 -
                    // 80 - 200 = 1640; a height of 1040 and a ball height of 80 give Top = 1040 -
                    // 80 - 100 = 860.
                    App.floatingBallWindow.Left = rightEdge - fWindowWidth - 200;
                    // 计算悬浮球窗口的顶部偏移值，使其与底部边缘相距100像素
                    App.floatingBallWindow.Top = bottomEdge - fWindowHeight - 100;
                    // 显示悬浮球窗口
                    App.floatingBallWindow.Show();

                    // 设置ToggleButton为选中状态：开关右移
                    toggleButton.IsChecked = true;
                }
                else
                {
                    // 设置ToggleButton为未选中状态：开关左移
                    toggleButton.IsChecked = false;
                }

            }
            catch (Exception ex)
            {
                // 记录异常信息并显示悬浮球启动失败的提示
                Logger.Log(LogType.normal, "悬浮球启动失败" + ex);
            }
           
            
        }
  
        /// <summary>
        /// Saves the switch as open, then creates, positions and shows the ball with the same
        /// arithmetic as ToggleButton_Loaded. Checking an unchecked button in ToggleButton_Loaded
        /// also raises this event, so at startup the setting is written again and the ball placed a
        /// second time.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            //设置按钮选中并设置悬浮球方法开启
            DBUtil.Set(floatOpenSetting, "floatOpen");
            // 如果悬浮球窗口未初始化，则进行初始化
            if (App.floatingBallWindow == null)
            {
                App.floatingBallWindow = new FloatingBall.FloatingBallWindow();
            }
            //获取当前机器屏幕宽高
            Double rightEdge = System.Windows.SystemParameters.WorkArea.Width;
            Double bottomEdge = System.Windows.SystemParameters.WorkArea.Height;

            // 计算悬浮球窗口的左侧偏移值，使其与右侧边缘相距200像素
            double fWindowWidth = App.floatingBallWindow.Width;
            double fWindowHeight = App.floatingBallWindow.Height;
            App.floatingBallWindow.Left = rightEdge - fWindowWidth - 200;
            // 计算悬浮球窗口的顶部偏移值，使其与底部边缘相距100像素
            App.floatingBallWindow.Top = bottomEdge - fWindowHeight - 100;
            // 显示悬浮球窗口
            App.floatingBallWindow.Show();
            App.floatingBallWindow.Visibility= Visibility.Visible;
        }

        /// <summary>
        /// Collapses rather than closes the ball window, so a later check can show the same
        /// instance again.
        /// </summary>
        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            //设置按钮取消选中并设置悬浮球隐藏
            DBUtil.Set(floatOpenSetting, "floatClose");
            App.floatingBallWindow.Visibility=Visibility.Collapsed;
        }

        /// <summary>
        /// Requests version info for Constant.version. A null response ends silently, and a failed
        /// one shows its message only when showErrorTip is true, as it is from OnCheckRefreshClick.
        /// Success opens the modal upgrade dialog for the returned version, showing the main window
        /// first if it is hidden.
        /// </summary>
        private async void CheckUpdateAsync(bool showErrorTip = false)
        {
            BaseResponse<PrintHelperVersion>? response = await BaseApi.GetVersion(Constant.version);
            if (response == null)
            {
                return;
            }
            if (!response.Success())
            {
                if (showErrorTip)
                {
                    new CustomerMessageBox(Instance, "提示", response.msg, MessageBoxButton.OK).ShowDialog();
                }
                return;
            }
            var updateDialog = new page.MainPage.UpdateDialog.CheckUpdateDialog(response.data)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (!Instance.IsVisible)
            {
                Instance.Show();
            }
            updateDialog.title.Text = "最新版本：";
            updateDialog.handle.Content = "升级";
            updateDialog.Owner = Instance;
            updateDialog.ShowDialog();
        }

        private void OnMinClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        public void RestoreWindowState()
        {
            this.WindowState = WindowState.Normal;
        }
        /// <summary>
        /// Every close request is cancelled up front. The window goes away only when the user
        /// confirms, and then through the same shutdown sequence as ExitApplication rather than a
        /// normal close.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            CustomerMessageBox customerMessageBox = new CustomerMessageBox(Instance, "提示", "退出助手可能导致打印中断，确定要退出吗？", MessageBoxButton.OKCancel);
            customerMessageBox.OnEnsureButtonClickListener += () =>
            {
                BartenderHelper.Close();
                // The tray icon is removed before the kill, as in ExitApplication.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                Application.Current.Shutdown();
                Process.GetCurrentProcess().Kill();
            };
            customerMessageBox.OnCancelButtonClickListener += () =>
            {
                e.Cancel = true;
            };
            // Only the ensure button exits, so a dialog dismissed without either button keeps the
            // window open, as cancel does.
            e.Cancel = true;
            customerMessageBox.ShowDialog();
        }
        /// <summary>
        /// The close button hides the window to the tray instead of closing it: the window leaves
        /// the taskbar and the tray icon appears. RestoreWindow or the tray menu brings it back.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Instance.WindowStyle = WindowStyle.None;
            Instance.ShowInTaskbar = false;
            _notifyIcon.Visible = true;
            Instance.Hide();
        }
        private void OnTopbarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the user drag the window by its top bar while the left button is held.
            DragMove();
        }

        /// <summary>
        /// Acts on the PlatformHelper in the clicked button's Tag. A running helper gets its window
        /// opened, an installed one is started from its path, and one without a path triggers an
        /// offer to download it. A sender that is not a Button with such a tag is ignored.
        /// </summary>
        private async void OnPlatfromClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
            {
                return;
            }
            if (!(button.Tag is PlatformHelper helper))
            {
                return;
            }
            if (helper.Running)
            {
                WindowHelper.OpenWindow(helper);
                return;
            }
            //强刷一次监控，保证安装的监控透传是准的
            state.UpdatePlatformHelperMessage();
            if (!string.IsNullOrEmpty(helper.ExePath))
            {
                try
                {
                    // The working directory is the path up to its last backslash, so
                    // C:\Tools\helper.exe runs in C:\Tools. A path with no backslash makes Remove
                    // throw, and the catch turns that into a log entry like any other start
                    // failure.
                    Process.Start(new ProcessStartInfo() { FileName = helper.ExePath, WorkingDirectory = helper.ExePath.Remove(helper.ExePath.LastIndexOf("\\")) });
                }
                catch (Exception)
                {
                    state.AddLog("组件" + helper.PlatformName + "启动异常，启动路径：" + helper.ExePath);
                }
            }
            else
            {
                var customerMessageBox = new CustomerMessageBox(Instance, "提示", "是否安装" + helper.PlatformName + "组件?", MessageBoxButton.OKCancel);
                // The handler is async: the download dialog stays open, modeless, while
                // DownloadFile runs, and closes once the download completes.
                customerMessageBox.OnEnsureButtonClickListener += async () =>
                {
                    var downloadPlatformDialog = new page.MainPage.UpdateDialog.DownloadPlatformDialog(helper.PlatformName)
                    { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Instance };
                    downloadPlatformDialog.Show();
                    await downloadPlatformDialog.DownloadFile(helper.DownloadUrl);
                    downloadPlatformDialog.Close();
                };
                customerMessageBox.ShowDialog();
            }
        }


        private void OnOpenLogMenuClick(object sender, RoutedEventArgs e)
        {
            // A new Window1 is opened on every click.
            var open = new Window1();
            open.Show();
        }

        /// <summary>
        /// On confirm, launches a new copy of the current executable and then kills this process;
        /// if the module path is empty, nothing happens and the app keeps running.
        /// </summary>
        private void OnRestartMenuClick(object sender, RoutedEventArgs e)
        {
            CustomerMessageBox customerMessageBox = new CustomerMessageBox(Instance, "提示", "重启助手可能导致打印中断，确定要重启吗？", MessageBoxButton.OKCancel);
            customerMessageBox.OnEnsureButtonClickListener += () =>
            {
                string fileName = Process.GetCurrentProcess().MainModule.FileName;
                if (!string.IsNullOrEmpty(fileName))
                {
                    Process.Start(fileName);
                    Process.GetCurrentProcess().Kill();
                }
            };
            customerMessageBox.ShowDialog();
        }

        private void OnRefreshPrinterMenuClick(object sender, RoutedEventArgs e)
        {
            state.ReloadPrinters();
            // The success message follows once ReloadPrinters returns, without checking any
            // result.
            new CustomerMessageBox(Instance, "提示", "打印机列表刷新成功", MessageBoxButton.OK).ShowDialog();
        }

        private void OnAboutMenuClick(object sender, RoutedEventArgs e)
        {
            new AboutDialog
            { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Instance }.ShowDialog();
        }

        // 该方法打开当前操作系统的设备和打印机选项
        public void OpenDevicesAndPrinters(object sender, RoutedEventArgs e)
        {
            // Windows 11 also reports major version 10, so both it and Windows 10 go to the
            // settings page URI, and older systems go to the control panel. UseShellExecute lets
            // the shell resolve the URI and the control command; failures are only logged.
            try
            {
                // 检查当前的操作系统是否为Windows 10或11
                if (Environment.OSVersion.Version.Major >= 10)
                {
                    // 打开Windows的打印机和设备面板
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "ms-settings:printers",
                        UseShellExecute = true
                    });
                }
                else
                {
                    // 对于Windows的早期版本，使用control命令
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "control",
                        Arguments = "printers",
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log("获取当前操作系统版本打开打印机选项失败" + ex.Message);
            }
        }
        private void OnPrinterSettingMenuClick(object sender, RoutedEventArgs e)
        {
            PrintDocument printDoc = new PrintDocument();

            PrinterSettings printSettings = printDoc.PrinterSettings;
            // The printer name comes from the clicked menu item's DataContext. The properties
            // dialog then runs on a thread-pool thread, so the UI thread is not blocked while it
            // is open.
            printSettings.PrinterName = ((MenuItem)e.OriginalSource).DataContext.ToString() ?? string.Empty;

            // Call the method in a separate thread
            Task.Run(() => PrinterHelper.OpenPrinterPropertiesDialog(printSettings));
        }

        private void OnHelpMenuClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the help page in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://help.example/print-helper/guide",
                UseShellExecute = true
            });
        }


        private void OnVedioDevicePreviewClick(object sender, RoutedEventArgs e)
        {
            // Opens the camera preview only when the stored videoOpen flag is on; otherwise it
            // points the user to the settings. An empty flag counts as false, and
            // Convert.ToBoolean accepts only true or false text in any letter case, throwing
            // FormatException on anything else.
            bool videoOpen = Convert.ToBoolean(string.IsNullOrEmpty(DBUtil.GetValue("", "videoOpen")) ? "false" : DBUtil.GetValue("", "videoOpen"));
            if (videoOpen)
            {
                var size = DBUtil.GetValue(null, "watermarkFontSize");
                var color = DBUtil.GetValue(null, "watermarkFontColor");
                var locate = DBUtil.GetValue(null, "watermarkLocation");
                var device = DBUtil.GetValue("", "videoDevice");
                // Defaults to "0" and is parsed with int.Parse when the preview opens.
                var deviceConfig = DBUtil.GetValue("0", "videoDeviceConfig");

                // With no camera found, a modeless notice is shown and the method returns.
                if (VedioUtil.GetVideoDevices().Count < 1)
                {
                    new CustomerMessageBox(this, "提示", "系统没有检测到摄像头设备,请检查摄像头连接", MessageBoxButton.OK)
                    {
                        ShowInTaskbar = false,
                    }.Show();
                    return;
                }

                // With no stored device, the moniker string of the camera at index 0 of the
                // detected list is used.
                if (string.IsNullOrEmpty(device))
                {
                    device = VedioUtil.GetVideoDevices()[0].MonikerString;
                }

                new VedioDialog(device, int.Parse(deviceConfig), size, color, locate, 1)
                {
                    ShowInTaskbar = false,
                }.ShowDialog();
            }
            else
            {
                new CustomerMessageBox(this, "提示", "请前往设置中心->高级设置中开启视频功能", MessageBoxButton.OK)
                {
                    ShowInTaskbar= false,
                }.Show();
            }
        }
        
        

        private void OnFeedbackMenuClick(object sender, RoutedEventArgs e)
        {
            // Builds a feedback page address from the session id, app version, key and a Unix
            // timestamp in seconds, then opens it in the default browser. Convert.ToInt64 rounds
            // to the nearest second with ties to even, so 12.5 seconds gives 12 and 13.5 gives 14.
            var seconds = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0))
            .TotalSeconds;
            var timestamp = Convert.ToInt64(seconds).ToString();
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://feedback.example/#/complaint_proposal2?sid=" + PrintServer.GetInstance().GetSID()
                + "&uid=1987&version=" + Constant.version + "&key=" + CommonUtil.GetKey() + "&pl=tm&uname=user&timestamp=" + timestamp,
                UseShellExecute = true
            });
        }

        private void OnDownloadVisualPrinterClick(object sender, RoutedEventArgs e)
        {
            // Opens a printer installer download in the default browser; the app itself downloads
            // nothing here.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://static.example/production/download/printer/BullzipPDFPrinter_14_5_0_2974.exe",
                UseShellExecute = true
            });
        }


        private void OnPrinterHelperAutoBootsMenuClick()
        {
            // The flag is flipped first, so SetAutoStart receives the new value.
            state.PrinterHelperAutoBoots = !state.PrinterHelperAutoBoots;
            AutoStartUtil.SetAutoStart(state.PrinterHelperAutoBoots);
        }

        private void OnCheckRefreshClick(object sender, RoutedEventArgs e)
        {
            CheckUpdateAsync(true);
        }
        /// <summary>
        /// A Border tagged with a PlatformHelper toggles that helper's auto boot setting through
        /// the state. A Border with any other tag toggles the print helper's own auto start, and
        /// any other sender is ignored.
        /// </summary>
        private void OnAutoBootsClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border border))
            {
                return;
            }
            if (!(border.Tag is PlatformHelper platformHelper))
            {
                OnPrinterHelperAutoBootsMenuClick();
                return;
            }
            state.ChangeAutoBootsSetting(platformHelper);
        }

        private void OnAutoBootsMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marks the mouse-up as handled, so it does not bubble further to ancestor elements.
            e.Handled = true;
        }

        private void OnClickOpenHelperLogFile(object sender, RoutedEventArgs e)
        {
            // Reverses the hidden state set by InitLogList before showing the shared log window.
            logList.Visibility= Visibility.Visible;
            logList.Show();
        }
    }
}
