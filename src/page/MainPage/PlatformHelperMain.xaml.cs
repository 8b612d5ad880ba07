/*
 * Shows a window of third-party platform helper components, one row per entry in the shared
 * MainPageState list, each with a running indicator, an auto-start combo box, a log link and an
 * open link. UpdateEllipseColors copies each helper's AutoBoots and Running state into its row,
 * both on load and whenever the one-argument OnAutoBootChanged is called. The combo boxes'
 * SelectionChanged events send user choices back to the state object and to DBUtil. Hyperlink and
 * combo box Tags carry a list index, so the rows must follow the list order. The close handler
 * only hides the window.
 */
using Newtonsoft.Json;
using print_helper.util;
using print_helper.widget;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Ellipse = System.Windows.Shapes.Ellipse;
using Point = System.Windows.Point;
using print_helper.page.MainPage.UpdateDialog;
using Window = System.Windows.Window;

namespace print_helper.page.MainPage
{
    /// <summary>
    /// PlatformHelperMain.xaml 的交互逻辑
    /// </summary>
    public partial class PlatformHelperMain : Window
    {
        /// <summary>
        /// Order matters: SetEllipseColor selects index 0 when AutoBoots is true and index 1 when
        /// it is false, so the true item must stay first.
        /// </summary>
        public ObservableCollection<AutoOpenItem> AutoOpenList { get; } = new ObservableCollection<AutoOpenItem>
        {
            
            new AutoOpenItem { Key = true, Value = "自启" },
            new AutoOpenItem { Key = false, Value = "不自启" },
        };
        
        private readonly MainPageState state = MainPageState.GetInstance();
        /// <summary>
        /// Holds the list reference taken when the window is built. UpdateEllipseColors binds
        /// indices 0 to 11 to fixed rows, and the hyperlink and combo box Tags index into this same
        /// list.
        /// </summary>
        private List<PlatformHelper> PlatformHelperLists = MainPageState.GetInstance().PlatformHelperList;
        
        public class AutoOpenItem
        {
            public bool Key { get; set; }
            public string Value { get; set; }
        }
        
        public PlatformHelperMain()
        {
            InitializeComponent();
            Loaded += PlatformHelperMain_Loaded;
            // The window is its own DataContext, so bindings in it resolve against its properties,
            // such as AutoOpenList.
            DataContext = this;
            dewuGuanWang.NavigateUri = new Uri("https://open.dewu.com/#/doc?id=1014080083&pid=1010545078&type=article");
        }

        /// <summary>
        /// Counts this window's SelectionChanged events from its first load. Once it reaches the
        /// list count it stays there.
        /// </summary>
        public int selectionChangedCount = 0;

