/*
 * A title and message text pair that is read from and written to JSON.
 */
using Newtonsoft.Json;

namespace Common.Models
{
    public class ClientMessage
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
