/*
 * The kinds of reader the client handles. Each member carries display text through
 * EnumDisplayName, and their underlying values are 0 and 1 in declaration order.
 */
namespace Common.Models
{
    public enum ReaderType
    {
        [EnumDisplayName("SITHS kortläsare")]
        SithsCard,

        [EnumDisplayName("FIDO2-kompatibel autentiseringsenhet")]
        Fido2
    }
}
