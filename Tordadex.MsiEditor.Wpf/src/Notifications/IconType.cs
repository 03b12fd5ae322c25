/*
 * The icon kind a notification shows: error, warning or plain notification.
 */
namespace Tordadex.MsiEditor.Wpf.Notifications
{
    public enum IconType
    {
        Error,
        Warning,
        Notification
    }
}
