/*
 * Client data and encoded attestation object, mapped to JSON names; both are base64 strings in
 * JSON.
 */
using Newtonsoft.Json;

namespace Common.Models.Fido2
{
    public class AuthenticatorAttestationResponse
    {
        [JsonProperty("clientDataJSON")]
        public byte[] ClientDataJson { get; set; }

        [JsonProperty("attestationObject")]
        public byte[] AttestationObject { get; set; }
    }
}
