// Stand-in for the Rubyer WPF control library (not served here): a panel that shows the notifications sent to its Identifier.
using System.Windows;
using System.Windows.Controls;

namespace Rubyer;

/// <summary>
/// A vertical stack of notifications. <c>Notification.Show("id", ...)</c> adds to the container
/// whose Identifier is "id"; with no such container nothing is shown. The newest container
/// with an identifier wins.
/// </summary>
public class NotificationContainer : StackPanel
{
    public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        nameof(Identifier), typeof(string), typeof(NotificationContainer),
        new PropertyMetadata(null, OnIdentifierChanged));

    private static readonly Dictionary<string, NotificationContainer> containers = new();

    public NotificationContainer()
    {
        Orientation = Orientation.Vertical;
        Loaded += (s, e) => Register(this, Identifier);
    }

    public string Identifier
    {
        get => (string)GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    internal static NotificationContainer Find(string identifier)
    {
        return identifier != null && containers.TryGetValue(identifier, out var container) ? container : null;
    }

    internal static IEnumerable<NotificationContainer> All => containers.Values.ToList();

    private static void OnIdentifierChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var container = (NotificationContainer)d;
        var old = (string)e.OldValue;
        if (old != null && containers.TryGetValue(old, out var registered) && registered == container)
            containers.Remove(old);
        Register(container, (string)e.NewValue);
    }

    private static void Register(NotificationContainer container, string identifier)
    {
        if (!string.IsNullOrEmpty(identifier))
            containers[identifier] = container;
    }
}
