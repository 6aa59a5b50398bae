/*
 * Outcome of a revocation check of one credential, as the CRL, OCSP, U2F and grace-period results
 * report it.
 */
namespace Common.Models
{
    public enum CredentialStatus
    {
        Good,
        Revoked,
        Unknown
    }
}
