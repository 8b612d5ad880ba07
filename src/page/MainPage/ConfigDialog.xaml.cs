/*
 * Loads stored settings into a modal settings window, lets the user edit them, and writes them
 * back through DBUtil once the user confirms. Radio-button choices are stored as the chosen
 * button's Name and matched back by Name on load; a missing or unknown value selects the default
 * button. Saving can also register this machine for cloud printing and start a background polling
 * loop. That loop's only control is the static isCloudPrintOpen flag, which CloudPrintCheck also
 * uses. Video storage, weighing and watermark settings load through separate init methods, and a
 * background config upload runs after the local writes.
 */
using Aliyun.OSS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.Api.Bean;
using print_helper.api;
using print_helper.page.MainPage.Vedio;
using print_helper.util;
using print_helper.widget;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XAct;

namespace print_helper.page.MainPage
{
    /// <summary>
    /// ConfigDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigDialog : Window
    {
        //漏单设置
        public static string omitSetting = "omitSetting";

        //称重设置
        public static string weightOpenSetting = "weightOpenSetting";

        //云打印设置
        public static string cloudPrintSetting = "cloudPrintSetting";

        //开机自启设置
        public static string autoBootsSetting = "autoBootsSetting";

        //db/sendMessageSetting
        public static string sendMessageSetting = "sendMessageSetting";

        public static string TOKEN = "";
        /// <summary>
        /// Name is the precision text shown in the list, and Digit is the decimal-place count that
        /// gets stored. InitWeightData uses a stored Digit directly as a list index, so each item's
        /// Digit must equal its position in the list.
        /// </summary>
        public class AccuracyItem
        {
            public string Name { get; set; }
            public string Digit { get; set; }
        }
        //百度/阿里云存储类型选项
        public Dictionary<string, string> saveTypeList = new Dictionary<string, string>()
        {
            {"0","百度云存储"},
            {"1","阿里云存储"},
            {"2","本地存储"},
        };

        //视频保存格式选项
        public Dictionary<string, string> videoFormatTypeList = new Dictionary<string, string>()
        {
            {"0",".mp4"},
            {"1",".avi"},
            {"2",".wmv"},
        };
        /// <summary>
        /// Runs once, from the static _instance initializer, so an exception thrown while reading
        /// settings here surfaces as a TypeInitializationException on first use of the class.
        /// Convert.ToInt32 turns a null string into 0 but throws on text it cannot parse.
        /// </summary>
        public ConfigDialog()
        {
            InitializeComponent();

            // The split values are read as integers and reperPrintTimeout as a double. OnSave
            // writes all of these back with SetDouble.
            splitConfig_cainiao.Value = Convert.ToInt32(DBUtil.Get("splitConfig.cainiao"));
            splitConfig_pinduoduo.Value = Convert.ToInt32(DBUtil.Get("splitConfig.pinduoduo"));
            splitConfig_jingdong.Value = Convert.ToInt32(DBUtil.Get("splitConfig.jingdong"));
            splitConfig_doudian.Value = Convert.ToInt32(DBUtil.Get("splitConfig.doudian"));
            splitConfig_kuaishou.Value = Convert.ToInt32(DBUtil.Get("splitConfig.kuaishou"));
            splitConfig_vip.Value = Convert.ToInt32(DBUtil.Get("splitConfig.vip"));
            splitConfig_dewu.Value = Convert.ToInt32(DBUtil.Get("splitConfig.dewu"));
            splitConfig_xiaohongshu.Value = Convert.ToInt32(DBUtil.Get("splitConfig.xiaohongshu"));
            splitConfig_txsph.Value = Convert.ToInt32(DBUtil.Get("splitConfig.txsph"));
            splitConfig_aikucun.Value = Convert.ToInt32(DBUtil.Get("splitConfig.aikucun"));
            splitConfig_MTOB.Value = Convert.ToInt32(DBUtil.Get("splitConfig.MTOB"));
            documentTimeout.Value = Convert.ToInt32(DBUtil.Get("documentTimeout"));
            UploadTimeOut.Value = Convert.ToInt32(DBUtil.Get("UploadTimeOut"));
            reperPrintTimeout.Value = Convert.ToDouble(DBUtil.Get("reperPrintTimeout"));

            // pdfConfig defaults to 0 when missing. Only a stored 0 checks spirePDF, and any other
            // number checks pdfium. This matches OnSave, which writes "1" for pdfium and "0"
            // otherwise.
            if (Convert.ToInt32(DBUtil.GetValue("0", "pdfConfig")) == 0)
            {
                spirePDF.IsChecked = true;
            }
            else
            {
                pdfium.IsChecked = true;
            }
            // Only a stored 1 checks the box; any other value leaves it in its XAML state.
            if (Convert.ToInt32(DBUtil.Get("useWssUrl.pinduoduo")) == 1)
            {
                useWssUrl_pinduoduo.IsChecked = true;
            }

            setOmitOpen();
            setAutoBoots();
            setWeightOpen();
            OnCloudPrintCheck();
            // InitFtpSave must run before InitVedioDataAsync, because that method binds
            // saveTypeList and then selects the stored type, and "3" exists only after InitFtpSave
            // adds it. InitPidList and InitVedioDataAsync are async void, so the constructor
            // continues as soon as each reaches its first await.
            InitPidList();

            //初始化称重配置
            InitWeightData();

            //初始化ftp开关
            InitFtpSave();

            //视频存储参数相关
            InitVedioDataAsync();

            // InitVedioDataAsync is not awaited, so this call can run before that method's storage
            // lookup for saved type "0" has finished.
            VedioDeviceManager.Init();
        }

        /// <summary>
        /// The stored value defaults to weightNone's Name. Any value other than weightCheck's exact
        /// Name, including an unknown one, checks weightNone.
        /// </summary>
        private void setWeightOpen()
        {
            var weightOpen = DBUtil.GetValue(weightNone.Name, weightOpenSetting);
            RadioButton weightOpenRadio = weightNone;
            if (weightCheck.Name.Equals(weightOpen))
            {
                weightOpenRadio = weightCheck;
            }
            weightOpenRadio.IsChecked = true;
        }

        /// <summary>
        /// Three-way form of the same Name matching: omitCheck or omitStop is chosen only on an
        /// exact Name match, and omitNone is chosen for a missing or unknown value.
        /// </summary>
        private void setOmitOpen()
        {
            var omitOpen = DBUtil.GetValue(omitNone.Name, omitSetting);
            RadioButton omitRadio = omitNone;
            if (omitCheck.Name.Equals(omitOpen))
            {
                omitRadio = omitCheck;
            }
            else if (omitStop.Name.Equals(omitOpen))
            {
                omitRadio = omitStop;
            }
            omitRadio.IsChecked = true;
        }

        /// <summary>
        /// An unknown value falls back to autoBootsClose, the same as an exact match on its Name,
        /// so only autoBootsOpen's Name selects the open button. This restores only the radio
        /// state; the system auto-start entry is changed in OnSave.
        /// </summary>
        private void setAutoBoots()
        {
            var autoBoots = DBUtil.GetValue(autoBootsClose.Name, autoBootsSetting);
            RadioButton autoBootsRadio = autoBootsClose;
            if (autoBootsOpen.Name.Equals(autoBoots))
            {
                autoBootsRadio = autoBootsOpen;
            }
            else if (autoBootsClose.Name.Equals(autoBoots))
            {
                autoBootsRadio = autoBootsClose;
            }
            autoBootsRadio.IsChecked = true;
        }

        //拖动窗口
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is not down, so it is
            // called only while the button is pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// Runs synchronously up to the Baidu await, so every step before that is done when the
        /// constructor returns. Any exception is logged and skips every step after it, for example
        /// int.Parse on an empty or non-numeric videoDeviceConfig. The skipped steps include the
        /// format, watermark and storage-type selection.
        /// </summary>
        private async void InitVedioDataAsync()
        {
            try
            {
                saveType.ItemsSource = saveTypeList;
                VedioFormatList.ItemsSource = videoFormatTypeList;
                string vedioDevice = DBUtil.GetValue("", "videoDevice");
                string saveTypeValue = DBUtil.GetValue("", "saveType");
                string videoFormat = DBUtil.GetValue("", "videoFormat");
                string videoDeviceConfig = DBUtil.GetValue("", "videoDeviceConfig");
                ////如果未开启摄像头存储的配置值不存在，初始化为关闭
                bool videoOpen = Convert.ToBoolean(!string.IsNullOrEmpty(DBUtil.GetValue("", "videoOpen")) ? DBUtil.GetValue("", "videoOpen") : "false");
                if (videoOpen)
                {
                    vedioOpen.IsChecked = true;
                    // The device is selected before its capability list is built, because
                    // capabilities are looked up for that device. The stored capability index is
                    // then applied by position.
                    VedioDeviceList.ItemsSource = VedioUtil.GetVideoDevices();
                    VedioDeviceList.SelectedValue = vedioDevice;
                    VedioDeviceConfigList.ItemsSource = VedioUtil.GetVideoDeviceCapabilitiesMap(VedioDeviceList.SelectedValue?.ToString());
                    VedioDeviceConfigList.SelectedIndex = int.Parse(videoDeviceConfig);
                }
                else
                {
                    vedioClose.IsChecked = true;
                }
                if (string.IsNullOrEmpty(videoFormat))
                {
                    VedioFormatList.SelectedValue = "0";
                }
                else
                {
                    VedioFormatList.SelectedValue = videoFormat;
                }
                //初始化下拉框数据
                watermarkFontSize.ItemsSource = new List<int> { 12, 16, 20, 24, 28, 32, 36 }; // 字体大小的可选项
                watermarkFontSize.Text = DBUtil.GetValue("", "watermarkFontSize"); // 读取已保存的字体大小配置

                watermarkFontColor.ItemsSource = new Dictionary<string, string>() // 字体颜色的可选项
                {
                    { "black","黑色"}, { "white","白色" }
                };
                watermarkFontColor.SelectedValue = DBUtil.GetValue("", "watermarkFontColor"); // 读取已保存的字体颜色配置

                watermarkLocation.ItemsSource = new Dictionary<string, string> // 水印位置的可选项
                {
                    { "TopLeft","左上"},{ "TopRight","右上"},{ "Center","居中"},{ "BottomLeft","左下"},{ "BottomRight","右下"}
                };
                watermarkLocation.SelectedValue = DBUtil.GetValue("", "watermarkLocation"); // 读取已保存的水印位置配置

                // With no stored storage type, the method stops here. The storage combo box stays
                // unselected and the upload timeout row keeps its XAML state.
                if (string.IsNullOrEmpty(saveTypeValue)) return;
                //如果是百度云存储
                if ("0".Equals(saveTypeValue))
                {
                    // Only Baidu storage shows the upload timeout row, matching
                    // saveType_SelectionChanged.
                    UploadTimeOutFather.Visibility = Visibility.Visible;

                    var baiduInfo = await BaseApi.GetBaiduInfo();
                    // A blank baidu_name leaves the account and space labels unchanged.
                    if (!string.IsNullOrEmpty(baiduInfo.baidu_name))
                    {
                        SaveAuthInfo.Text = "网盘用户:" + baiduInfo.baidu_name;
                        storageSpace.Text = baiduInfo.used + "/" + baiduInfo.total + "G";
                    }
                }
                else if ("1".Equals(saveTypeValue))
                {
                    // This OSS lookup is synchronous. Its result is checked with IsNull before the
                    // bucket owner and location are read.
                    var ossInfo = BaseApi.GetOssInfo();
                    if (!ossInfo.IsNull())
                    {
                        SaveAuthInfo.Text = "阿里云用户:" + ossInfo.Bucket.Owner.DisplayName;
                        storageSpace.Text = ossInfo.Bucket.Location;
                    }
                }
                else if ("2".Equals(saveTypeValue))
                {
                    SaveAuthInfo.Text = DBUtil.GetValue("", "localVideoPath");
                    // The first character of the stored path is taken as the drive letter, so
                    // "D:\videos\" gives "D". An empty stored path makes Substring throw, and the
                    // catch below logs it.
                    LocalDriverInfo localDriverInfo = SystemDetection.GetDriveInfo(SaveAuthInfo.Text.Substring(0, 1));
                    storageSpace.Text = localDriverInfo.used + "/" + localDriverInfo.total + "G";
                }
                else if ("3".Equals(saveTypeValue))
                {
                    // FTP type "3" shows only the stored user name and hides the space row, since
                    // no space figures are read for it.
                    var ftpUserName = DBUtil.GetValue("", "FtpUserName");
                    if (!string.IsNullOrEmpty(ftpUserName))
                    {
                        SaveAuthInfo.Text = "FTP用户:" + ftpUserName;
                        storageSpaceFather.Visibility = Visibility.Collapsed;
                    }
                }
                // The stored type is selected last, after the labels are filled. An early return
                // or an exception above leaves it unselected.
                saveType.SelectedValue = saveTypeValue;

            }
            catch (Exception e)
            {
                Logger.Log("InitVedioDataAsync失败" + e.Message);
            }
        }



        /// <summary>
        /// Returns the single instance created when the class is initialized; no new window is
        /// built per call.
        /// </summary>
        public static ConfigDialog GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Static readonly, so the constructor and all of its settings reads run once per process.
        /// Nothing in this class reloads the controls from storage afterwards.
        /// </summary>
        private static readonly ConfigDialog _instance = new ConfigDialog();

        //云打印配置 选项切换都会调用
        private void OnCloudPrintCheck()
        {
            // A missing or unknown value falls back to cloudPrintNone; only cloudPrintCheck's
            // exact Name turns the option on.
            var cloudPrint = DBUtil.GetValue(cloudPrintNone.Name, cloudPrintSetting);
            RadioButton cloudPrintRadio = cloudPrintNone;
            if (cloudPrintCheck.Name.Equals(cloudPrint))
            {
                cloudPrintRadio = cloudPrintCheck;
            }
            cloudPrintRadio.IsChecked = true;
        }
        private void saveType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Storage keys are strings: "0" Baidu, "1" OSS, "2" local, and "3" FTP when enabled.
            // The upload timeout row is shown only for "0". A null selection leaves the row
            // unchanged.
            var value = saveType.SelectedValue?.ToString();
            if (value != null)
            {
                if (!"0".Equals(value))
                {
                    UploadTimeOutFather.Visibility = Visibility.Collapsed;
                }
                else
                {
                    UploadTimeOutFather.Visibility = Visibility.Visible;
                }
            }
        }

