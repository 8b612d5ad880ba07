// Stand-in for the Rubyer WPF control library (not served here): the static Notification API, showing small messages that close after a time.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Rubyer;

/// <summary>
/// Shows a small message with a title, coloured by its type, that closes after the given number of
/// milliseconds (0 or less: stays until cleared or clicked). The *Global methods show it in a
/// topmost borderless window at the bottom right of the screen; the others in the
/// <see cref="NotificationContainer"/> registered under the given identifier.
/// </summary>
public static class Notification
{
    private static Window globalWindow;
    private static StackPanel globalPanel;

    public static void ShowGlobal(object content, string title = "", int millisecondTimeOut = 3000)
        => ShowGlobal(NotificationType.None, content, title, millisecondTimeOut);

    public static void InfoGlobal(object content, string title = "", int millisecondTimeOut = 3000)
        => ShowGlobal(NotificationType.Info, content, title, millisecondTimeOut);

    public static void WarningGlobal(object content, string title = "", int millisecondTimeOut = 3000)
        => ShowGlobal(NotificationType.Warning, content, title, millisecondTimeOut);

    public static void SuccessGlobal(object content, string title = "", int millisecondTimeOut = 3000)
        => ShowGlobal(NotificationType.Success, content, title, millisecondTimeOut);

    public static void ErrorGlobal(object content, string title = "", int millisecondTimeOut = 3000)
        => ShowGlobal(NotificationType.Error, content, title, millisecondTimeOut);

    public static void Show(string containerIdentifier, object content, string title = "", int millisecondTimeOut = 3000)
        => Show(containerIdentifier, NotificationType.None, content, title, millisecondTimeOut);

    public static void Info(string containerIdentifier, object content, string title = "", int millisecondTimeOut = 3000)
        => Show(containerIdentifier, NotificationType.Info, content, title, millisecondTimeOut);

    public static void Warning(string containerIdentifier, object content, string title = "", int millisecondTimeOut = 3000)
        => Show(containerIdentifier, NotificationType.Warning, content, title, millisecondTimeOut);

    public static void Error(string containerIdentifier, object content, string title = "", int millisecondTimeOut = 3000)
        => Show(containerIdentifier, NotificationType.Error, content, title, millisecondTimeOut);

    public static void Show(string containerIdentifier, NotificationType type, object content, string title = "", int millisecondTimeOut = 3000)
    {
        OnUiThread(() =>
        {
            NotificationContainer container = NotificationContainer.Find(containerIdentifier);
            if (container != null)
                Add(container, type, content, title, millisecondTimeOut);
        });
    }

    /// <summary>Closes every notification in every container.</summary>
    public static void ClearAll()
    {
        OnUiThread(() =>
        {
            foreach (NotificationContainer container in NotificationContainer.All)
                container.Children.Clear();
        });
    }

    /// <summary>Closes every global notification.</summary>
    public static void ClearAllGlobal()
    {
        OnUiThread(() =>
        {
            globalPanel?.Children.Clear();
            globalWindow?.Hide();
        });
    }

    private static void ShowGlobal(NotificationType type, object content, string title, int millisecondTimeOut)
    {
        OnUiThread(() =>
        {
            if (globalWindow == null)
            {
                globalPanel = new StackPanel { Margin = new Thickness(8) };
                globalWindow = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = globalPanel,
                };
                globalWindow.SizeChanged += (s, e) => PlaceGlobalWindow();
            }
            Add(globalPanel, type, content, title, millisecondTimeOut);
            globalWindow.Show();
            PlaceGlobalWindow();
        });
    }

    private static void PlaceGlobalWindow()
    {
        Rect area = SystemParameters.WorkArea;
        globalWindow.Left = area.Right - globalWindow.ActualWidth;
        globalWindow.Top = area.Bottom - globalWindow.ActualHeight;
    }

    private static void Add(Panel panel, NotificationType type, object content, string title, int millisecondTimeOut)
    {
        var body = new StackPanel();
        if (!string.IsNullOrEmpty(title))
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        if (content is UIElement element)
            body.Children.Add(element);
        else
            body.Children.Add(new TextBlock { Text = content?.ToString() ?? string.Empty, TextWrapping = TextWrapping.Wrap });

        var item = new Border
        {
            Child = body,
            Background = new SolidColorBrush(BackgroundOf(type)),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 4, 0, 4),
            MinWidth = 220,
            MaxWidth = 360,
        };
        panel.Children.Add(item);

        void Close()
        {
            panel.Children.Remove(item);
            if (panel == globalPanel && panel.Children.Count == 0)
                globalWindow.Hide();
        }
        item.MouseLeftButtonUp += (s, e) => Close();
        if (millisecondTimeOut > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(millisecondTimeOut) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Close();
            };
            timer.Start();
        }
    }

    private static Color BackgroundOf(NotificationType type) => type switch
    {
        NotificationType.Info => Color.FromRgb(0xE6, 0xF4, 0xFF),
        NotificationType.Success => Color.FromRgb(0xF0, 0xF9, 0xEB),
        NotificationType.Warning => Color.FromRgb(0xFD, 0xF6, 0xEC),
        NotificationType.Error => Color.FromRgb(0xFE, 0xF0, 0xF0),
        _ => Colors.White,
    };

    private static void OnUiThread(Action action)
    {
        Dispatcher dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(action);
        else
            action();
    }
}
