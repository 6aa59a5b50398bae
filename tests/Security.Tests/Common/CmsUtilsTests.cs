/*
 * Checks the CmsUtils CMS helpers against a freshly generated self-signed RSA certificate. It
 * covers one-step signing, delayed signing, verification and content extraction, plus one-step and
 * delayed decryption. Every test builds its input only from the fixed Data payload and the signer
 * field.
 */
using System.Collections.Generic;
using System.Text;
using Common.Utils;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Xunit;

namespace Security.Tests.Common
{
    public class CmsUtilsTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("card management content");
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own newly
        /// generated key pair and certificate.
        /// </summary>
        private readonly TestCertificate signer = new TestCertificate("CN=Signer");

        [Fact]
        public void SignedDataVerifiesAndGivesContent()
        {
            var signed = CmsUtils.SignCmsData(Data, signer.Certificate, signer.KeyPair.Private);

            Assert.Equal(Data, CmsUtils.VerifyCmsData(signed, signer.Certificate));
            Assert.Equal(Data, CmsUtils.GetCmsDataContent(signed));
            // Verifying with an unrelated certificate must throw CmsException, not return a value.
            Assert.Throws<CmsException>(() => CmsUtils.VerifyCmsData(signed, new TestCertificate().Certificate));

            // This builds a SignedData with encapsulated content but no signers at all, so
            // verification must also reject a message that carries no signature from the expected
            // certificate.
            var unsigned = new CmsSignedDataGenerator().Generate(new CmsProcessableByteArray(Data), true).GetEncoded();
            Assert.Throws<CmsException>(() => CmsUtils.VerifyCmsData(unsigned, signer.Certificate));
        }

        [Fact]
        public void DelayedSignatureVerifies()
        {
            // Delayed signing happens in two steps. Prepare returns the bytes to be signed and the
            // signed attributes, the RSA signature is made outside CmsUtils, and Generate
            // reassembles the message from the same data and attributes.
            Assert.True(CmsUtils.PrepareDelaySignCmsData(Data, out var toBeSigned, out var attributes));
            var signed = CmsUtils.GenerateDelaySignCmsData(signer.Sign(toBeSigned), Data, attributes, signer.Certificate);

            Assert.Equal(Data, CmsUtils.VerifyCmsData(signed, signer.Certificate));
        }

        [Fact]
        public void EncryptedDataDecryptsOnlyWithRecipientKey()
        {
            var encrypted = CmsUtils.EncryptCmsData(Data, new List<Org.BouncyCastle.X509.X509Certificate> { signer.Certificate });

            Assert.Equal(Data, CmsUtils.DecryptCmsData(encrypted, signer.KeyPair.Private));
            // A key that does not match the recipient gives null here, while a failed verification
            // above throws.
            Assert.Null(CmsUtils.DecryptCmsData(encrypted, new TestCertificate().KeyPair.Private));
        }

        [Fact]
        public void DelayedDecryptionGivesPlaintext()
        {
            var encrypted = CmsUtils.EncryptCmsData(Data, new List<Org.BouncyCastle.X509.X509Certificate> { signer.Certificate });
            // Prepare splits the message into encrypted content, the RSA-wrapped content key and
            // the IV. The test then unwraps the key itself with PKCS#1 v1.5 RSA, where Init(false)
            // means decrypt.
            Assert.True(CmsUtils.PrepareDelayDecryptCmsData(encrypted, out var content, out var wrappedKey, out var iv));

            var rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(false, signer.KeyPair.Private);
            var key = rsa.ProcessBlock(wrappedKey, 0, wrappedKey.Length);

            Assert.Equal(Data, CmsUtils.PerformDelayDecryptCmsData(content, key, iv));
            // A key other than the unwrapped one must make decryption return null rather than
            // throw.
            Assert.Null(CmsUtils.PerformDelayDecryptCmsData(content, new byte[32], iv));
        }
    }
}
