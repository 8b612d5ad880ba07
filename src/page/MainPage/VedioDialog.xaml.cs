/*
 * Camera test window. On open it starts a watermarked preview on the given device and capability
 * index. It can also show a settings panel filled from stored configuration, whose choices are
 * saved after confirmation. Start and Stop record a local test video with the same device and
 * index. Closing the window stops local recording first and then the preview. The panel's
 * selections are only stored, while the running preview and recordings keep using the values
 * passed to the constructor.
 */
using print_helper.util;
using print_helper.widget;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static print_helper.util.DBUtil;
using static print_helper.util.VedioUtil;

namespace print_helper.page.MainPage
{
    public partial class VedioDialog : Window
    {
        /// <summary>
        /// Device name and capability index from the constructor. Every start and stop uses these,
        /// not the panel's current selection.
        /// </summary>
        private String videoDeviceName = "";
        private int capabilitiyIdx;
        /// <summary>
        /// Keys are what gets stored as "videoFormat"; values are the file extensions shown in the
        /// list.
        /// </summary>
        public Dictionary<string,string> videoFormatTypeList = new Dictionary<string, string>{
            {"0",".mp4" },
            {"1",".avi" },
            {"2",".wmv" }
        };
        public VedioDialog(string videoDeviceName, int capabilitiyIdx,String fontSize, String fontColor, String location, int openConfig)
        {
            InitializeComponent();
            this.videoDeviceName = videoDeviceName;
            this.capabilitiyIdx = capabilitiyIdx;
            // The Closed handler stops recording and preview whichever way the window gets closed.
            this.Closed += WindowClosed;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            RecordParam recordParam = new RecordParam()
            {
                RecordType = Bean.RecordType.Preview,
                VideoSourcePlayer = VideoSourcePlayer
            };
            // Null arguments fall back to size "16", color "black" and an empty location.
            recordParam.Fontsize = fontSize ?? "16";
            recordParam.FontColor = fontColor ?? "black";
            recordParam.Location = location ?? "";
            // Timestamped test name; the hour here uses hh, the 12-hour field.
            recordParam.uniqueKey = "测试视频_" + DateTime.Now.ToString("yyyy年MM月dd日hh时mm分ss秒");
            recordParam.watermarkText = "测试水印";
			recordParam.videoDeviceName = videoDeviceName;
			recordParam.videoDeviceConfigIdx = capabilitiyIdx.ToString();
			// Pre-seeding "message" means the lookup below finds the key even if the call adds
			// nothing to result.
			Dictionary<string,object> result = new Dictionary<string,object> { {"message",""} };
			VedioDeviceManager.StartRecordWithoutCheck(recordParam, ref result);
            string message = result["message"]?.ToString() ?? string.Empty;
            // A returned message is shown as a notice, but construction continues and the panel
            // may still be filled.
            if (!string.IsNullOrEmpty(message)) {
                new CustomerMessageBox(this, "提示", message, MessageBoxButton.OK).ShowDialog();
            }
            // openConfig 0 hides the settings panel and skips loading stored settings. Any other
            // value fills it.
            if (openConfig == 0)
            {
                videoConfig.Visibility = Visibility.Collapsed;
                videoConfigBorder.Visibility = Visibility.Collapsed;
                return;
            }
            OnVedioOpenChecked();
        }

       
        private void OnVedioOpenChecked()
        {
            VedioDeviceList.ItemsSource = VedioUtil.GetVideoDevices();
            String videoDevice = DBUtil.GetValue("", "videoDevice");
			// With no stored device, the first device in the list is selected.
			if (string.IsNullOrEmpty(videoDevice))
			{
				VedioDeviceList.SelectedIndex = 0;
			}
			else {
				VedioDeviceList.SelectedValue = videoDevice;
			}
			VedioFormatList.ItemsSource = videoFormatTypeList;
			String videoFormat = DBUtil.GetValue("","videoFormat");
			// With no stored format, key "0" (.mp4) is selected.
			if (string.IsNullOrEmpty(videoFormat))
			{
				VedioFormatList.SelectedValue = "0";
			}
			else
			{
				VedioFormatList.SelectedValue = videoFormat;
			}
			// Defaults to "0" when nothing is stored. It is read with int.Parse below, so a
			// non-numeric stored value throws.
			String videoDeviceConfig = DBUtil.GetValue("0", "videoDeviceConfig");
			vedioConfig.Visibility = Visibility.Visible;
			// The device list and its selection are set again right before the capability list is
			// built from the selected device.
			VedioDeviceList.ItemsSource = VedioUtil.GetVideoDevices();
			if (string.IsNullOrEmpty(videoDevice))
			{
				VedioDeviceList.SelectedIndex = 0;
			}
			else {
				VedioDeviceList.SelectedValue = videoDevice;
			}
			// Capabilities depend on the selected device. With no selection, null is passed.
			VedioDeviceConfigList.ItemsSource = VedioUtil.GetVideoDeviceCapabilitiesMap(VedioDeviceList?.SelectedValue?.ToString());
			// The stored value is an index into the capability list, e.g. "2" selects the third
			// entry.
			VedioDeviceConfigList.SelectedIndex = int.Parse(videoDeviceConfig);
            watermarkFontSize.ItemsSource = new List<int>{ 12, 16, 20, 24, 28, 32, 36};
            // Setting Text rather than a selection lets a stored size show even when it is not
            // among the listed values.
            watermarkFontSize.Text = DBUtil.GetValue("", "watermarkFontSize");
            // Keys are stored and values are displayed; the location list below works the same
            // way.
            watermarkFontColor.ItemsSource = new Dictionary<string,string>{ {"black","黑色"},{"white","白色" } };
			watermarkFontColor.SelectedValue = DBUtil.GetValue("", "watermarkFontColor");
            watermarkLocation.ItemsSource = new Dictionary<string, string> { 
                {"TopLeft","左上" }, 
                {"TopRight","右上" },
                {"Center","居中" },
                {"BottomLeft","左下" },
                {"BottomRight","右下" }
            };
			watermarkLocation.SelectedValue = DBUtil.GetValue("", "watermarkLocation");
		}

