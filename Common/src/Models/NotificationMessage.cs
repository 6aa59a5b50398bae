/*
 * A ClientMessage with a notification type and an ignorable flag added, in the same JSON shape.
 */
using Newtonsoft.Json;

namespace Common.Models
{
    public class NotificationMessage : ClientMessage
    {
        [JsonProperty("type")]
        public NotificationType Type { get; set; }

        [JsonProperty("ignorable")]
        public bool Ignorable { get; set; }
    }
}
