/*
 * Why a credential was revoked, with the reason codes of X.509 CRLs and OCSP (RFC 5280).
 */
namespace Common.Models
{
    public enum RevocationReason
    {
        Unspecified = 0,
        KeyCompromise = 1,
        CaCompromise = 2,
        AffiliationChanged = 3,
        Superseded = 4,
        CessationOfOperation = 5,
        CertificateHold = 6,
        RemoveFromCrl = 8,
        PrivilegeWithdrawn = 9,
        AaCompromise = 10
    }
}
