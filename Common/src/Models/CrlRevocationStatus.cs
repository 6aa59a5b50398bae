/*
 * A revocation result that carries only a status and a reason, with no extra response data.
 */
using Common.Utils;
using Org.BouncyCastle.Utilities.Encoders;

namespace Common.Models
{
    public class CrlRevocationStatus : RevocationStatus
    {
        public CrlRevocationStatus(CredentialStatus status, RevocationReason reason)
        {
            Status = status;
            Reason = reason;
        }
    }
}
