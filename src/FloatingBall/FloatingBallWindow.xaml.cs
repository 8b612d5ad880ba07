/*
 * Floating ball window that can be dragged across the screen, snaps partly off a screen edge when
 * dragged close to it, and comes back into view when the pointer enters it. The mouse handlers
 * share isDragging and the press offsets: down sets them and captures the mouse, move repositions
 * the window and drags the shared childWindow with it, and up releases the capture. Menu buttons
 * open the app's other windows through static MainWindow members and then close their context
 * menu. A double press on the ball restores the main window.
 */
using print_helper;
using print_helper.page.MainPage;
using print_helper.page.MainPage.Vedio;
using print_helper.widget;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;

namespace FloatingBall
{
    public partial class FloatingBallWindow : Window
    {
        private bool isDragging;
        /// <summary>
        /// Cursor position inside the ellipse at press time, so the same point stays under the
        /// cursor while dragging.
        /// </summary>
        private double offsetX;
        private double offsetY;
        private double offsetToChildX;
        private double offsetToChildY;

        public static event EventHandler RestoreMainWindowRequested;

        /// <summary>
        /// In device-independent units, compared against the window's Left and Top.
        /// </summary>
        private const int Threshold = 5; // 设置一个阈值，以防吸附太灵敏
        public FloatingBallWindow()
        {
            InitializeComponent();
            ShowInTaskbar = false; // 在对象创建之后设置
            Loaded += FloatingBallWindow_Loaded;
        }

        /// <summary>
        /// The owner is set so the child stays above the ball and follows it when minimised. It
        /// starts 500 units left of the work area's right edge and 107 above its bottom, collapsed
        /// until ChildWindowDisplay.
        /// </summary>
        private void FloatingBallWindow_Loaded(object sender, RoutedEventArgs e)
        {
            childWindow.Owner = this;
            childWindow.Left = SystemParameters.WorkArea.Width - 500;
            childWindow.Top = SystemParameters.WorkArea.Height - 107;
            childWindow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Static, so one child window is created with the type and shared by every
        /// FloatingBallWindow.
        /// </summary>
        public static ChildWindow childWindow = new ChildWindow();

        public void ChildWindowNoDisplay()
        {
            childWindow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Both calls are needed: Show opens the window if it was never shown, and Visible undoes
        /// the collapse set on load.
        /// </summary>
        public void ChildWindowDisplay()
        {
            childWindow.Show();
            childWindow.Visibility = Visibility.Visible;
        }

        private void OpenMain_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers to the static event are told first, then the main window is restored,
            // then the menu is closed.
            RestoreMainWindowRequested?.Invoke(this, EventArgs.Empty);
            MainWindow.RestoreWindow();
            closeMenu(sender, e);
        }
        public void onClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void OnDetectionClick(object sender, RoutedEventArgs e)
        {
            MainWindow.allDetection.Show();
            closeMenu(sender, e);
        }
        private void OnPlatformHelperMainClick(object sender, RoutedEventArgs e)
        {
            // The platform helper window is created on first use and reused afterwards.
            if (MainWindow.platformHelper == null)
            {
                MainWindow.platformHelper = new print_helper.page.MainPage.PlatformHelperMain();
            }
            MainWindow.platformHelper.Show();
            closeMenu(sender, e);
        }
        private void Problem_Button_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.problemDialog.Show();
            closeMenu(sender, e);
        }

