/*
 * Creates a 2048-bit RSA key pair and a self-signed certificate that is valid from one day before
 * to one day after creation. Both are exposed in BouncyCastle form and, through conversions, in
 * .NET form. The class also has a SHA256withRSA signing helper that the delayed-signing test uses
 * to sign outside CmsUtils.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace Security.Tests
{
    /// <summary>A self-signed RSA certificate and its key, made with BouncyCastle for one test.</summary>
    public class TestCertificate
    {
        public AsymmetricCipherKeyPair KeyPair { get; }
        public BcCertificate Certificate { get; }
        /// <summary>
        /// Each access builds a new X509Certificate2 from the DER encoding, holding only the public
        /// certificate with no private key attached.
        /// </summary>
        public X509Certificate2 Certificate2 => new X509Certificate2(Certificate.GetEncoded());

        public TestCertificate(string name = "CN=Test")
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            KeyPair = generator.GenerateKeyPair();
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            // Issuer and subject share the name, and the certificate is signed with its own
            // private key, so it is self-signed.
            builder.SetIssuerDN(new X509Name(name));
            builder.SetSubjectDN(new X509Name(name));
            // The window from yesterday to tomorrow keeps the certificate valid while the tests
            // run.
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(1));
            builder.SetPublicKey(KeyPair.Public);
            Certificate = builder.Generate(new Asn1SignatureFactory("SHA256WithRSA", KeyPair.Private));
        }

        public RSA Rsa
        {
            get
            {
                var rsa = RSA.Create();
                // The cast holds because RsaKeyPairGenerator produces CRT private keys. Each
                // access returns a new RSA object, which the caller owns.
                rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)KeyPair.Private));
                return rsa;
            }
        }

        /// <summary>
        /// Hashes the data with SHA-256 and signs it with the private key using PKCS#1 v1.5, so the
        /// result verifies against Certificate.
        /// </summary>
        public byte[] Sign(byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA256WithRSA");
            signer.Init(true, KeyPair.Private);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }
    }
}
