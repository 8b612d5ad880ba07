/*
 * Presents an available update, then downloads and launches its installer. The constructor wraps
 * the version info in a State bound as DataContext. State's computed visibility strings swap the
 * download button for the progress bar while IsDownload is set, and hide the close button when the
 * update is mandatory. Clicking download streams the file to update.exe in the working directory
 * while a progress handler writes percentages into State. On success the installer is started and
 * this application ends; on failure the button returns and a message is shown.
 */
using Newtonsoft.Json;
using print_helper.Api.Bean;
using print_helper.util;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using MessageBox = System.Windows.MessageBox;

namespace print_helper.page.MainPage.UpdateDialog
{
    /// <summary>
    /// CheckUpdateDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CheckUpdateDialog : Window
    {
        public State state;

        public CheckUpdateDialog(PrintHelperVersion updateMessage)
        {
            state = new State
            {
                UpdateMessage = updateMessage,
                IsDownload = false
            };
            InitializeComponent();
            this.DataContext = state;
            description.Text = updateMessage.Description;
            // With no changelog URL the link label is hidden (Hidden still reserves its layout
            // space); otherwise the hyperlink target is set, and clicking it goes through
            // Hyperlink_RequestNavigate.
            if (string.IsNullOrEmpty(updateMessage?.ChangeLogUrl))
            {
                this.changeLogUrlLabel.Visibility = Visibility.Hidden;
            }
            else
            {
                changeLogUrl.NavigateUri = new System.Uri(updateMessage.ChangeLogUrl);
            }
        }
        private void OnToolbarMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be moved by dragging the toolbar; DragMove throws unless the left
            // mouse button is down.
            DragMove();
        }
        private void OnCloseDialog(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async Task<bool> DownloadFile(string fileName, string url)
        {
            try
            {
                // Removes an earlier download; File.Delete does not throw when the file is absent.
                File.Delete(fileName);
                var handler = new ProgressMessageHandler(new HttpClientHandler());
                // ProgressPercentage runs from 0 to 100 and feeds the bound progress bar through
                // State.
                handler.HttpReceiveProgress += (_, e) =>
                {
                    state.DownloadProcess = e.ProgressPercentage;
                };

                using (var httpClient = new HttpClient(handler))
                {
                    using (var filestream = new FileStream(fileName, FileMode.Create))
                    {
                        using (var stream = await httpClient.GetStreamAsync(url))
                        {
                            await stream.CopyToAsync(filestream);
                        }
                        // The file must be closed before the installer starts, or the new process
                        // would find it still open for writing.
                        filestream.Close();
                        ExecuteUpdateFile();
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                Logger.Log("DownloadFile失败"+e.Message);
                return false;
            }
        }
        private void ExecuteUpdateFile()
        {
            // The relative path resolves against the working directory, the same place
            // DownloadFile wrote the file.
            Process.Start(new ProcessStartInfo()
            {
                FileName = ".\\update.exe",
                UseShellExecute = true,
            });
            // Shutdown asks WPF to exit, and Kill then ends the process at once, so nothing after
            // this call runs.
            System.Windows.Application.Current.Shutdown();
            Process.GetCurrentProcess().Kill();
        }
        private async void OnClickDownload(object sender, RoutedEventArgs e)
        {
            // Hiding the button first prevents a second click from starting another download while
            // this one runs.
            state.IsDownload = true;
            // A failed download shows the button again, so the user can retry.
            if (!await DownloadFile(".\\update.exe", state.UpdateMessage.DownloadUrl))
            {
                state.IsDownload = false;
                MessageBox.Show("下载失败，请检查网络后重试");
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; without
                // it Process.Start treats the URL as a program path.
                Process.Start(new ProcessStartInfo()
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true,
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("启动失败: " + ex.Message);
                e.Handled = true;
            }
        }
    }
    /// <summary>
    /// Bound state for CheckUpdateDialog; the derived properties have no setters, so the setters
    /// they depend on raise their change notices.
    /// </summary>
    public class State : BaseState
    {
        // DownloadProcess属性
        private int _downloadProcess;
        public int DownloadProcess
        {
            get => _downloadProcess;
            set => SetProperty(ref _downloadProcess, value);
        }

        // UpdateMessage属性，带回调处理
        private PrintHelperVersion _updateMessage;
        public PrintHelperVersion UpdateMessage
        {
            get => _updateMessage;
            set
            {
                SetProperty(ref _updateMessage, value);
                // CloseButtonVisibility is computed from UpdateMessage, so its change is announced
                // here by hand.
                OnPropertyChanged(nameof(CloseButtonVisibility));
            }
        }

        // IsDownload属性，带回调处理
        private bool _isDownload;
        public bool IsDownload
        {
            get => _isDownload;
            set
            {
                SetProperty(ref _isDownload, value);
                // Both visibility strings derive from IsDownload and must be re-announced whenever
                // it changes.
                OnPropertyChanged(nameof(DownloadButtonVisibility));
                OnPropertyChanged(nameof(ProcessBarVisibility));
            }
        }

        // 依赖计算属性（无需backing field）
        public string DownloadButtonVisibility => IsDownload ? "Hidden" : "Visible";
        public string ProcessBarVisibility => IsDownload ? "Visible" : "Hidden";
        /// <summary>
        /// The strings convert to Visibility through WPF binding. MustUpgrade == 1 hides the close
        /// button; a null message or any other value keeps it visible.
        /// </summary>
        public string CloseButtonVisibility =>
            _updateMessage?.MustUpgrade == 1 ? "Hidden" : "Visible";
    }
}
