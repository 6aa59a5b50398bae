/*
 * Builds and reads CMS messages with BouncyCastle: attached SHA-256 with RSA signatures, signature
 * checks, content extraction, and enveloped encryption for certificate holders using AES-256-CBC
 * unless told otherwise. Signing and decryption also come as two-step paths so the private-key
 * operation can run elsewhere. PrepareDelaySignCmsData returns the DER bytes to sign plus the
 * attribute set, and GenerateDelaySignCmsData later wraps the external signature, the same data
 * and that same set into SignedData. PrepareDelayDecryptCmsData extracts the RSA-wrapped content
 * key, IV and ciphertext, and PerformDelayDecryptCmsData runs AES-CBC once the key is unwrapped.
 * The delayed steps and DecryptCmsData log failures and return false or null, while the other
 * methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace Common.Utils
{
    public static class CmsUtils
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Object identifiers written by hand into the delayed signing and decryption structures;
        /// they must match the digest and signature algorithms actually applied, or verifiers
        /// reject the result.
        /// </summary>
        private const string Pkcs9ContentTypeOid = "1.2.840.113549.1.9.3";
        private const string Pkcs9MessageDigestOid = "1.2.840.113549.1.9.4";
        private const string Pkcs9SigningTimeOid = "1.2.840.113549.1.9.5";

        private const string Pkcs7DataOid = "1.2.840.113549.1.7.1";
        private const string Pkcs7SignedDataOid = "1.2.840.113549.1.7.2";

        private const string Sha256AlgorithmOid = "2.16.840.1.101.3.4.2.1";
        private const string Pkcs1Sha256WithRsaEncryptionOid = "1.2.840.113549.1.1.11";
        private const string Pkcs1RsaEncryptionOid = "1.2.840.113549.1.1.1";

        public const int DefaultRsaSsaPssTrailerField = 1;
        /// <summary>
        /// 32 bytes, the output size of SHA-256.
        /// </summary>
        public const int DefaultRsaSsaPssSaltLength = 32;

        /// <summary>
        /// Sign specified data using given certificate and RSA private key.
        /// </summary>
        /// <param name="data">Data to be signed.</param>
        /// <param name="certificate">Certificate used in signing.</param>
        /// <param name="privateKey">RSA private key used in signing.</param>
        /// <returns>CMS signed data.</returns>
        public static byte[] SignCmsData(byte[] data, X509Certificate certificate, AsymmetricKeyParameter privateKey)
        {
            // Create certificate store containing just the certificate
            var certificates = X509StoreFactory.Create(
                "Certificate/Collection",
                new X509CollectionStoreParameters(new List<X509Certificate> { certificate })
            );

            // Generate CMS signature
            var cmsGenerator = new CmsSignedDataGenerator();
            // Puts the signer certificate inside the SignedData so the message carries it along
            // with the signature.
            cmsGenerator.AddCertificates(certificates);
            cmsGenerator.AddSignerInfoGenerator(
                new SignerInfoGeneratorBuilder()
                    .Build(new Asn1SignatureFactory("SHA256WithRSA", privateKey), certificate)
            );

            // Create data for CMS
            var msg = new CmsProcessableByteArray(data);

            // Generate and return CMS signature
            var signedData = cmsGenerator.Generate(CmsSignedGenerator.Data, msg, true);
            // Generate was called with encapsulate set to true, so the data itself travels inside
            // the output and VerifyCmsData or GetCmsDataContent can return it later.
            return signedData.GetEncoded();
        }

        /// <summary>
        /// Prepare for CMS signing so the signature calculation can be performed separately.
        /// </summary>
        /// <param name="data">Data to be signed.</param>
        /// <param name="toBeSigned">Encoded signed attributes that must be signed.</param>
        /// <param name="signedAttributes">Signed attributes needed to generate the CMS signed data.</param>
        /// <returns>True when preparation succeeded.</returns>
        public static bool PrepareDelaySignCmsData(byte[] data, out byte[] toBeSigned, out DerSet signedAttributes)
        {
            // The external device must sign toBeSigned with SHA-256 and RSA PKCS#1 v1.5, because
            // GenerateDelaySignCmsData labels the signature sha256WithRSAEncryption. The message
            // digest attribute binds the signature to this exact data, so the same bytes must be
            // passed to the second step.
            try
            {
                // Calculate hash of data
                var messageDigest = CertUtils.ComputeHash(new Org.BouncyCastle.Crypto.Digests.Sha256Digest(), data);

                // Collect signed attributes
                var vector = new Asn1EncodableVector
                {
                    new Attribute(
                        new DerObjectIdentifier(Pkcs9ContentTypeOid),
                        new DerSet(new DerObjectIdentifier(Pkcs7DataOid))),
                    new Attribute(
                        new DerObjectIdentifier(Pkcs9MessageDigestOid),
                        new DerSet(new DerOctetString(messageDigest))),
                    new Attribute(
                        new DerObjectIdentifier(Pkcs9SigningTimeOid),
                        new DerSet(new DerUtcTime(DateTime.UtcNow)))
                };

                // The caller keeps this DerSet and hands it unchanged to GenerateDelaySignCmsData.
                // Rebuilding it would produce a new signing time and different bytes, and the
                // external signature would no longer verify. The bytes signed are this set's DER
                // encoding with the SET tag, which is the form CMS defines as the signature input.
                signedAttributes = DerSet.FromVector(vector);

                // Encode signed attributes so it can be signed separately
                toBeSigned = signedAttributes.GetDerEncoded();
            }
            catch (Exception exc)
            {
                // Out parameters must be assigned on every path. Here both become null together
                // with a false result, so callers test the return value before using them.
                toBeSigned = null;
                signedAttributes = null;
                Log.Error("Failed to prepare CMS data for delayed signing: {0}", exc.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Perform CMS signed data generation.
        /// </summary>
        /// <param name="signature">Signature of authenticated attributes.</param>
        /// <param name="data">Data that was signed.</param>
        /// <param name="signedAttributes">Signed attributes.</param>
        /// <param name="certificate">Certificate used in signing.</param>
        /// <returns>CMS signed data.</returns>
        public static byte[] GenerateDelaySignCmsData(byte[] signature, byte[] data, DerSet signedAttributes, X509Certificate certificate)
        {
            // Assembles ContentInfo(SignedData) by hand. It contains one SHA-256 digest algorithm,
            // the attached data, the signer certificate and a single SignerInfo that names the
            // signer by issuer and serial number. That SignerInfo holds the attributes and
            // signature from the delayed step.
            try
            {
                // Create signer info
                var signerInfo = new SignerInfo(new SignerIdentifier(
                        new IssuerAndSerialNumber(certificate.IssuerDN, certificate.SerialNumber)),
                    new AlgorithmIdentifier(new DerObjectIdentifier(Sha256AlgorithmOid), DerNull.Instance),
                    signedAttributes,
                    new AlgorithmIdentifier(new DerObjectIdentifier(Pkcs1Sha256WithRsaEncryptionOid)),
                    new DerOctetString(signature), null
                );

                // This digest algorithm set has to list the digest named in the SignerInfo,
                // SHA-256 in both places.
                var digestAlgorithm = new Asn1EncodableVector
                {
                    new AlgorithmIdentifier(new DerObjectIdentifier(Sha256AlgorithmOid), DerNull.Instance),
                };

                // The SHA-256 of these bytes must equal the message digest attribute computed in
                // PrepareDelaySignCmsData, otherwise signature verification fails.
                var encapContentInfo = new ContentInfo(new DerObjectIdentifier(Pkcs7DataOid), new DerOctetString(data));

                // Converts the certificate to its ASN.1 structure by round-tripping through its
                // DER encoding.
                var certificates = new Asn1EncodableVector
                {
                    X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificate.GetEncoded()))
                };

                var signerInfos = new Asn1EncodableVector
                {
                    signerInfo.ToAsn1Object()
                };

                // The null argument leaves out the CRL set.
                var signedData = new SignedData(
                    new DerSet(digestAlgorithm),
                    encapContentInfo,
                    new BerSet(certificates),
                    null,
                    new DerSet(signerInfos)
                );

                // Wrapping with the signedData type lets CmsSignedData in VerifyCmsData and
                // GetCmsDataContent parse the result.
                var contentInfo = new ContentInfo(new DerObjectIdentifier(Pkcs7SignedDataOid), signedData);
                return contentInfo.GetDerEncoded();
            }
            catch (Exception exc)
            {
                Log.Error("Failed to perform delayed signed CMS data: {0}", exc.Message);
            }

            // Null means one of the construction steps above threw, and the reason has been
            // logged.
            return null;
        }

        /// <summary>
        /// Validate CMS signed data using given certificate.
        /// </summary>
        /// <param name="signedData">CMS signed data.</param>
        /// <param name="certificate">Certificate used in validation.</param>
        /// <returns>Content of the signature if validation succeeded.</returns>
        /// <exception cref="CmsException">If validation failed.</exception>
        public static byte[] VerifyCmsData(byte[] signedData, X509Certificate certificate)
        {
            // Only the certificate's public key is used, by passing it to the key-based overload.
            return VerifyCmsData(signedData, certificate.GetPublicKey());
        }

        /// <summary>
        /// Validate CMS signed data using given certificate.
        /// </summary>
        /// <param name="signedData">CMS signed data.</param>
        /// <param name="publicKey">Public key used in validation.</param>
        /// <returns>Content of the signature if validation succeeded.</returns>
        /// <exception cref="CmsException">If validation failed.</exception>
        public static byte[] VerifyCmsData(byte[] signedData, AsymmetricKeyParameter publicKey)
        {
            // Verify signature
            var signedCms = new CmsSignedData(signedData);
            var signers = signedCms.GetSignerInfos().GetSigners();
            // Each signer is checked against the one given key, and the first failure throws, so
            // all signers must belong to that key. Content with no signer is not verified.
            if (signers.Count == 0)
            {
                throw new CmsException("CMS signature verification failed");
            }
            foreach (SignerInformation signer in signers)
            {
                if (!signer.Verify(publicKey))
                {
                    throw new CmsException("CMS signature verification failed");
                }
            }

            // Return signed data
            var stream = new MemoryStream();
            // Copies out the encapsulated content, as placed by SignCmsData or
            // GenerateDelaySignCmsData.
            signedCms.SignedContent.Write(stream);

            return stream.ToArray();
        }

        /// <summary>
        /// Extract content of CMS signed data.
        /// </summary>
        /// <param name="signedData">CMS signed data.</param>
        /// <returns>Content of CMS signed data.</returns>
        public static byte[] GetCmsDataContent(byte[] signedData)
        {
            // Decode data
            var signedCms = new CmsSignedData(signedData);

            // Return signed data
            var stream = new MemoryStream();
            // Parses and returns the content without checking any signature; VerifyCmsData is the
            // path that checks authenticity.
            signedCms.SignedContent.Write(stream);

            return stream.ToArray();
        }

        /// <summary>
        /// Encrypt specified data using specified certificates.
        /// </summary>
        /// <param name="data">Data to be encrypted.</param>
        /// <param name="recipients">Certificates to encrypt data for.</param>
        /// <param name="encryptionOid">OID of encryption algorithm to use, defaults to AES with 256 bit key and CBC mode.</param>
        /// <returns>Encrypted data.</returns>
        public static byte[] EncryptCmsData(byte[] data, List<X509Certificate> recipients, string encryptionOid = null)
        {
            // Create generator
            var cmsGenerator = new CmsEnvelopedDataGenerator();

            // Add recipients
            foreach (var certificate in recipients)
            {
                // Each recipient gets its own copy of the random content key, encrypted with that
                // certificate's public key.
                cmsGenerator.AddKeyTransRecipient(certificate);
            }

            // Encrypt using encryption algorithm and return as ASN.1
            var msg = new CmsProcessableByteArray(data);
            // A null OID falls back to AES-256-CBC. DecryptCmsData and PrepareDelayDecryptCmsData
            // accept exactly one recipient, so messages meant for them should be built from a
            // one-item list.
            var encrypted = cmsGenerator.Generate(msg, encryptionOid ?? CmsEnvelopedDataGenerator.Aes256Cbc);
            return encrypted.GetEncoded();
        }

        /// <summary>
        /// Decrypt CMS enveloped data using given RSA private key.
        /// </summary>
        /// <param name="encryptedData">Encrypted data in CMS format.</param>
        /// <param name="privateKey">RSA private key.</param>
        /// <returns>Decrypted data or null if there was not exactly one recipient or decryption failed.</returns>
        public static byte[] DecryptCmsData(byte[] encryptedData, AsymmetricKeyParameter privateKey)
        {
            // The result stays null on a wrong recipient count, a parse error or a failed
            // decryption, for example a key that does not match.
            byte[] decryptedData = null;

            try
            {
                // Decode data
                var envelopedData = new CmsEnvelopedDataParser(encryptedData);

                // Decrypt the single recipient using our private key
                if (envelopedData.GetRecipientInfos().Count == 1)
                {
                    var recipientsEnumerator = envelopedData.GetRecipientInfos().GetRecipients().GetEnumerator();
                    if (recipientsEnumerator.MoveNext())
                    {
                        var recipient = (RecipientInformation)recipientsEnumerator.Current;
                        // Unwraps the content key with the private key and decrypts the content in
                        // one call.
                        decryptedData = recipient.GetContent(privateKey);
                    }
                }
                else
                {
                    Log.Error("Invalid number of recipients in CMS data, only one was expected");
                }
            }
            catch (Exception exc)
            {
                Log.Error("Failed to decrypt CMS data: {0}", exc.Message);
            }

            return decryptedData;
        }


        /// <summary>
        /// Prepare for delay CMS decryption so the calculation can be performed separately.
        /// </summary>
        /// <param name="encryptedCmsData">Encrypted CMS data.</param>
        /// <param name="encryptedData">Encrypted data.</param>
        /// <param name="encryptedKey">Encrypted key that must be used to decrypt encryptedData.</param>
        /// <param name="iv">IV to be used to decrypt encryptedData.</param>
        /// <returns>True when preparation succeeded.</returns>
        public static bool PrepareDelayDecryptCmsData(byte[] encryptedCmsData, out byte[] encryptedData, out byte[] encryptedKey, out byte[] iv)
        {
            try
            {
                // Parse
                var contentInfo = ContentInfo.GetInstance(Asn1Object.FromByteArray(encryptedCmsData));
                var envelopedData = EnvelopedData.GetInstance(contentInfo.Content);

                var recipientInfos = envelopedData.RecipientInfos;
                // The split decryption handles exactly one recipient. Two recipients, for example,
                // throw here and end in the catch, which returns false.
                if (recipientInfos.Count != 1)
                {
                    throw new CmsException("One recipient is expected, and only one.");
                }

                // Get encrypted key and needed metadata
                var recipientInfo = RecipientInfo.GetInstance(recipientInfos[0]);
                // Only key transport recipients are supported, so other recipient kinds are
                // rejected.
                if (recipientInfo.Info is KeyTransRecipientInfo info)
                {
                    // Only the plain RSA encryption OID is accepted. The external device is
                    // therefore expected to unwrap encryptedKey with RSA PKCS#1 v1.5 and return
                    // the raw content key.
                    if (info.KeyEncryptionAlgorithm.Algorithm.Id == Pkcs1RsaEncryptionOid)
                    {
                        // The content cipher's parameters are read as an OCTET STRING holding the
                        // CBC IV, which is 16 bytes for AES. A parameter of another ASN.1 type
                        // fails the cast and lands in the catch.
                        var cipherParameters = (DerOctetString)envelopedData.EncryptedContentInfo.ContentEncryptionAlgorithm.Parameters;
                        iv = cipherParameters.GetOctets();
                        encryptedData = envelopedData.EncryptedContentInfo.EncryptedContent.GetOctets();
                        encryptedKey = info.EncryptedKey.GetOctets();
                    }
                    else
                    {
                        throw new CmsException(String.Format("Unsupported algorithm: {0}", info.KeyEncryptionAlgorithm.Algorithm.Id));
                    }
                }
                else
                {
                    throw new CmsException("Unexpected recipient info");
                }
            }
            catch (Exception exc)
            {
                // On any failure all three outputs are null and the result is false.
                Log.Error("Failed to prepare delayed decryption of CMS data: {0}", exc.Message);
                encryptedKey = null;
                encryptedData = null;
                iv = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Perform CMS decryption.
        /// </summary>
        /// <param name="encryptedData">Encrypted data.</param>
        /// <param name="encryptionKey">Decrypted encryption key.</param>
        /// <param name="iv">IV used in encryptedData encryption.</param>
        /// <returns>Decrypted data.</returns>
        public static byte[] PerformDelayDecryptCmsData(byte[] encryptedData, byte[] encryptionKey, byte[] iv)
        {
            byte[] decryptedData = null;

            try
            {
                // The key length picks the AES variant: 16, 24 or 32 bytes give AES-128, AES-192
                // or AES-256. The default from EncryptCmsData yields a 32-byte key.
                var key = new KeyParameter(encryptionKey);

                // The mode is fixed to CBC with PKCS#7 padding, matching AES-CBC content such as
                // EncryptCmsData's default output.
                var cipher = Org.BouncyCastle.Security.CipherUtilities.GetCipher("AES/CBC/PKCS7Padding");
                cipher.Init(false, new ParametersWithIV(key, iv));
                // DoFinal strips the padding. A wrong key or IV usually shows up as a padding
                // error, which is caught below and gives null.
                decryptedData = cipher.DoFinal(encryptedData);
            }
            catch (Exception exc)
            {
                Log.Error("Failed to decrypt CMS data: {0}", exc.Message);
            }

            return decryptedData;
        }
    }
}
