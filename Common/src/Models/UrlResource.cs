/*
 * A link and the text shown for it, read from and written to JSON.
 */
using Newtonsoft.Json;

namespace Common.Models
{
    public class UrlResource
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("displayText")]
        public string DisplayText { get; set; }
    }
}