		private void OnVedioDeviceChanged(object sender, RoutedEventArgs e)
		{
			// Rebuilds the capability list for the newly chosen device and reapplies the stored
			// index. An empty stored value selects entry 0.
			VedioDeviceConfigList.ItemsSource = VedioUtil.GetVideoDeviceCapabilitiesMap(VedioDeviceList?.SelectedValue?.ToString());
			String videoDeviceConfig = DBUtil.GetValue("", "videoDeviceConfig");
			if (string.IsNullOrEmpty(videoDeviceConfig))
			{
				VedioDeviceConfigList.SelectedIndex = 0;
			}
			else
			{
				VedioDeviceConfigList.SelectedIndex = int.Parse(videoDeviceConfig);
			}
		}

		private void onSave(object sender, RoutedEventArgs e)
        {
			try
			{
				CustomerMessageBox messageBox = new CustomerMessageBox(this, "提示", "是否保存配置？", MessageBoxButton.OKCancel);
				// Settings are written only when the user confirms; Cancel leaves the stored
				// values untouched.
				messageBox.OnEnsureButtonClickListener += () =>
				{
					Set("videoDevice", VedioDeviceList?.SelectedValue?.ToString());
					Set("videoFormat", VedioFormatList?.SelectedValue?.ToString());
					// Stores the selected index, not the value, matching how it is read back with
					// int.Parse.
					Set("videoDeviceConfig", VedioDeviceConfigList?.SelectedIndex.ToString());
					Set("watermarkFontSize", watermarkFontSize.Text);
                    Set("watermarkFontColor", watermarkFontColor?.SelectedValue?.ToString());
                    Set("watermarkLocation", watermarkLocation?.SelectedValue?.ToString());
                    // Closing raises Closed, which stops the recording and preview started by this
                    // window.
                    this.Close();
				};
				messageBox.ShowDialog();
			}
			catch (Exception ex)
			{
				// Exceptions are logged only; no message is shown to the user.
				Logger.Log("配置保存失败"+ex.Message);
			}
		}

