// Stand-in for the Rubyer WPF control library (not served here): the kinds of notification, which set its colour.
namespace Rubyer;

public enum NotificationType
{
    None,
    Info,
    Success,
    Warning,
    Error,
}
