/*
 * Shows the stored omit-handling mode as one of three radio buttons, and hides instead of closing
 * so it can be reopened.
 */
using print_helper.util;
using System.ComponentModel;
using System.Windows;

namespace print_helper.page.MainPage.Omit
{
    /// <summary>
    /// OmitSettingDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OmitSettingDialog : Window
    {
        public static string omitSetting = "omitSetting";
        private MainWindow mainWindow;
        public OmitSettingDialog()
        {
            InitializeComponent();
        }
        public void init(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            // omitNone.Name is passed along with the key; the returned value is matched against
            // the button names, and anything matching neither of the other two leaves omitNone
            // checked.
            string storedMode = DBUtil.GetValue(omitNone.Name, omitSetting);
            System.Windows.Controls.RadioButton omitRadio = omitNone;
            if (omitCheck.Name.Equals(storedMode))
            {
                omitRadio = omitCheck;
            }
            else if (omitStop.Name.Equals(storedMode))
            {
                omitRadio = omitStop;
            }
            omitRadio.IsChecked = true;
        }
        

        protected override void OnClosing(CancelEventArgs e)
        {
            //隐藏窗体
            this.Hide();
            e.Cancel = true;
        }
    }
}
