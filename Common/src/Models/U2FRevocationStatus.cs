/*
 * A revocation result for a credential identified by an id string instead of a certificate.
 */
using Common.Utils;
using Org.BouncyCastle.Utilities.Encoders;

namespace Common.Models
{
    public class U2FRevocationStatus : RevocationStatus
    {
        public U2FRevocationStatus(CredentialStatus status, RevocationReason reason, string credentialId)
        {
            Status = status;
            Reason = reason;
            CredentialId = credentialId;
        }

        public string CredentialId { get; set; }
    }
}
