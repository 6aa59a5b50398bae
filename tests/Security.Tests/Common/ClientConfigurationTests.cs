/*
 * Round-trips a ClientConfiguration through a signed token. CreateToken fills in the settings and
 * signs them with the test signer's RSA key, and the string constructor reads them back. Validate
 * must accept the token when the signer's certificate is among those given, and throw when it is
 * not.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Security.Tests.Common
{
    public class ClientConfigurationTests
    {
        private readonly TestCertificate signer = new TestCertificate("CN=Configuration signer");

        private string CreateToken()
        {
            var configuration = new ClientConfiguration
            {
                Trusted = new List<X509Certificate2> { signer.Certificate2 },
                MinLengthPin = 4,
                MaxLengthPin = 8,
                ClientActiveTimeout = TimeSpan.FromMinutes(30),
                Created = new DateTime(2026, 12, 25, 10, 30, 0)
            };
            // Signs with RS256 using the signer's RSA key, so Validate later needs that key's
            // certificate.
            return configuration.CreateSignedToken(new SigningCredentials(new RsaSecurityKey(signer.Rsa), SecurityAlgorithms.RsaSha256));
        }

        [Fact]
        public void SignedTokenIsReadBackAndValidated()
        {
            var configuration = new ClientConfiguration(CreateToken());

            // An unrelated certificate in the list does not stop validation as long as the
            // signer's certificate is also there.
            configuration.Validate(new List<X509Certificate2> { new TestCertificate().Certificate2, signer.Certificate2 });
            Assert.Equal(4, configuration.MinLengthPin);
            Assert.Equal(8, configuration.MaxLengthPin);
            Assert.Equal(TimeSpan.FromMinutes(30), configuration.ClientActiveTimeout);
            Assert.Equal(new DateTime(2026, 12, 25, 10, 30, 0), configuration.Created);
            // Trusted must come back holding exactly the one certificate, compared by its raw
            // bytes.
            Assert.Equal(signer.Certificate2.RawData, Assert.Single(configuration.Trusted).RawData);
        }

        [Fact]
        public void TokenOfAnotherSignerIsRefused()
        {
            var configuration = new ClientConfiguration(CreateToken());

            // With only an unrelated certificate given, Validate throws
            // SecurityTokenValidationException.
            Assert.Throws<SecurityTokenValidationException>(() =>
                configuration.Validate(new List<X509Certificate2> { new TestCertificate().Certificate2 }));
        }
    }
}
