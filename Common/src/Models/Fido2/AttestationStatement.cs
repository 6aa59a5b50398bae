/*
 * The JSON form of an attestation statement. The signature and each certificate in x5c are byte
 * arrays, which Newtonsoft writes as base64 strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Models.Fido2
{
    public class AttestationStatement
    {
        [JsonProperty("alg")]
        public CoseAlgorithmIdentifier Alg { get; set; }

        [JsonProperty("sig")]
        public byte[] Sig { get; set; }

        [JsonProperty("x5c")]
        public List<byte[]> X5c { get; set; }
    }
}