        //只允许输入数字
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 检测输入的是否为数字键或数字小键盘
            if ((e.Key < Key.D0 || e.Key > Key.D9) &&
                (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) &&
                    //退格、删除和左右方向键
                    (e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right))
            {
                // Marking the event handled drops the key. Only top-row and keypad digits plus
                // Backspace, Delete, Left and Right reach the control; Tab, Enter and every other
                // key are swallowed.
                e.Handled = true;
            }
        }
        /// <summary>
        /// Shared Checked handler for the weighing radios. Only a checked sender is acted on:
        /// weightCheck shows the weighing panel and weightNone hides it.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton checkedRadioButton = sender as RadioButton;
            if (checkedRadioButton != null && checkedRadioButton.IsChecked == true)
            {
                if (checkedRadioButton == weightNone)
                {
                    weightUI.Visibility = Visibility.Collapsed;
                }
                else if (checkedRadioButton == weightCheck)
                {
                    weightUI.Visibility = Visibility.Visible;
                }
            }
        }


        //初始化称重配置
        public void InitWeightData()
        {
            // PushDate defaults to 300 when missing, while OnSave writes 200 if the field is
            // cleared.
            int PushDateValue = Convert.ToInt32(DBUtil.GetValue("300", "PushDate"));
            string AccuracyValue = DBUtil.GetValue("3", "Accuracy");
            // 精确度可选项

            List<AccuracyItem> souceAccuracyList = new List<AccuracyItem>()
            {
                new AccuracyItem { Name = "1", Digit="0" },
                new AccuracyItem { Name = "0.1", Digit="1" },
                new AccuracyItem { Name = "0.01", Digit="2" },
                new AccuracyItem { Name = "0.001", Digit ="3" },
                new AccuracyItem { Name = "0.0001", Digit="4" },
            };
            AccuracyList.ItemsSource = souceAccuracyList;
            PushDate.Value = PushDateValue;
            // The stored Digit is used as the list index. Example: "2" selects index 2, the "0.01"
            // item, and the default "3" selects "0.001". A non-numeric value makes int.Parse throw
            // during construction.
            AccuracyList.SelectedIndex = int.Parse(AccuracyValue); //读取精确度配置
        }



        /// <summary>
        /// 初始化ftp开关
        /// </summary>
        public void InitFtpSave()
        {
            // Only the exact lowercase string "true" adds the FTP option; a missing key reads as
            // "false".
            string ftpSave = DBUtil.GetValue("false", "ftpSave");
            if ("true".Equals(ftpSave))
            {
                // This runs before InitVedioDataAsync binds the dictionary as ItemsSource. A
                // Dictionary raises no change notifications, so an entry added after binding would
                // not appear in the list.
                saveTypeList.Add("3", "FTP存储");
            }
        }


        /// <summary>
        /// 初始化产品线
        /// </summary>
        public async void InitPidList()
        {
            try
            {
                // sid and clientName are filled first, so they show even when the product-line
                // request below fails.
                sid.Text = DBUtil.GetValue("", "sid");
                clientName.Text = DBUtil.GetValue("", "clientName");
                // Product lines come from a server config entry whose configValue is a JSON array
                // of DateItem. A failed request, a null data field or bad JSON lands in the catch
                // and leaves PidList unbound.
                var response = await BaseApi.GetConfig("", "", "productLine");
                // 从Data数据中获取产品线数据
                List<DateItem> productLineData = JsonConvert.DeserializeObject<List<DateItem>>(response.data.configValue, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                PidList.ItemsSource = productLineData;
                // Selects the first line whose Value equals the stored pid, which defaults to
                // "erp2"; the stored pid is read again on each pass. With no match nothing is
                // selected, so OnSave sends an empty pid, which LoginCheck rejects when cloud
                // print is on.
                for (int i = 0; i < productLineData.Count; i++)
                {
                    if (productLineData[i].Value == DBUtil.GetValue("erp2", "pid"))
                    {
                        PidList.SelectedIndex = i;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.FILE, "初始化产品线失败,服务不可用" + e);
            }

        }

        /// <summary>
        /// Mouse handler for the omit radios. When omitStop is clicked while unchecked, a
        /// confirmation box appears, and its OK listener checks omitStop. Clicks on other buttons,
        /// or on an omitStop that is already checked, are left alone.
        /// </summary>
        private void changeSetting(object sender, MouseButtonEventArgs e)
        {
            var checkedRadioButton = sender as RadioButton;
            if (checkedRadioButton == omitStop && checkedRadioButton.IsChecked == false)
            {
                var omitHintMessageBox = new CustomerMessageBox(this, "提示", "漏单停打仅适用于打包机场景，请谨慎开启", MessageBoxButton.OKCancel);
                omitHintMessageBox.OnEnsureButtonClickListener += () => checkedRadioButton.IsChecked = true;
                omitHintMessageBox.ShowDialog();

            }
        }

        private void CloudPrint_RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton checkedRadioButton = sender as RadioButton;
            if (checkedRadioButton != null && checkedRadioButton.IsChecked == true)
            {
                if (checkedRadioButton == cloudPrintNone)
                {
                    cloudPrintUI.Visibility = Visibility.Collapsed;
                }
                else if (checkedRadioButton == cloudPrintCheck)
                {
                    cloudPrintUI.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// 本地保存云端打印账号信息
        /// </summary>
        /// <param name="cloudPrintLogin"></param>
        public void saveInfo(Dictionary<String, String> cloudPrintLogin)
        {
            // Only non-empty values are written, so an empty entry keeps whatever was stored
            // before under that key. OnSave calls this only after the server accepts the
            // registration.
            foreach (var item in cloudPrintLogin)
            {
                if (!string.IsNullOrEmpty(item.Value))
                {
                    DBUtil.Set(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// 判断云打印是否开启
        /// </summary>
        public void CloudPrintCheck()
        {
            // A missing setting counts as off. When the setting is on, a stored clientId is also
            // required; saveInfo writes it after a successful registration.
            if (DBUtil.GetValue("cloudPrintNone", cloudPrintSetting).Equals("cloudPrintNone"))
            {
                Logger.Log("云端打印配置处于关闭状态");
            }
            else
            {
                if (string.IsNullOrEmpty(DBUtil.Get("clientId")))
                {
                    Logger.Log("本地没有注册信息,请注册");

                }
                else
                {
                    // The flag is set before the loop starts because it is the loop condition;
                    // CloudPrintStartAsync would exit at once if the flag were still false.
                    isCloudPrintOpen = true;
                    MainPageState.GetInstance().AddLog("云端打印处于开启状态(如暂不使用,建议到设置-高级页面关闭)");
                    //开始云端打印
                    CloudPrintStartAsync();
                }

            }
        }

        /// <summary>
        /// 开始拉流打印
        /// </summary>
        private void CloudPrintStartAsync()
        {
            // Polls on a thread-pool thread until isCloudPrintOpen turns false. clientId and sid
            // are reread from storage on every pass, so a new registration takes effect with the
            // next request. This loop adds no delay between requests, so its pace depends on how
            // long each pull takes.
            Task.Run(async () =>
             {
                 while (isCloudPrintOpen)
                 {
                     var req = new Dictionary<String, String>();
                     req.Add("clientId", DBUtil.Get("clientId"));
                     req.Add("sid", DBUtil.Get("sid"));
                     BaseResponse<String> response = new BaseResponse<string>();
                     try
                     {
                         response = await NetEngine.CloudPrintPostAsync<String>("/printClient/api/pull", req);
                         //业务服务返回错误码
                         if (response.code != 0)
                         {
                             Logger.Log("请求后端服务打印数据失败,code:" + response.code + response.msg);
                             // A non-zero business code keeps the loop running, and the next pull
                             // starts immediately.
                             continue;

                         }
                         //data代表有打印任务
                         if (response.data.Length > 2)
                         {
                             // Reached only when data is longer than two characters, so a
                             // two-character string such as "{}" counts as no job. A null data
                             // throws and ends the loop through the catch below. The parsed job is
                             // handed to PrintServer on this worker thread.
                             Logger.Log("拉取到打印数据:" + response.data);
                             PrintServer.GetInstance().PrintV2Handle(JObject.Parse(response.data), new HttpClientConnection());
                         }
                     }
                     //服务不可用
                     catch (Exception e)
                     {
                         // Any exception, such as a network failure, clears the shared flag. The
                         // continue then re-checks the loop condition and the loop ends. Polling
                         // resumes only when CloudPrintCheck or a save starts it again.
                         isCloudPrintOpen = false;
                         Logger.Log("请求后端服务打印数据失败" + e.Message);
                         continue;
                     }
                 }
             });

        }

        /// <summary>
        /// 关闭云端打印
        /// </summary>
        private void closeCloudPrint()
        {
            // Clearing the flag stops the polling loop after its current request. The radio change
            // and the stored setting go through Dispatcher.Invoke so they run on the UI thread
            // even when called from a worker thread.
            isCloudPrintOpen = false;
            Dispatcher.Invoke(() =>
            {
                cloudPrintNone.IsChecked = true;
                DBUtil.Set(cloudPrintSetting, cloudPrintNone.Name);
            });
            Logger.Log(LogType.MAINPAGE, "云端打印已关闭");
        }
        /// <summary>
        /// 是否开启云打印
        /// </summary>
        public static bool isCloudPrintOpen = false;
        /// <summary>
        /// 判断云打印配置项是否填齐
        /// </summary>
        private string LoginCheck(Dictionary<String, String> cloudPrintLogin)
        {
            // Returns an empty string when every value is filled, and a fixed prompt when any
            // value is empty. The composite clientId always contains its separators, so it never
            // counts as empty; only an empty sid, pid or clientName trips this check.
            string ret = "";
            foreach (var item in cloudPrintLogin)
            {
                if (string.IsNullOrEmpty(item.Value))
                {
                    ret = "云打印已开启,请完成注册信息填写";
                }
            }
            return ret;
        }

        private async void getSaveAuth(object sender, RoutedEventArgs e)
        {
            try
            {
                // Types "0", "1" and "3" open their own modal dialogs, owned by this window and
                // placed 50 pixels right and down from its corner. Type "2" opens a folder picker
                // instead.
                var saveType = this.saveType.SelectedValue?.ToString();
                if (!string.IsNullOrEmpty(saveType))
                {
                    //百度云存储
                    if (saveType.Equals("0"))
                    {
                        AddVideoAuth dialog = new AddVideoAuth(this);
                        // 设置对话框的偏移量
                        double offsetX = 50; // 水平偏移量
                        double offsetY = 50; // 垂直偏移量
                        // 修改 Left 和 Top 属性设置对话框的位置
                        dialog.Left = this.Left + offsetX;
                        dialog.Top = this.Top + offsetY;
                        dialog.Owner = this;
                        dialog.ShowDialog();
                    }
                    //阿里OSS
                    else if (saveType.Equals("1"))
                    {
                        AddOSSAuth dialog = new AddOSSAuth(this);
                        double offsetX = 50; // 水平偏移量
                        double offsetY = 50; // 垂直偏移量
                        dialog.Left = this.Left + offsetX;
                        dialog.Top = this.Top + offsetY;
                        dialog.Owner = this;
                        dialog.ShowDialog();
                    }
                    //本地存储
                    else if (saveType.Equals("2"))
                    {
                        using (System.Windows.Forms.FolderBrowserDialog m = new System.Windows.Forms.FolderBrowserDialog())
                        {
                            // A cancelled picker keeps the path chosen before.
                            if (m.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            {
                                return;
                            }
                            //设置目录路径
                            SaveAuthInfo.Text = m.SelectedPath + "\\";
                            LocalDriverInfo localDriverInfo = SystemDetection.GetDriveInfo(SaveAuthInfo.Text.Substring(0, 1));
                            storageSpace.Text = localDriverInfo.used + "/" + localDriverInfo.total + "G";
                        }
                    }
                    //ftp存储
                    else if (saveType.Equals("3"))
                    {
                        AddFtpAuth dialog = new AddFtpAuth(this);
                        double offsetX = 50; // 水平偏移量
                        double offsetY = 50; // 垂直偏移量
                        dialog.Left = this.Left + offsetX;
                        dialog.Top = this.Top + offsetY;
                        dialog.Owner = this;
                        dialog.ShowDialog();
                    }
                }
                else
                {
                    CustomerMessageBox messageBox = new CustomerMessageBox(this, "提示", "请先选择存储模式", MessageBoxButton.OK);
                    messageBox.ShowDialog();
                }
            }
            catch (Exception error)
            {
                Logger.Log("getSaveAuth失败" + error.Message);
            }
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every write happens inside the OK listener, so choosing Cancel or closing the
                // box saves nothing.
                CustomerMessageBox messageBox = new CustomerMessageBox(this, "提示", "是否保存配置？", MessageBoxButton.OKCancel);
                messageBox.OnEnsureButtonClickListener += async () =>
                {
                    try
                    {
                        // Values are written one by one as they are read, and cleared fields are
                        // stored as 0. A later early return in this listener keeps everything
                        // written before it.
                        DBUtil.SetDouble("splitConfig.cainiao", splitConfig_cainiao.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.pinduoduo", splitConfig_pinduoduo.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.jingdong", splitConfig_jingdong.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.kuaishou", splitConfig_kuaishou.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.vip", splitConfig_vip.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.dewu", splitConfig_dewu.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.xiaohongshu", splitConfig_xiaohongshu.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.txsph", splitConfig_txsph.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.aikucun", splitConfig_aikucun.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.MTOB", splitConfig_MTOB.Value ?? 0);
                        DBUtil.SetDouble("splitConfig.doudian", splitConfig_doudian.Value ?? 0);
                        DBUtil.SetDouble("documentTimeout", documentTimeout.Value ?? 0);
                        DBUtil.SetDouble("UploadTimeOut", UploadTimeOut.Value ?? 0);
                        DBUtil.SetDouble("reperPrintTimeout", reperPrintTimeout.Value ?? 0);
                        DBUtil.Set("pdfConfig", (pdfium.IsChecked ?? false) ? "1" : "0");
                        DBUtil.Set("useWssUrl.pinduoduo", (useWssUrl_pinduoduo.IsChecked ?? false) ? "1" : "0");

                        // An empty selection is stored as an empty string, which
                        // InitVedioDataAsync treats as no storage type.
                        var saveType = this.saveType.SelectedValue?.ToString() ?? string.Empty;
                        DBUtil.Set("saveType", saveType);
                        if ("2".Equals(saveType))
                        {
                            // Local storage needs a path whose first character is a letter, read
                            // as the drive letter. Otherwise the tip shows and the window stays
                            // open, and the omit, auto-start, cloud, weighing, video and watermark
                            // settings below are not written.
                            if (string.IsNullOrEmpty(SaveAuthInfo.Text) || !Regex.IsMatch(SaveAuthInfo.Text.Substring(0, 1), "^[A-Za-z]"))
                            {
                                CustomerMessageBox dialogTips = new CustomerMessageBox(this, "提示", "请先选择本地保存路径", MessageBoxButton.OK);
                                dialogTips.ShowDialog();
                                return;
                            }
                            else
                            {
                                DBUtil.Set("localVideoPath", SaveAuthInfo.Text);
                            }
                        }
                        if (omitNone.IsChecked == true)
                        {
                            DBUtil.Set(omitSetting, omitNone.Name);
                        }
                        else if (omitCheck.IsChecked == true)
                        {
                            DBUtil.Set(omitSetting, omitCheck.Name);
                        }
                        else if (omitStop.IsChecked == true)
                        {
                            DBUtil.Set(omitSetting, omitStop.Name);
                        }
                        // Auto-start is applied to the system as well as stored, so the radio
                        // state and the actual setting change together.
                        if (autoBootsClose.IsChecked == true)
                        {
                            DBUtil.Set(autoBootsSetting, autoBootsClose.Name);
                            AutoStartUtil.SetAutoStart(false);
                        }
                        else if (autoBootsOpen.IsChecked == true)
                        {
                            DBUtil.Set(autoBootsSetting, autoBootsOpen.Name);
                            AutoStartUtil.SetAutoStart(true);
                        }


                        if (cloudPrintNone.IsChecked == true)
                        {

                            // The literal key equals cloudPrintSetting's value. Turning cloud
                            // print off writes the setting and clears the flag only if it was
                            // stored as on. Clearing the flag ends a running poll loop after its
                            // current request.
                            if (!"cloudPrintNone".Equals(DBUtil.Get("cloudPrintSetting")))
                            {
                                DBUtil.Set(cloudPrintSetting, cloudPrintNone.Name);
                                isCloudPrintOpen = false;
                            }
                        }
                        else if (cloudPrintCheck.IsChecked == true)
                        {
                            var req = new Dictionary<String, String>();
                            req.Add("sid", sid.Text);
                            req.Add("pid", PidList.SelectedValue?.ToString() ?? string.Empty);
                            // The clientId joins sid, pid and the disk serial number with "#-*".
                            // For example, sid "a1" and pid "erp2" give "a1#-*erp2#-*" followed by
                            // the serial.
                            req.Add("clientId", sid.Text + "#-*" + PidList.SelectedValue?.ToString() + "#-*" + CommonUtil.diskSerialNumber);
                            req.Add("clientName", clientName.Text);

                            var loginError = LoginCheck(req);
                            if (loginError.Length > 0)
                            {
                                CustomerMessageBox dialogTips = new CustomerMessageBox(this, "提示", loginError, MessageBoxButton.OK);
                                dialogTips.ShowDialog();
                                return;
                            }
                            try
                            {
                                BaseResponse<String> resp = new BaseResponse<String>();
                                resp = await NetEngine.CloudPrintPostAsync<String>("/printClient/api/register", req);
                                // A non-zero code shows the server's message and returns. The
                                // account is then not stored, the cloud setting keeps its old
                                // value, and the weighing, video and watermark settings below are
                                // not saved.
                                if (resp.code != 0)
                                {
                                    CustomerMessageBox dialogTips = new CustomerMessageBox(this, "提示", resp.msg, MessageBoxButton.OK);
                                    dialogTips.ShowDialog();
                                    return;
                                }
                                // Account fields are stored only after the server accepts the
                                // registration, so CloudPrintCheck on a later start finds the
                                // clientId.
                                saveInfo(req);
                                DBUtil.Set(cloudPrintSetting, cloudPrintCheck.Name);
                                // The flag is also the loop condition, so starting only when it is
                                // false keeps a single polling task running; it is set before the
                                // loop starts, as in CloudPrintCheck.
                                if (!isCloudPrintOpen)
                                {
                                    isCloudPrintOpen = true;
                                    CloudPrintStartAsync();
                                }
                                Logger.Log(LogType.MAINPAGE, "云端打印已开启,账号：" + sid.Text);
                            }
                            catch (Exception error)
                            {
                                //服务不可用
                                Logger.Log(LogType.FILE, error.Message + "连接超时");
                                // A connection failure shows this tip but does not return, so the
                                // remaining settings are still saved and the window still closes.
                                CustomerMessageBox dialogTips = new CustomerMessageBox(this, "提示", "云端打印开启失败,无法连接服务器", MessageBoxButton.OK);
                                dialogTips.ShowDialog();
                            }
                        }
                        if (weightNone.IsChecked == true)
                        {
                            DBUtil.Set(weightOpenSetting, weightNone.Name);
                        }
                        else
                        {
                            //消息推送间隔时间
                            DBUtil.SetDouble("PushDate", PushDate.Value ?? 200);
                            //精确度
                            var Accuracy = AccuracyList?.SelectedItem as AccuracyItem;
                            // Stores the selected item's Digit, which InitWeightData reads back as
                            // a list index; with no selection it stores "3".
                            DBUtil.Set("Accuracy", Accuracy?.Digit ?? "3");
                            DBUtil.Set(weightOpenSetting, weightCheck.Name);
                        }


                        // videoOpen is stored as the nullable bool's text, "True" or "False".
                        // Device, format and capability index are written only while video is on,
                        // so turning video off keeps the earlier choices for next time. The
                        // capability index is a position and is -1 when nothing is selected.
                        if (vedioOpen.IsChecked == true)
                        {
                            //摄像头配置
                            DBUtil.Set("videoOpen", vedioOpen?.IsChecked.ToString());
                            DBUtil.Set("videoDevice", VedioDeviceList?.SelectedValue?.ToString());
                            DBUtil.Set("videoFormat", VedioFormatList?.SelectedValue?.ToString());
                            DBUtil.Set("videoDeviceConfig", VedioDeviceConfigList?.SelectedIndex.ToString());
                        }
                        else
                        {
                            DBUtil.Set("videoOpen", vedioOpen?.IsChecked.ToString());
                        }
                        DBUtil.Set("watermarkFontSize", watermarkFontSize.Text); // 保存图片水印文本框中的字体大小参数
                        DBUtil.Set("watermarkFontColor", watermarkFontColor?.SelectedValue?.ToString()); // 保存图片水印文本框中的字体颜色参数
                        DBUtil.Set("watermarkLocation", watermarkLocation?.SelectedValue?.ToString()); // 保存图片水印文本框中的水印位置参数

                        // The upload starts in the background after all local writes, and the
                        // window closes without waiting for it.
                        Task.Run(DBUtil.UploadConfig);

                        this.Close();
                    }
                    catch (Exception f)
                    {
                        Logger.Log("配置保存失败" + f.Message);
                    }


                };

                messageBox.ShowDialog();
            }
            catch (Exception error)
            {
                Logger.Log("配置保存失败" + error.Message);
            }

        }



        private void OnVedioCloseChecked(object sender, RoutedEventArgs e)
        {
            // Only hides the panel; the stored video settings change only on save.
            vedioConfig.Visibility = Visibility.Collapsed;
        }

        private void OnVedioOpenChecked(object sender, RoutedEventArgs e)
        {
            // The device list is rebuilt each time video is turned on. A stored device is
            // reselected by value; otherwise the first device is chosen.
            VedioDeviceList.ItemsSource = VedioUtil.GetVideoDevices();
            var vedioDevice = DBUtil.GetValue("", "videoDevice");
            if (string.IsNullOrEmpty(vedioDevice))
            {
                VedioDeviceList.SelectedIndex = 0;
            }
            else
            {
                VedioDeviceList.SelectedValue = vedioDevice;
            }
            vedioConfig.Visibility = Visibility.Visible;
        }

        private void OnVedioDeviceChanged(object sender, RoutedEventArgs e)
        {
            // Capabilities are listed for the newly selected device. The stored capability index
            // is applied to that list by position, whichever device it was saved for, and a
            // non-numeric stored value makes int.Parse throw.
            VedioDeviceConfigList.ItemsSource = VedioUtil.GetVideoDeviceCapabilitiesMap(VedioDeviceList?.SelectedValue?.ToString());
            var vedioDeviceConfig = DBUtil.GetValue("", "videoDeviceConfig");
            if (string.IsNullOrEmpty(vedioDeviceConfig))
            {
                VedioDeviceConfigList.SelectedIndex = 0;
            }
            else
            {
                VedioDeviceConfigList.SelectedIndex = int.Parse(vedioDeviceConfig);
            }
            VedioDeviceConfigPanel.Visibility = Visibility.Visible;
        }

        private void OnVedioDeviceConfigChanged(object sender, RoutedEventArgs e)
        {
            VedioDevicePreview.Visibility = Visibility.Visible;
        }

        private void OnVedioDevicePreviewClick(object sender, RoutedEventArgs e)
        {
            // The preview uses the current, unsaved selections, so device, capability and
            // watermark choices can be checked before saving.
            string vedioDevice = VedioDeviceList?.SelectedValue?.ToString();
            int vedioDeviceConfig = VedioDeviceConfigList?.SelectedIndex ?? 0;
            string fontSize = watermarkFontSize.SelectedValue?.ToString();
            string fontColor = watermarkFontColor?.SelectedValue?.ToString();
            string location = watermarkLocation?.SelectedValue?.ToString();
            VedioDialog vedioDialog = new VedioDialog(vedioDevice, vedioDeviceConfig, fontSize, fontColor, location, 0);
            // Width, MinWidth and MaxWidth are all set to VIDEO_REC_WIDTH, so the preview window
            // cannot be resized horizontally.
            vedioDialog.Width = VedioDelegate.VIDEO_REC_WIDTH;
            vedioDialog.MaxWidth = VedioDelegate.VIDEO_REC_WIDTH;
            vedioDialog.MinWidth = VedioDelegate.VIDEO_REC_WIDTH;
            vedioDialog.ShowDialog();
        }

        private void SelectDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OnCloseDialog(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything; edits made since opening exist only in the
            // controls.
            this.Close();
        }
    }
}
