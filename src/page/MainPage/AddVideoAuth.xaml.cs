/*
 * Lets the user authorize Baidu netdisk access and hands the result to the owning ConfigDialog.
 * GetCodeUrl_Click opens the authorize page so the user can obtain a code. OnSave checks the code
 * and redeems it for tokens only when it differs from the stored "baiduCode". It then fetches
 * account info and writes the user name and storage figures into the config dialog's labels. A
 * failed token exchange or any exception shows the same retry message and leaves the window open.
 */
using print_helper.Api.Bean;
using print_helper.api;
using print_helper.util;
using print_helper.widget;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using static print_helper.util.DBUtil;

namespace print_helper.page.MainPage
{
    public partial class AddVideoAuth : Window
    {
        /// <summary>
        /// Owning config dialog; OnSave writes into its SaveAuthInfo and storageSpace text blocks
        /// after a successful authorization.
        /// </summary>
        private ConfigDialog _configDialog;
        public AddVideoAuth(ConfigDialog configDialog)
        {
            InitializeComponent();
            this._configDialog = configDialog;
        }

        private void GetCodeUrl_Click(object sender, RoutedEventArgs e)
        {
			string url = "https://openapi.baidu.com/oauth/2.0/authorize?response_type=code&client_id=YOUR_CLIENT_ID&redirect_uri=oob&scope=basic,netdisk&device_id=YOUR_DEVICE_ID";
			// UseShellExecute hands the URL to the shell, which opens it in the default browser
			// instead of treating it as an executable path.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = url,
				UseShellExecute = true
			});
        }

		private void OnCloseDialog(object sender, RoutedEventArgs e)
		{
            this.Close();
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
			try
			{
				string baiduCodeStr = this.baiduCode.Text;

				// An empty code marks the text box red, shows the hint and returns before any
				// network call.
				if (string.IsNullOrEmpty(baiduCodeStr)) {
                    this.baiduCode.BorderBrush = Brushes.Red;
                    this.baiduCode.BorderThickness = new System.Windows.Thickness(2);
                    this.AuthCodeNull.Visibility = Visibility.Visible;
                    return;
                }
				// Clears the red border and the hint left by an earlier empty attempt.
				this.AuthCodeNull.Visibility = Visibility.Hidden;
                this.baiduCode.ClearValue(Control.BorderBrushProperty);
                this.baiduCode.ClearValue(Control.BorderThicknessProperty);

                // When the code matches the stored "baiduCode", the token exchange is skipped and
                // the stored tokens stay in use, so saving again with the same code goes straight
                // to fetching account info.
                if (!string.IsNullOrEmpty(baiduCodeStr) && !baiduCodeStr.Equals(DBUtil.GetValue("", "baiduCode")))
                {
                    BaiduToken baiduToken = await BaseApi.GetBaiduToken(baiduCodeStr);
                    // A token counts as valid only when it is non-null and has a blank error. The
                    // code and both tokens are then stored together.
                    if (baiduToken != null && string.IsNullOrWhiteSpace(baiduToken.error))
                    {
                        DBUtil.Set("baiduCode", baiduCodeStr);
                        DBUtil.Set("baiduAccessToken", baiduToken.access_token);
                        DBUtil.Set("baiduRefreshToken", baiduToken.refresh_token);
					}
                    else
                    {
                        new CustomerMessageBox(this, "提示", "百度网盘授权失败，请重试", MessageBoxButton.OK).ShowDialog();
                        return;
                    }
                }
				// Runs for both new and reused codes. An empty baidu_name leaves the config dialog
				// labels unchanged, but success is still reported.
				var baiduInfo = await BaseApi.GetBaiduInfo();
				if (!string.IsNullOrEmpty(baiduInfo.baidu_name))
				{
					_configDialog!.SaveAuthInfo.Text = "网盘用户:"+baiduInfo.baidu_name;
					// For example, used 12 and total 2048 shows as "12/2048G".
					_configDialog!.storageSpace.Text = baiduInfo.used.ToString() + "/" + baiduInfo.total.ToString()+"G";
				}
				new CustomerMessageBox(this, "授权成功", "百度网盘授权保存成功", MessageBoxButton.OK).ShowDialog();
				this.Close();
			}
			catch (Exception ex)
			{
				// Every exception is logged and shown to the user as the same retry message,
				// including one raised when baiduInfo is null, and the window stays open.
				Logger.Log("百度授权保存失败" + ex.Message);
				new CustomerMessageBox(this, "提示", "百度网盘授权失败，请重试", MessageBoxButton.OK).ShowDialog();
            }
		}
    }
}
