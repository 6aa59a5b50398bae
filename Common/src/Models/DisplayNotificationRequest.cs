/*
 * Wraps the notification to be displayed in a request object.
 */
namespace Common.Models
{
    public class DisplayNotificationRequest
    {
        public NotificationMessage Message { get; set; }
    }
}
