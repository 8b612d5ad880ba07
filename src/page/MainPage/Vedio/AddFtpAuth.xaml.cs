/*
 * Collects FTP connection settings, tests them, and only then stores them and updates the owning
 * ConfigDialog. The constructor fills the fields from the stored values when an address was saved
 * before. OnSave requires all four fields and a numeric port. It then awaits
 * BaseApi.IsFtpConnectionAvailable and, on success, updates the dialog's labels, writes the four
 * keys and closes. On a failed test the window stays open so the values can be corrected.
 */
using Aliyun.OSS.Common;
using print_helper.Api.Bean;
using print_helper.api;
using print_helper.util;
using print_helper.widget;
using System;
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using static print_helper.util.DBUtil;

namespace print_helper.page.MainPage.Vedio
{
    /// <summary>
    /// AddFtpAuth.xaml 的交互逻辑
    /// </summary>
    public partial class AddFtpAuth : Window
    {
        /// <summary>
        /// Owning config dialog whose labels show the saved FTP user after a successful test.
        /// </summary>
        private ConfigDialog _configDialog;
        public AddFtpAuth(ConfigDialog configDialog)
        {
            InitializeComponent();
            this._configDialog = configDialog;
            // Fields are filled only when an address is stored; otherwise they keep their XAML
            // defaults.
            if (!string.IsNullOrEmpty(DBUtil.GetValue("", "FtpAddress")))
            {
                this.FtpAddress.Text = DBUtil.GetValue("", "FtpAddress");
                this.FtpUserName.Text = DBUtil.GetValue("", "FtpUserName");
                this.FtpPassWord.Text = DBUtil.GetValue("", "FtpPassWord");
                this.FtpPort.Text = DBUtil.GetValue("", "FtpPort");
            }
        }

        private void OnCloseDialog(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            string FtpAddress = this.FtpAddress.Text;
            string FtpUserName = this.FtpUserName.Text;
            string FtpPassWord = this.FtpPassWord.Text;
            string FtpPort = this.FtpPort.Text;
            // Any empty field stops the save with one message, so nothing is stored and no
            // connection is tried.
            if (string.IsNullOrEmpty(FtpAddress)
                || string.IsNullOrEmpty(FtpUserName)
                || string.IsNullOrEmpty(FtpPassWord)
                || string.IsNullOrEmpty(FtpPort))
            {
                new CustomerMessageBox(this, "提示", "参数不能为空", MessageBoxButton.OK).ShowDialog();
                return;
            }
            int port = 0;
            // Only checks that the port is an integer: "21" passes, "21a" is rejected. The port is
            // passed on and stored as the original text.
            if (!int.TryParse(FtpPort,out port))
            {
                new CustomerMessageBox(this, "提示", "端口号只能为数字", MessageBoxButton.OK).ShowDialog();
                return;
            }
            try
            {
                // Nothing is written unless this test succeeds, so a failed test leaves any
                // previously stored settings in place.
                if (await BaseApi.IsFtpConnectionAvailable(FtpAddress, FtpPort, FtpUserName, FtpPassWord))
                {
                    if (!string.IsNullOrEmpty(FtpUserName))
                    {
                        // The config dialog shows the user only once the connection test passed.
                        _configDialog!.SaveAuthInfo.Text = "FTP用户:"+FtpUserName;
                        // FTP has no usage figures here, so the storage label gets a fixed text.
                        _configDialog!.storageSpace.Text = "未知"; 
                    }
                    // These key names match the ones the constructor reads, so the next opening of
                    // this window is filled from them.
                    Set("FtpAddress", FtpAddress);
                    Set("FtpUserName", FtpUserName);
                    Set("FtpPassWord", FtpPassWord);
                    Set("FtpPort", FtpPort);
                    new CustomerMessageBox(this, "授权成功", "FTP授权保存成功", MessageBoxButton.OK).ShowDialog();
                    this.Close();
                }
                else
                {
                    // The window stays open on failure so the values can be edited and saved
                    // again.
                    new CustomerMessageBox(this, "授权失败", "FTP授权保存失败,请检查授权信息", MessageBoxButton.OK).ShowDialog();
                }
            }
            catch(OssException ossE)
            {
                // Only OssException is handled here. It is logged with its stack trace and no
                // message box is shown.
                Logger.Log(LogType.ALL, "FTP授权授权失败" + ossE.Message);
                Logger.Log(LogType.ALL, ossE.StackTrace);
            }
        }
    }
}
