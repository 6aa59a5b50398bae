/*
 * Which kind of check produced a RevocationStatusData record, one member per RevocationStatus
 * subclass.
 */
namespace Common.Models
{
    public enum RevocationStatusType
    {
        Crl,
        Ocsp,
        U2f,
        GracePeriod
    }
}
