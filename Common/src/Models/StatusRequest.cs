/*
 * A status request carrying the raw certificate bytes, written as base64 strings in JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common.Models
{
    public class StatusRequest
    {
        public StatusRequest()
        {
        }

        /// <summary>
        /// Copies each certificate's RawData in list order. The list must not be null; an empty
        /// list gives an empty array.
        /// </summary>
        public StatusRequest(List<X509TokenCertificate> certificates)
        {
            Certificates = new List<byte[]>();
            foreach (var certificate in certificates)
            {
                Certificates.Add(certificate.RawData);
            }
        }

        [JsonProperty("certificates")]
        public List<byte[]> Certificates { get; set; }

        /// <summary>
        /// Uses default settings, so an instance built with the parameterless constructor writes
        /// "certificates": null.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
