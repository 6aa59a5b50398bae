using Common.Utils;
using Org.BouncyCastle.Utilities.Encoders;

namespace Common.Models
{
    /// <summary>
    /// The shared status and reason behind the CRL, OCSP and U2F result types.
    /// </summary>
    public abstract class RevocationStatus
    {
        public CredentialStatus Status { get; set; }

        public RevocationReason Reason { get; set; }
    }
}