		/// <summary>
		/// 开始录制 触发事件
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void StartClick(object sender, RoutedEventArgs e)
		{
			// Local recording uses the constructor's device and capability index, not the panel's
			// current selection.
			RecordParam recordParam = new RecordParam()
			{
				RecordType = Bean.RecordType.LocalSave,
				VideoSourcePlayer = VideoSourcePlayer
			};
			recordParam.uniqueKey = "测试视频_" + DateTime.Now.ToString("yyyy年MM月dd日HH时mm分ss秒");
			recordParam.videoDeviceName = videoDeviceName;
			recordParam.videoDeviceConfigIdx = capabilitiyIdx.ToString();
			Dictionary<string, object> result = new Dictionary<string, object> { { "message", "" } };
			VedioDeviceManager.StartRecordWithoutCheck(recordParam, ref result);
			string message = result["message"]?.ToString() ?? string.Empty;
			// On an error message the Start button stays enabled, so the user can try again.
			if (!string.IsNullOrEmpty(message))
			{
				new CustomerMessageBox(this, "提示", message, MessageBoxButton.OK).ShowDialog();
				return;
			}
			// Start stays disabled while recording; StopClick enables it again.
			this.StartButton.IsEnabled = false;
			this.StartButton.Content = "录制中...";
		}

		/// <summary>
		/// 停止录制 触发事件
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void StopClick(object sender, RoutedEventArgs e)
		{
			// Starts empty with no "message" key, so only a "url" entry returned by the stop call
			// is checked.
			Dictionary<string, object> result = new Dictionary<string,object>();
			VedioDeviceManager.StopRecordWithoutCheck(new RecordParam()
			{
				RecordType = Bean.RecordType.LocalSave,
				VideoSourcePlayer = VideoSourcePlayer,
				videoDeviceName = videoDeviceName
			}, ref result);
			// A stop that fails before the device is reached adds no "url" entry.
			if (result.ContainsKey("url") && !string.IsNullOrEmpty(result["url"].ToString()))
			{
				new CustomerMessageBox(this, "保存成功", "测试视频保存成功: " + result["url"]?.ToString(), MessageBoxButton.OK).ShowDialog();
			}
			// Start is enabled again whether or not a file URL came back.
			this.StartButton.IsEnabled = true;
			this.StartButton.Content = "开始录制";
		}

		/// <summary>
		/// 窗口关闭事件
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void WindowClosed(object sender, EventArgs e)
		{
			this.Height = 0;
			this.Width = 0;
			Dictionary<string, object> result = new Dictionary<string,object>();
			RecordParam recordParam = new RecordParam()
			{
				RecordType = Bean.RecordType.LocalSave,
				VideoSourcePlayer = VideoSourcePlayer,
				videoDeviceName = videoDeviceName
			};
			// Stops the local recording first, then reuses the same parameters and result for the
			// Preview stop.
			VedioDeviceManager.StopRecordWithoutCheck(recordParam,ref result);
			recordParam.RecordType = Bean.RecordType.Preview;
			VedioDeviceManager.StopRecordWithoutCheck(recordParam, ref result);
		}

		private void OnCloseDialog(object sender, RoutedEventArgs e)
		{
            // Close raises Closed, which runs WindowClosed's stop sequence before the stop calls
            // below run again.
            this.Close();
			this.Height = 0;
			this.Width = 0;
			Dictionary<string, object> result = new Dictionary<string, object>();
			RecordParam recordParam = new RecordParam()
			{
				RecordType = Bean.RecordType.LocalSave,
				VideoSourcePlayer = VideoSourcePlayer,
				videoDeviceName = videoDeviceName
			};
			VedioDeviceManager.StopRecordWithoutCheck(recordParam,ref result);
			recordParam.RecordType = Bean.RecordType.Preview;
			VedioDeviceManager.StopRecordWithoutCheck(recordParam, ref result);
		}
		private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still down, the state it needs in
            // order to drag.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
	}
}
