/*
 * A service reply that holds only a message text.
 */
using Newtonsoft.Json;

namespace Common.Models
{
    public class RestServiceResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
