/*
 * Runs requests built by MessageUtils straight through MessageProcessor.ProcessMessage, with no
 * connection involved, against a SoftCard in a reader of the TokenManager singleton. xUnit makes a
 * new instance for each test, so each test gets a fresh card and processor, and Dispose detaches
 * the readers again. The processor gets its PIN from a delegate that reads the mutable pin field,
 * so a test changes the PIN it supplies by assigning that field before a request. Reply and Error
 * check the answer's header before returning its typed body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardMgmt.Models;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Processors;
using CardMgmt.Utils;
using Common.Utils;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Token.Models;
using Tokens;
using Tokens.Models;
using Xunit;

namespace Security.Tests.CardMgmt
{
    /// <summary>
    /// Requests from MessageUtils through ProcessMessage, with a software card in a reader of the
    /// token layer stand-in.
    /// </summary>
    [Collection("CardMgmt")]
    public class MessageProcessorTests : IDisposable
    {
        private const string Reader = "Processor reader";
        /// <summary>
        /// Each instance builds its own card with a new 2048-bit key, so PIN and certificate
        /// changes do not carry over between tests.
        /// </summary>
        private readonly SoftCard card = new SoftCard("processor-token", "1234", "87654321");
        private readonly MessageProcessor processor;
        /// <summary>
        /// This field is read each time the processor's delegate runs, so assigning it changes the
        /// PIN for every following request.
        /// </summary>
        private string pin = "1234";

        public MessageProcessorTests()
        {
            processor = new MessageProcessor(() => new AuthenticationInfo { Pin = StringUtils.ToSecureString(pin) });
            TokenManager.Instance.AttachReader(Reader);
            TokenManager.Instance.InsertCard(Reader, card);
        }

        public void Dispose()
        {
            // Detaching a reader that was never attached does nothing, because DetachReader raises
            // its event only when TryRemove succeeds.
            TokenManager.Instance.DetachReader(Reader);
            TokenManager.Instance.DetachReader("Inactive reader");
        }

        /// <summary>The reply to the request, checked to be its response.</summary>
        private T Reply<T>(Message request)
        {
            // An answer counts as a reply only if its type is Response and its ResponseId equals
            // the request's Id.
            var response = processor.ProcessMessage(request);
            Assert.Equal(MessageType.Response, response.Header.Type);
            Assert.Equal(request.Header.Id, response.Header.ResponseId);
            return response.GetBody<T>();
        }

        private ErrorInfo Error(Message request)
        {
            // An error answer keeps the request's name in its header rather than a response name,
            // and its body is ErrorInfo.
            var response = processor.ProcessMessage(request);
            Assert.Equal(MessageType.Error, response.Header.Type);
            Assert.Equal(request.Header.Name, response.Header.Name);
            return response.GetBody<ErrorInfo>();
        }

        [Fact]
        public void ReadersAndTokenAreListed()
        {
            // Single fails if the reader is listed zero times or more than once.
            var reader = Reply<ListReadersResp>(MessageUtils.CreateListReadersReq()).Readers.Single(r => r.ReaderId == Reader);
            Assert.True(reader.HasToken);
            Assert.Equal(card.TokenId, reader.TokenId);

            var token = Reply<TokenInfo>(MessageUtils.CreateGetTokenReq(Reader));
            Assert.Equal(card.TokenId, token.TokenId);
            Assert.Equal(Reader, token.ReaderId);
            // The card's constructor made one key with one self-signed certificate, so that
            // certificate must be the only one listed.
            Assert.Equal(card.Keys[0].Certificates[0], token.Certificates.Single().Certificate);

            Assert.Equal(ErrorNameType.ReaderNotFound, Error(MessageUtils.CreateGetTokenReq("No such reader")).Name);
        }

        [Fact]
        public void PinIsBlockedAndLoggedOut()
        {
            // Logs in on the card directly, so the logout request has a logged-in PIN to clear.
            Assert.True(card.VerifyPin(PinType.Signature, StringUtils.ToSecureString(pin)));

            var loggedOut = Reply<TokenInfo>(MessageUtils.CreateLogoutPinReq(card.TokenId, new List<PinType> { PinType.Signature }));
            Assert.False(loggedOut.Pins.Single(p => p.Type == PinType.Signature).LoggedIn);

            // Blocking affects only the PIN types listed: Authentication becomes blocked while
            // Signature stays unblocked.
            var blocked = Reply<TokenInfo>(MessageUtils.CreateBlockPinReq(card.TokenId, new List<PinType> { PinType.Authentication }));
            Assert.True(blocked.Pins.Single(p => p.Type == PinType.Authentication).Blocked);
            Assert.False(blocked.Pins.Single(p => p.Type == PinType.Signature).Blocked);
        }

        [Fact]
        public void CsrIsAnsweredAndItsCertificateDownloadedAndDeleted()
        {
            // The CSR must verify against its own public key, and the returned KeyId must be the
            // id CertUtils derives from that CSR.
            var csrResp = Reply<GenCsrResp>(MessageUtils.CreateGenCsrReq(card.TokenId, "CN=Card holder", KeySpecType.Authentication, AlgorithmType.Rsa, "2048"));
            var csr = new Pkcs10CertificationRequest(csrResp.Csr);
            Assert.True(csr.Verify());
            Assert.Equal(CertUtils.GenerateKeyId(csr), csrResp.KeyId);

            // Issues a certificate for the CSR's subject and public key from a separate test
            // issuer. It is valid from a day ago to a day ahead, so its public key matches the key
            // just made on the card.
            var issuer = new TestCertificate("CN=Issuer");
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(issuer.Certificate.SubjectDN);
            generator.SetSubjectDN(csr.GetCertificationRequestInfo().Subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(csr.GetPublicKey());
            var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuer.KeyPair.Private)).GetEncoded();

            // The downloaded certificate must be listed under the KeyId from the CSR response,
            // with identical bytes.
            var downloaded = Reply<TokenInfo>(MessageUtils.CreateDownloadCertReq(card.TokenId, csrResp.KeyId, certificate));
            Assert.Contains(downloaded.Certificates, c => c.KeyId == csrResp.KeyId && c.Certificate.SequenceEqual(certificate));

            // After deletion the certificate is gone and exactly one certificate is left on the
            // token.
            var deleted = Reply<TokenInfo>(MessageUtils.CreateDelCertReq(card.TokenId, certificate));
            Assert.DoesNotContain(deleted.Certificates, c => c.Certificate.SequenceEqual(certificate));
            Assert.Single(deleted.Certificates);
        }

        [Fact]
        public void ChallengeIsSignedWithTheCardsCertificate()
        {
            TokenManager.Instance.AttachReader("Inactive reader");
            // A second card, made with a null PIN and therefore not activated, is placed in
            // another reader. The signature must still come from the first card's certificate.
            TokenManager.Instance.InsertCard("Inactive reader", new SoftCard("inactive-token", null, "87654321"));
            var signed = Reply<SignedChallengeInfo>(MessageUtils.CreateReAuthenticateReq("challenge-42"));

            Assert.Equal(card.Keys[0].Certificates[0], signed.Certificate);

            // Checks that Signature is SHA-256 with RSA over the UTF-8 bytes of the challenge,
            // using the public key of the returned certificate. SoftCard.Sign uses the same
            // scheme.
            var verifier = SignerUtilities.GetSigner("SHA256WithRSA");
            verifier.Init(false, new X509CertificateParser().ReadCertificate(signed.Certificate).GetPublicKey());
            var data = Encoding.UTF8.GetBytes("challenge-42");
            verifier.BlockUpdate(data, 0, data.Length);
            Assert.True(verifier.VerifySignature(signed.Signature));
        }

        [Fact]
        public void BlockedPinIsUnblockedWithThePukTheServiceEncrypts()
        {
            // Blocks the PIN on the card directly, so InitUnblockPinReq has a blocked PIN to work
            // on.
            card.BlockPin(PinType.Authentication);
            var fetch = new FetchPukInfo { TokenId = card.TokenId, PinType = PinType.Authentication };

            // The reply is CMS data. VerifyCmsData checks it against the card's certificate and
            // returns the JSON FetchPukInfo, which must name the same token and PIN type.
            var cms = Reply<InitUnblockPinResp>(MessageUtils.CreateInitUnblockPinReq(fetch)).CmsFetchPukInfo;
            var cardCertificate = new X509CertificateParser().ReadCertificate(card.Keys[0].Certificates[0]);
            var fetched = JsonConvert.DeserializeObject<FetchPukInfo>(Encoding.UTF8.GetString(CmsUtils.VerifyCmsData(cms, cardCertificate)));
            Assert.Equal(card.TokenId, fetched.TokenId);
            Assert.Equal(PinType.Authentication, fetched.PinType);

            // The new PIN comes from the delegate, so it is set before the unblock request.
            // Afterwards the card must accept 2468 for Authentication.
            pin = "2468";
            var pukInfo = new PukInfo { TokenId = card.TokenId, PinType = PinType.Authentication, Puk = "87654321" };
            // The PukInfo JSON is CMS-encrypted to the card's certificate before it is handed to
            // the processor.
            var encrypted = CmsUtils.EncryptCmsData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pukInfo)), new List<X509Certificate> { cardCertificate });
            var unblocked = Reply<TokenInfo>(MessageUtils.CreateProcessUnblockPinReq(encrypted));
            Assert.False(unblocked.Pins.Single(p => p.Type == PinType.Authentication).Blocked);
            Assert.True(card.VerifyPin(PinType.Authentication, StringUtils.ToSecureString("2468")));

            // With a wrong PUK, SoftCard.UnblockPin returns false, and the processor must report
            // that as InvalidPin.
            pukInfo.Puk = "11111111";
            encrypted = CmsUtils.EncryptCmsData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pukInfo)), new List<X509Certificate> { cardCertificate });
            Assert.Equal(ErrorNameType.InvalidPin, Error(MessageUtils.CreateProcessUnblockPinReq(encrypted)).Name);
        }

        [Fact]
        public void FailuresBecomeErrorReplies()
        {
            // A wrong PIN and an empty PIN must both come back as InvalidPin error replies.
            pin = "9999";
            Assert.Equal(ErrorNameType.InvalidPin, Error(MessageUtils.CreateReAuthenticateReq("challenge")).Name);
            pin = "";
            Assert.Equal(ErrorNameType.InvalidPin, Error(MessageUtils.CreateReAuthenticateReq("challenge")).Name);
            // Restores the correct PIN so the remaining requests fail only for the reason each one
            // tests.
            pin = "1234";
            Assert.Equal(ErrorNameType.TokenNotFound, Error(MessageUtils.CreateBlockPinReq("no-such-token", new List<PinType> { PinType.Authentication })).Name);
            // An event message given to ProcessMessage as if it were a request gets
            // UnknownRequest.
            Assert.Equal(ErrorNameType.UnknownRequest, Error(MessageUtils.CreateEventMessage(MessageNameType.ReaderAddedEvent)).Name);
        }
    }
}
