/*
 * The parts of an authenticator assertion, mapped to their JSON names. Each byte array is written
 * as a base64 string by Newtonsoft.
 */
using Newtonsoft.Json;
using PeterO.Cbor;

namespace Common.Models.Fido2
{
    public class AuthenticatorAssertionResponse
    {
        [JsonProperty("authenticatorData")]
        public byte[] AuthenticatorData { get; set; }

        [JsonProperty("clientDataJSON")]
        public byte[] ClientDataJSON { get; set; }

        [JsonProperty("signature")]
        public byte[] Signature { get; set; }

        [JsonProperty("userHandle")]
        public byte[] UserHandle { get; set; }
    }
}
