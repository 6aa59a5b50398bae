using Common.Utils;
using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// A JSON record of one credential's revocation result, with a type telling which kind of check
    /// produced it.
    /// </summary>
    public class RevocationStatusData
    {
        [JsonProperty("status")]
        public CredentialStatus Status { get; set; }

        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
        public RevocationReason Reason { get; set; }

        [JsonProperty("ocspResponse")]
        public string OcspResponse { get; set; }

        [JsonProperty("credentialId")]
        public string CredentialId { get; set; }

        [JsonProperty("type")]
        public RevocationStatusType Type { get; set; }

        /// <summary>
        /// Compact JSON under default settings, so the null ocspResponse and credentialId members
        /// are written as null.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
