/*
 * A window kept out of the taskbar whose close request is cancelled and turned into hiding, so the
 * same instance can be shown again with its state intact.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using System.ComponentModel;
using System.Windows;

namespace print_helper.page.MainPage.Vedio
{
    /// <summary>
    /// ChildWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ChildWindow : Window
    {
        public ChildWindow()
        {
            this.InitializeComponent();
            this.ShowInTaskbar = false;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            //隐藏窗体
            this.Visibility = Visibility.Hidden;
            e.Cancel = true;
        }
    }
}
