/*
 * A WPF dialog, owned by the given window and centered on it, whose title, message and button
 * choice go into a State object used as its DataContext. Each button handler invokes its optional
 * listener before closing, so a listener runs while the window is still open.
 * State.CancelButtonVisible shows the cancel button only for OKCancel and hides it for every other
 * choice.
 */
using print_helper.util;
using System.Windows;
using System.Windows.Controls;

namespace print_helper.widget
{
    public partial class CustomerMessageBox : Window
    {

        private readonly State State;

        /// <summary>
        /// Both listeners may stay null; the click handlers invoke them with ?. and close the
        /// window either way.
        /// </summary>
        public OnClickListener OnCancelButtonClickListener;
        public OnClickListener OnEnsureButtonClickListener;


        public CustomerMessageBox(Window window, string title, string message, MessageBoxButton button)
        {
            InitializeComponent();
            Owner = window;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            State = new State() { Title = title, Message = message, Button = button };
            DataContext = State;
        }

        private void OnClickCancel(object sender, RoutedEventArgs e)
        {
            OnCancelButtonClickListener?.Invoke();
            Close();
        }

        private void OnClickEnsure(object sender, RoutedEventArgs e)
        {
            OnEnsureButtonClickListener?.Invoke();
            Close();
        }
    }

    public class State : BaseState
    {

        public State()
        {
            Title = "";
            Message = "";
            Button = MessageBoxButton.OK;
        }

        public string Title { get; set; }

        public string Message { get; set; }

        public MessageBoxButton Button { get; set; }

        /// <summary>
        /// 取消按钮可见
        /// </summary>
        public string CancelButtonVisible
        {
            get
            {
                // Computed on each read from Button, with no setter, and returned as the strings
                // "Visible" or "Hidden".
                return MessageBoxButton.OKCancel.Equals(Button) ? "Visible" : "Hidden";
            }
        }

    }
}
