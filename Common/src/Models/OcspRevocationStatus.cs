/*
 * A revocation result that also holds the OCSP response parsed with BouncyCastle.
 */
using Common.Utils;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities.Encoders;

namespace Common.Models
{
    public class OcspRevocationStatus : RevocationStatus
    {
        public OcspRevocationStatus()
        {
        }

        /// <summary>
        /// The raw response bytes are parsed right away into OcspResp, so bytes that do not parse
        /// fail construction. Null bytes leave OcspResponse null.
        /// </summary>
        public OcspRevocationStatus(CredentialStatus status, RevocationReason reason, byte[] ocspResponse)
        {
            Status = status;
            Reason = reason;
            OcspResponse = ocspResponse != null ? new OcspResp(ocspResponse) : null;
        }

        public OcspResp OcspResponse { get; set; }
    }
}