        private void OnPlantClick(object sender, RoutedEventArgs e)
        {
            MainWindow.equipment.Show();
            closeMenu(sender, e);
        }
        /// <summary>
        /// Exit happens only after the user confirms; BartenderHelper is closed before shutdown,
        /// and the process is then killed outright.
        /// </summary>
        private void onCloseMain(object sender, RoutedEventArgs e)
        {
         CustomerMessageBox messageBox=new CustomerMessageBox(this, "提示","退出助手可能导致打印中断，确定要退出吗？",MessageBoxButton.YesNo);
            messageBox.OnEnsureButtonClickListener += () =>
            {
                print_helper.util.BartenderHelper.Close();
                Application.Current.Shutdown();
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            };
            messageBox.ShowDialog();
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null when the
        /// root is reached without one.
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            while (parentObject != null)
            {
                T parent = parentObject as T;
                if (parent != null)
                    return parent;
                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
            return null;
        }
        private void Ellipse_MouseDown(object sender, MouseButtonEventArgs e)
        {
            isDragging = true;
            var ellipse = sender as System.Windows.Shapes.Ellipse;

            offsetX = e.GetPosition(ellipse).X;
            offsetY = e.GetPosition(ellipse).Y;
            // Capturing the mouse keeps move and up events coming to the ellipse even when the
            // cursor gets outside it mid-drag.
            ellipse.CaptureMouse();


        }

        private void Ellipse_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                var ellipse = sender as System.Windows.Shapes.Ellipse;

                // Example: pressed at (40, 40) inside the ellipse with the cursor now at (50, 45)
                // inside it, so the window moves 10 right and 5 down.
                double newLeft = this.Left + e.GetPosition(ellipse).X - offsetX;
                double newTop = this.Top + e.GetPosition(ellipse).Y - offsetY;

                // Snapping uses the primary screen size, not the work area. Within 5 units of the
                // left or top edge the window is parked at -35, partly off screen; near the right
                // it sits flush, and near the bottom 35 units past the edge.
                bool isCloseToLeft = newLeft < Threshold;
                bool isCloseToRight = newLeft > SystemParameters.PrimaryScreenWidth - ellipse.ActualWidth - Threshold;
                bool isCloseToTop = newTop < Threshold;
                bool isCloseToBottom = newTop > SystemParameters.PrimaryScreenHeight - ellipse.ActualHeight - Threshold;

                if (isCloseToLeft)
                {
                    newLeft = -35;
                }
                else if (isCloseToRight)
                {
                    newLeft = SystemParameters.PrimaryScreenWidth - ellipse.ActualWidth;
                }

                if (isCloseToTop)
                {
                    newTop = -35;
                }
                else if (isCloseToBottom)
                {
                    newTop = SystemParameters.PrimaryScreenHeight - ellipse.ActualHeight + 35;
                }
                this.Left = newLeft;
                this.Top = newTop;
                if (childWindow != null)
                {
                    // The child window keeps a fixed placement, 220 left of and 75 below the
                    // ball's top-left corner, plus the offsetToChild fields.
                    double childWindowLeft = newLeft + offsetToChildX - 220;
                    double childWindowTop = newTop + offsetToChildY + 75;

                    childWindow.Left = childWindowLeft;
                    childWindow.Top = childWindowTop;
                }

            }

        }

        private void Ellipse_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Undoes the edge parking: within 5 units of any edge, or past it, the ellipse is
            // reset to 80 by 80 and the window is pulled fully on screen, e.g. Left -35 becomes 0.
            bool nearLeft = Left < Threshold;
            bool nearRight = Left > SystemParameters.PrimaryScreenWidth - myEllipse.Width - Threshold;
            bool nearTop = Top < Threshold;
            bool nearBottom = Top > SystemParameters.PrimaryScreenHeight - myEllipse.Height - Threshold;

            // 检查是否有任何边界接近或超出范围
            if (nearLeft || nearRight || nearTop || nearBottom)
            {
                // 恢复大小
                myEllipse.Width = 80;
                myEllipse.Height = 80;

                // 恢复位置
                Left = nearLeft ? 0 : (nearRight ? SystemParameters.PrimaryScreenWidth - myEllipse.Width : Left);
                Top = nearTop ? 0 : (nearBottom ? SystemParameters.PrimaryScreenHeight - myEllipse.Height : Top);
            }
        }

        private void Ellipse_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            isDragging = false;
            (sender as Ellipse).ReleaseMouseCapture();
        }

        public void closeMenu(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as Button;
            var contextMenu = this.FindParent<ContextMenu>(menuItem);
            // When no ContextMenu ancestor is found, nothing is closed.
            if (contextMenu != null)
            {
                contextMenu.IsOpen = false;
            }
        }

        /// <summary>
        /// DateTime.MinValue makes sure the first press never counts as a double press.
        /// </summary>
        private DateTime lastClickTime = DateTime.MinValue;


        private void Ellipse_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DateTime currentTime = DateTime.Now;
            // Two presses within 300 ms restore the main window, timed from the previous press, so
            // a third quick press restores again. As a preview handler it runs before
            // Ellipse_MouseDown, so a double press also starts a drag.
            if ((currentTime - lastClickTime).TotalMilliseconds <= 300)
            {
                RestoreMainWindowRequested?.Invoke(this, EventArgs.Empty);
                MainWindow.RestoreWindow();
            }
            lastClickTime = currentTime;

        }
    }
}
