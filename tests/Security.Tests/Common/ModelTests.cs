/*
 * Tests parsing and encode/decode round trips of model types: SithsUrl query parameters,
 * BinaryCache and the FIDO2 AttestationObject. Each test builds a value, parses or re-decodes it,
 * and compares the fields.
 */
using System.Collections.Generic;
using Common.Models;
using Common.Models.Fido2;
using Xunit;

namespace Security.Tests.Common
{
    public class ModelTests
    {
        [Fact]
        public void SithsUrlReadsItsParameters()
        {
            var url = new SithsUrl("siths://start?autostarttoken=abc&unblocktoken=u1&multicard=true");
            Assert.Equal("abc", url.AutoStartToken);
            Assert.Equal("u1", url.UnblockToken);
            Assert.True(url.MultiCard);

            // After ClearUnblockToken the other parsed values are not rechecked; only the unblock
            // token is expected to become null.
            url.ClearUnblockToken();
            Assert.Null(url.UnblockToken);

            // With a scheme other than siths nothing is read: AutoStartToken stays null and
            // MultiCard stays false, even though the query contains autostarttoken.
            var other = new SithsUrl("https://start?autostarttoken=abc");
            Assert.Null(other.AutoStartToken);
            Assert.False(other.MultiCard);
        }

        [Fact]
        public void BinaryCacheRoundTripsAndFindsKeysByContent()
        {
            // Keys and values are byte arrays, added through collection-initializer Add calls.
            var cache = new BinaryCache { { new byte[] { 1, 2 }, new byte[] { 3 } }, { new byte[] { 4 }, new byte[] { 5, 6 } } };

            var decoded = new BinaryCache(cache.GetEncoded());

            Assert.Equal(2, decoded.Count);
            // Lookup uses a new array instance with the same bytes, so the decoded cache must
            // match keys by content, not by reference.
            Assert.Equal(new byte[] { 3 }, decoded[new byte[] { 1, 2 }]);
            Assert.Equal(new byte[] { 5, 6 }, decoded[new byte[] { 4 }]);
        }

        [Fact]
        public void AttestationObjectRoundTrips()
        {
            var attestation = new AttestationObject
            {
                Fmt = "packed",
                AttStmt = new AttestationStatement
                {
                    Alg = CoseAlgorithmIdentifier.RS256,
                    Sig = new byte[] { 9, 8, 7 },
                    X5c = new List<byte[]> { new byte[] { 1 }, new byte[] { 2, 3 } }
                },
                AuthData = new byte[] { 4, 5 }
            };

            var decoded = new AttestationObject(attestation.GetEncoded());

            Assert.Equal("packed", decoded.Fmt);
            Assert.Equal(CoseAlgorithmIdentifier.RS256, decoded.AttStmt.Alg);
            Assert.Equal(new byte[] { 9, 8, 7 }, decoded.AttStmt.Sig);
            // Assert.Equal on two List<byte[]> compares element by element, so both the order and
            // the bytes of each chain entry must survive encoding.
            Assert.Equal(attestation.AttStmt.X5c, decoded.AttStmt.X5c);
            Assert.Equal(new byte[] { 4, 5 }, decoded.AuthData);
        }
    }
}