        /// <summary>
        /// Ignores the first events, one per list entry, which arrive while the rows are being
        /// filled in. After that, each event with a new value flips the helper's auto-start setting
        /// through the state object and stores the selected value under the combo box's Name.
        /// Example: with 12 helpers, events 1 to 12 only raise the counter to 12, and the 13th is
        /// the first one handled.
        /// </summary>
        public void OnAutoBootChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (selectionChangedCount == PlatformHelperLists.Count)
                {
                    ComboBox comboBox = sender as ComboBox;
                    // The combo box Tag is the helper's list index. A Tag that is missing or out
                    // of range throws, and the catch below logs it.
                    PlatformHelper platformHelper = PlatformHelperLists[Convert.ToInt32(comboBox.Tag)];
                    // A refresh that only shows the stored setting is no user change.
                    if (Equals(comboBox.SelectedValue, platformHelper.AutoBoots))
                    {
                        return;
                    }
                    // The state change receives only the helper, while the chosen value itself is
                    // persisted by DBUtil, keyed by the combo box Name.
                    state.ChangeAutoBootsSetting(platformHelper);
                    DBUtil.SetValue(comboBox?.SelectedValue?.ToString(), comboBox.Name);
                }
                else
                {
                    selectionChangedCount = selectionChangedCount + 1;
                }
            }
            catch (Exception exception)
            {
                Logger.Log(LogType.ERROR, "三方组件新界面改变自启错误" + exception);
            }
        }
        
        private void RefreshUI()
        {
            UpdateEllipseColors();
        }
        
        /// <summary>
        /// Takes a helper but repaints every row, because RefreshUI reads the whole list. Errors
        /// are logged, not thrown.
        /// </summary>
        public void OnAutoBootChanged(PlatformHelper platformHelper)
        {
            try
            {
                RefreshUI();
            }
            catch (Exception e)
            {
               Logger.Log(LogType.ERROR, "三方组件新界面改变自启错误" + e);
            }
        }
        
        private void PlatformHelperMain_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateEllipseColors();
        }
        
        /// <summary>
        /// Rows are bound by position. If the list has fewer than 12 entries, the first missing
        /// index throws and the catch logs it. Rows before that index keep their new values,
        /// because each SetEllipseColor call finishes before the next starts.
        /// </summary>
        public void UpdateEllipseColors()
        {
            try
            {
                SetEllipseColor(cainiaoOpenColour, cainiaoOpen, CnAutoBoots, PlatformHelperLists[0]);
                SetEllipseColor(pinduoduoOpenColour, pinduoduoOpen, PddAutoBoots, PlatformHelperLists[1]);
                SetEllipseColor(doudianOpenColour, doudianOpen, DdAutoBoots, PlatformHelperLists[2]);
                SetEllipseColor(jingdongOpenColour, jingdongOpen, JdAutoBoots, PlatformHelperLists[3]);
                SetEllipseColor(kuaishouOpenColour, kuaishouOpen, KsAutoBoots, PlatformHelperLists[4]);
                SetEllipseColor(vipOpenColour, vipOpen, WphAutoBoots, PlatformHelperLists[5]);
                SetEllipseColor(xiaohongshuOpenColour, xiaohongshuOpen, XhsAutoBoots, PlatformHelperLists[6]);
                SetEllipseColor(txsphOpenColour, txsphOpen, VideoNoAutoBoots, PlatformHelperLists[7]);
                SetEllipseColor(aikucunOpenColour, aikucunOpen, AikucunAutoBoots, PlatformHelperLists[8]);
                SetEllipseColor(dewuOpenColour, dewuOpen, DeWuAutoBoots, PlatformHelperLists[9]);
                SetEllipseColor(MTOBOpenColour, MTOBOpen, MeiTuanBoots, PlatformHelperLists[10]);
                SetEllipseColor(XhsNewOpenColour, XhsNewOpen, XhsNewBoots, PlatformHelperLists[11]);
            }
            catch (Exception e)
            {
                Logger.Log(LogType.ERROR, "设置三方组件启动界面错误" + e);
            }
        }
        
        private void SetEllipseColor(Ellipse ellipse, TextBlock textBlock, ComboBox comboBox, PlatformHelper platformHelper)
        {
             // Dispatcher.Invoke runs the updates on the window's UI thread and waits for them, so
             // this method can be called from other threads. Changing SelectedIndex can raise
             // SelectionChanged; the equality check in OnAutoBootChanged then returns early when
             // the selection already equals AutoBoots.
             Dispatcher.Invoke(() =>
             {
                if (platformHelper.AutoBoots)
                {
                    comboBox.SelectedIndex = 0;
                }
                else
                {
                    comboBox.SelectedIndex = 1;
                }
                if (platformHelper.Running)
                {
                    textBlock.Text = "已开启";
                    ellipse.Fill = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    textBlock.Text = "未开启";
                    ellipse.Fill = new SolidColorBrush(Colors.Red);
                }
             });
        }
        
        /// <summary>
        /// Passes the link to the shell so the default handler opens it. Setting Handled stops the
        /// hyperlink's own navigation.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        
        /// <summary>
        /// Opens Explorer on the log folder of the helper whose list index is in the hyperlink Tag.
        /// </summary>
        private void Check_Log(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            if (hyperlink != null)
            {
                PlatformHelper platformHelper = PlatformHelperLists[Convert.ToInt32(hyperlink.Tag)];
                if (platformHelper == null)
                {
                    return;
                }

                // When a path is empty, UpdatePlatformHelperMessage is asked to refresh the helper
                // data. The checks below still read the same helper object afterwards.
                if (platformHelper.LogPath.Length == 0)
                {
                    state.UpdatePlatformHelperMessage();
                }

                // With no executable path the component counts as not installed, so the user is
                // asked to install it and no folder opens.
                if (platformHelper.ExePath.Length == 0)
                {
                    state.UpdatePlatformHelperMessage();
                    new CustomerMessageBox(this, "提示", "请安装最新版组件",
                        MessageBoxButton.OK).Show();
                    return;
                }

                // For the WPH helper, the log folder is always taken as vip-printer under roaming
                // application data. It is written back to the shared helper object, overwriting
                // any earlier LogPath.
                if (platformHelper.Platform == Platform.WPH)
                {
                    // 特殊处理 get %APPDATA% 获取日志文件夹
                    string appdataPath = System.Environment.GetFolderPath
                        (System.Environment.SpecialFolder.ApplicationData);
                    platformHelper.LogPath = Path.Combine(appdataPath, "vip-printer");
                }

                // The /root, switch makes Explorer open with that folder as its root.
                Process.Start(new ProcessStartInfo("Explorer")
                {
                    Arguments = "/root," + platformHelper.LogPath
                });

            }
        }
        
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down and throws otherwise.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        
        
        /// <summary>
        /// If the helper is running, WindowHelper brings up its window. Otherwise the helper data
        /// is refreshed and its executable started; with no executable path, an install prompt
        /// leads to a download instead.
        /// </summary>
        private void OpenPlatform(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink? hyperlink = sender as Hyperlink;
            if (hyperlink != null)
            {
                PlatformHelper helper;
                PlatformHelper? platformHelper = PlatformHelperLists[Convert.ToInt32(hyperlink.Tag)];
                if (platformHelper != null)
                {
                    helper = platformHelper;
                }
                else
                {
                    return;
                }
                if (helper.Running)
                {
                    WindowHelper.OpenWindow(helper);
                }
                else
                {
                    state.UpdatePlatformHelperMessage();
                    if (!string.IsNullOrEmpty(helper.ExePath))
                    {
                        try
                        {
                            // The working directory is the path up to the last backslash; for
                            // example, C:\Helper\app.exe gives C:\Helper. A path without a
                            // backslash makes Remove(-1) throw, and the catch treats that like a
                            // failed start and logs it.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = helper.ExePath,
                                WorkingDirectory = helper.ExePath.Remove(helper.ExePath.LastIndexOf("\\"))
                            });
                        }
                        catch (Exception)
                        {
                            state.AddLog(
                                "组件" + helper.PlatformName + "启动异常，启动路径：" + helper.ExePath);
                        }
                    }
                    else
                    {
                        CustomerMessageBox customerMessageBox = new CustomerMessageBox(this, "提示", "是否安装" +  helper.PlatformName +"组件?",
                            MessageBoxButton.OKCancel);
                        // Runs only when the OK button is pressed. It shows a non-modal progress
                        // dialog centred on this window, waits for the download from DownloadUrl,
                        // then closes the dialog.
                        customerMessageBox.OnEnsureButtonClickListener += async () =>
                        {
                            var downloadPlatformDialog =
                                new DownloadPlatformDialog(helper.PlatformName)
                                {
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Owner = this
                                };
                            downloadPlatformDialog.Show();
                            await downloadPlatformDialog.DownloadFile(helper.DownloadUrl);
                            downloadPlatformDialog.Close();
                        };
                        // ShowDialog blocks until the prompt is closed.
                        customerMessageBox.ShowDialog();
                    }
                }
            }
        }


        /// <summary>
        /// Walks up the visual tree from sender until it reaches a Hyperlink or runs out of
        /// parents, and returns the result cast to FrameworkElement.
        /// </summary>
        private FrameworkElement? FindParentHyperlink(object sender)
        {
            DependencyObject group =
                VisualTreeHelper.GetParent(sender as Visual);
            while (group != null && group as Hyperlink == null)
                group = VisualTreeHelper.GetParent(group);
            return group as FrameworkElement;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Resets the static MainWindow.platformHelper field after the base close handling has
            // run.
            MainWindow.platformHelper = null;
        }
        
        /// <summary>
        /// Hide keeps the window alive, so Closed is not raised and OnClosed does not run; the same
        /// instance can be shown again.
        /// </summary>
        private void OnCloseDialog(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
