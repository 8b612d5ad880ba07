/*
 * Slides the right panel into view when the window is created, animating RightPanelTransform's X
 * from -250 to 10 over half a second.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace print_helper.page.MainPage
{
    /// <summary>
    /// Window1.xaml 的交互逻辑
    /// </summary>
    public partial class Window1 : Window
    {
        public Window1()
        {
            InitializeComponent();
            ShowRightPanel();
        }
        private void ShowRightPanel()
        {
            // The panel starts 250 units to the left of its resting origin and stops 10 units to
            // the right of it.
            DoubleAnimation animation = new DoubleAnimation
            {
                From = -250,
                To = 10,
                Duration = TimeSpan.FromSeconds(0.5)
            };
            RightPanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
        }
    }
}
