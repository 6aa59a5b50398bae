using System;
using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// Describes one reader for JSON: its id, its kind, and whether it holds a token and which one.
    /// </summary>
    public class ReaderInfo : JsonData<ReaderInfo>
    {

        [JsonProperty("readerId")]
        public string ReaderId { get; set; }

        [JsonProperty("type")]
        public ReaderType Type { get; set; }

        [JsonProperty("hasToken")]
        public bool HasToken { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }
    }
}
