/*
 * A window that hides itself instead of closing, so the single instance keeps its state and can be
 * shown again.
 */
using System.ComponentModel;
using System.Windows;

namespace print_helper.page.MainPage.Vedio
{
    /// <summary>
    /// VideoConfig.xaml 的交互逻辑
    /// </summary>
    public partial class VideoConfigMain : Window
    {
        public VideoConfigMain()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            //隐藏窗体
            this.Hide();
            e.Cancel = true;
        }
    }
}
