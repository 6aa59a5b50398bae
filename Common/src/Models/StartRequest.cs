/*
 * The body of a start request: the credential ids and an optional autostart token.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Models
{
    public class StartRequest
    {
        [JsonProperty("credentialIds")]
        public List<string> CredentialIds { get; set; }

        [JsonProperty("autostartToken")]
        public string AutoStartToken { get; set; }

        /// <summary>
        /// Null members are left out, so without an autostart token the JSON has no autostartToken
        /// key at all.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
        }
    }
}
