/*
 * COSE algorithm identifiers (IANA COSE Algorithms registry) of attestation signatures; the numeric
 * value is what goes into the CBOR "alg" entry.
 */
namespace Common.Models.Fido2
{
    public enum CoseAlgorithmIdentifier
    {
        ES256 = -7,
        EdDSA = -8,
        ES384 = -35,
        ES512 = -36,
        PS256 = -37,
        RS256 = -257
    }
}
