using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// A service error whose credential id is a plain string.
    /// </summary>
    public class RestServiceCertificateValidationError : RestServiceError
    {
        [JsonProperty("credentialId")]
        public string CredentialId { get; set; }
    }
}
