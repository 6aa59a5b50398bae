/*
 * Digest and key id helpers over BouncyCastle.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Pkcs;

namespace Common.Utils
{
    public static class CertUtils
    {
        /// <summary>
        /// Runs the digest over the whole of data and returns the result.
        /// </summary>
        public static byte[] ComputeHash(IDigest digest, byte[] data)
        {
            var hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            return hash;
        }

        /// <summary>
        /// Key id of the CSR's public key: the SHA-1 of its subjectPublicKey bits as hex, the way
        /// RFC 5280 derives a subject key identifier.
        /// </summary>
        public static string GenerateKeyId(Pkcs10CertificationRequest pkcs10)
        {
            var publicKey = pkcs10.GetCertificationRequestInfo().SubjectPublicKeyInfo.PublicKeyData.GetBytes();
            return HexUtils.ToHexString(ComputeHash(new Sha1Digest(), publicKey));
        }
    }
}
