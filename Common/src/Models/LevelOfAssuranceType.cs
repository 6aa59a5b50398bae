/*
 * Level of assurance of a certificate, from the lowest to the highest.
 */
namespace Common.Models
{
    public enum LevelOfAssuranceType
    {
        Unknown,
        Loa1,
        Loa2,
        Loa3,
        Loa4
    }
}
