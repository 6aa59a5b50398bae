/*
 * Severity of a notification shown to the user.
 */
namespace Common.Models
{
    public enum NotificationType
    {
        Information,
        Warning,
        Error
    }
}
