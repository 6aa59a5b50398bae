using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// A service error that also lists the credential ids it concerns, as base64 strings in JSON.
    /// </summary>
    public class RestServiceRegistrationError : RestServiceError
    {
        [JsonProperty("credentialIds")]
        public List<byte[]> CredentialIds { get; set; }
    }
}
