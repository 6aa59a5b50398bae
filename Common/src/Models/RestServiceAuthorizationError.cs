using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// A service error that also carries one raw credential id.
    /// </summary>
    public class RestServiceAuthorizationError : RestServiceError
    {
        [JsonProperty("credentialId")]
        public byte[] CredentialId { get; set; }
    }
}
