/*
 * State of a token (card) as the card management responses return it: its PINs and its
 * certificates.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Tokens.Models;

namespace Token.Models
{
    /// <summary>
    /// MessageProcessor.ToTokenInfo builds this after each token operation, so it shows the card as
    /// it is after the change.
    /// </summary>
    public class TokenInfo
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        /// <summary>
        /// ReaderId is the key of the reader that holds this exact card object, or null if no
        /// reader holds it.
        /// </summary>
        [JsonProperty("readerId")]
        public string ReaderId { get; set; }

        [JsonProperty("activated")]
        public bool Activated { get; set; }

        [JsonProperty("pins")]
        public List<PinInfo> Pins { get; set; }

        /// <summary>
        /// One entry per certificate, flattened over all keys. A key with two certificates gives
        /// two entries with the same KeyId.
        /// </summary>
        [JsonProperty("certificates")]
        public List<CertificateInfo> Certificates { get; set; }
    }

    public class PinInfo
    {
        [JsonProperty("type")]
        public PinType Type { get; set; }

        [JsonProperty("blocked")]
        public bool Blocked { get; set; }

        [JsonProperty("loggedIn")]
        public bool LoggedIn { get; set; }
    }

    public class CertificateInfo
    {
        [JsonProperty("keyId")]
        public string KeyId { get; set; }

        [JsonProperty("certificate")]
        public byte[] Certificate { get; set; }
    }
}
