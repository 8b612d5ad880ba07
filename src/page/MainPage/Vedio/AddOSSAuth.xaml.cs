/*
 * Collects Aliyun OSS credentials and checks them by fetching bucket info. On success it stores
 * them through DBUtil and shows the bucket owner and location on the ConfigDialog that opened it.
 * The ConfigDialog constructor prefills the four fields from stored values when an access key id
 * is stored. The client built in OnSave is kept in a static field that the static DoesBucketExist
 * reuses, so that method relies on OnSave having run first.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using print_helper.util;
using print_helper.widget;
using System;
using System.Diagnostics;
using System.Windows;

namespace print_helper.page.MainPage.Vedio
{
    /// <summary>
    /// AddOSSAuth.xaml 的交互逻辑
    /// </summary>
    public partial class AddOSSAuth : Window
    {
        /// <summary>
        /// Set only by the ConfigDialog constructor; OnSave writes the owner and location into it.
        /// </summary>
        ConfigDialog _configDialog;
        private static OssClient client;

        public AddOSSAuth()
        {
            InitializeComponent();
        }

        public AddOSSAuth(ConfigDialog configDialog)
        {
            InitializeComponent();
            _configDialog = configDialog;
            // A stored key id is taken to mean the other three are stored too, since OnSave writes
            // all four together.
            if (!string.IsNullOrEmpty(DBUtil.GetValue("", "AccessKeyId")))
            {
                AccessKeyId.Text = DBUtil.GetValue("", "AccessKeyId");
                Endpoint.Text = DBUtil.GetValue("", "Endpoint");
                AccessKeySecret.Text = DBUtil.GetValue("", "AccessKeySecret");
                BucketName.Text = DBUtil.GetValue("", "BucketName");
            }
        }

        private void GetCodeUrl_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://www.aliyun.com/product/oss";
            // Opens the OSS product page in the default browser through the shell.
            Process.Start(new ProcessStartInfo()
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        private async void OnSave(object sender, RoutedEventArgs e)
        {
            var accessKeyId = AccessKeyId.Text;
            var endpoint = Endpoint.Text;
            var accessKeySecret = AccessKeySecret.Text;
            var bucketName = BucketName.Text;
            // Any empty field stops the save before a network call; whitespace-only values still
            // pass this check.
            if (string.IsNullOrEmpty(accessKeyId) || string.IsNullOrEmpty(accessKeySecret) || string.IsNullOrEmpty(bucketName) || string.IsNullOrEmpty(endpoint))
            {
                new CustomerMessageBox(this, "提示", "参数不能为空", MessageBoxButton.OK).ShowDialog();
                return;
            }
            try
            {
                client = new OssClient(endpoint, accessKeyId, accessKeySecret);
                // Fetching bucket info is the validation: a bad endpoint, key or bucket name
                // throws into the catch before anything is stored.
                var info=client.GetBucketInfo(bucketName);
                DBUtil.Set("AccessKeyId", accessKeyId);
                DBUtil.Set("Endpoint", endpoint);
                DBUtil.Set("AccessKeySecret", accessKeySecret);
                DBUtil.Set("BucketName", bucketName);
                DBUtil.Set("BucketInfoLocation", info.Bucket.Location);
                // The owner name and location are copied to the config dialog only when the
                // owner's string form is non-empty.
                if (!string.IsNullOrEmpty(info.Bucket.Owner.ToString()))
                {
                    _configDialog.SaveAuthInfo.Text = "阿里云用户:" + info.Bucket.Owner.DisplayName;
                    _configDialog.storageSpace.Text = info.Bucket.Location;
                }
                new CustomerMessageBox(this, "授权成功", "阿里云授权保存成功", MessageBoxButton.OK).ShowDialog();
                // Closing only after the success message leaves the dialog open after any failure,
                // so the fields can be corrected.
                this.Close();
            }
            catch (Exception oex)
            {
                Logger.Log(LogType.ALL, "阿里云授权失败" + oex.Message);
                new CustomerMessageBox(this, "授权失败", "阿里云授权保存失败,请检查授权信息", MessageBoxButton.OK).ShowDialog();
            }
        }
        private void OnCloseDialog(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Results go only to the console. OssException is caught first to print its error code,
        /// request id and host id; any other exception, including a null client before OnSave has
        /// run, prints its message.
        /// </summary>
        public static void DoesBucketExist(string bucketName)
        {
            try
            {
                bool found = client.DoesBucketExist(bucketName);
                Console.WriteLine("exist ? " + found);
            }
            catch (OssException ex)
            {
                Console.WriteLine("Failed with error code: {0}; Error info: {1}. \nRequestID:{2}\tHostID:{3}",
                ex.ErrorCode, ex.Message, ex.RequestId, ex.HostId);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed with error info: {0}", ex.Message);
            }
        }
    }
}
