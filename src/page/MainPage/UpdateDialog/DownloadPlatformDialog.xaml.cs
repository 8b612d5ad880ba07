/*
 * Downloads a platform component installer into the working directory, names it after the URL's
 * last segment, and opens it. Progress is reported through a PlatformState bound as DataContext,
 * and the title comes from the platform name passed in. DownloadFile is public and returns false
 * with a log entry on any failure instead of throwing. Unlike the update dialog, the application
 * keeps running after the launch.
 */
using Newtonsoft.Json;
using print_helper.util;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace print_helper.page.MainPage.UpdateDialog
{
    /// <summary>
    /// DownloadPlatformDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadPlatformDialog : Window
    {
        public PlatformState state;
        public DownloadPlatformDialog(string platfrom)
        {
            InitializeComponent();
            state = new PlatformState();
            this.Title = platfrom + "平台组件下载";
            this.DataContext = state;
        }

        private void OnToolbarMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        public async Task<bool> DownloadFile(string downloadUrl)
        {
            try
            {
                // For "a/b/setup.exe" the substring keeps "/setup.exe", giving ".\\/setup.exe",
                // which Windows resolves to setup.exe in the working directory. A URL without "/"
                // makes Substring(-1) throw, which the catch turns into false.
                string fileName = ".\\"+downloadUrl.Substring(downloadUrl.LastIndexOf("/"));
                File.Delete(fileName);
                var handler = new ProgressMessageHandler(new HttpClientHandler());
                // Percentages from 0 to 100 go to the bound progress value.
                handler.HttpReceiveProgress += (_, e) =>
                {
                    state.DownloadProcess = e.ProgressPercentage;
                };

                using (var httpClient = new HttpClient(handler))
                {
                    using (var filestream = new FileStream(fileName, FileMode.Create))
                    {
                        using (var stream = await httpClient.GetStreamAsync(downloadUrl))
                        {
                            await stream.CopyToAsync(filestream);
                        }
                        // Closed before launch so the started program can open the finished file.
                        filestream.Close();
                        // Shell execution opens the file by its registered association rather than
                        // requiring it to be an executable path.
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = fileName,
                            UseShellExecute = true,
                        });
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
    }
    /// <summary>
    /// Only the progress value is bound; SetProperty comes from BaseState.
    /// </summary>
    public class PlatformState : BaseState
    {
        // DownloadProcess属性
        private int _downloadProcess;
        public int DownloadProcess
        {
            get => _downloadProcess;
            set => SetProperty(ref _downloadProcess, value);
        }
    }
}
