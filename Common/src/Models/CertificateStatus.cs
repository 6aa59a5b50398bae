/*
 * Certificate status models: an in-memory pair of revocation status and assurance level, and a
 * JSON-mapped form whose revocation part uses RevocationStatusData.
 */
using Common.Utils;
using Newtonsoft.Json;

namespace Common.Models
{
    public class CertificateStatus
    {
        public RevocationStatus RevocationStatus { get; set; }
        public LevelOfAssuranceType LevelOfAssurance { get; set; }
    }

    public class CertificateStatusData : JsonData<CertificateStatusData>
    {
        [JsonProperty("revocationStatusData")]
        public RevocationStatusData RevocationStatusData { get; set; }
        [JsonProperty("levelOfAssurance")]
        public LevelOfAssuranceType LevelOfAssurance { get; set; }
    }
}
