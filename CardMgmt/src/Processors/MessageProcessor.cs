/*
 * Answers the card management requests of a verified session through the token layer. Each
 * request body is read as its type, the work is done on the card in question, and the matching
 * MessageUtils response is returned. Where an operation needs the user's PIN it is asked from the
 * host's callback. An empty or wrong PIN, an unknown reader, token or key, a request name that is
 * not handled, or any other failure becomes an error reply for the request; nothing is thrown.
 * In the Authenticated mode only the requests that need no PIN (listReaders, getStatus) are
 * answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CardMgmt.Models;
using CardMgmt.Models.Enums;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Utils;
using Common.Models;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Token.Models;
using Tokens;
using Tokens.Models;

namespace CardMgmt.Processors
{
    /// <summary>
    /// Holds no session state of its own. Cards, keys and certificates live in
    /// TokenManager.Instance, and the connection mode is asked from CardMgmtManager anew for every
    /// request.
    /// </summary>
    public class MessageProcessor : IMessageProcessor
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This callback may be null. GetPin then tests a null PIN, and the reply for that
        /// operation is InvalidPin.
        /// </summary>
        private readonly Func<AuthenticationInfo> getAuthenticationInfo;

        /// <summary>
        /// A failed request, with the error name its reply gets.
        /// </summary>
        private class RequestException : Exception
        {
            public ErrorNameType Name { get; }

            public RequestException(ErrorNameType name, string message) : base(message)
            {
                Name = name;
            }
        }

        public MessageProcessor(Func<AuthenticationInfo> getAuthenticationInfo)
        {
            this.getAuthenticationInfo = getAuthenticationInfo;
        }

        /// <summary>
        /// The header is read before the try, so it must be set. Everything after that ends in a
        /// reply that carries the request's id.
        /// </summary>
        public Message ProcessMessage(Message message)
        {
            var name = message.Header.Name;
            var id = message.Header.Id;
            try
            {
                // In the Authenticated mode only the two requests that need no PIN pass. For
                // example, a GetTokenReq in that mode gets a NotAllowed reply.
                if (name != MessageNameType.ListReadersReq && name != MessageNameType.GetStatusReq && GetConnectionMode() == ConnectionModeType.Authenticated)
                    throw new RequestException(ErrorNameType.NotAllowed, $"{name} needs a verified connection");

                switch (name)
                {
                    case MessageNameType.ListReadersReq:
                        // Readers maps each reader id to its card, or to null when the reader is
                        // empty.
                        var readers = TokenManager.Instance.Readers.Select(reader => new ReaderInfo
                        {
                            ReaderId = reader.Key,
                            Type = ReaderType.SithsCard,
                            HasToken = reader.Value != null,
                            TokenId = reader.Value?.TokenId
                        });
                        return MessageUtils.CreateListReadersResp(new ListReadersResp { Readers = readers.ToList() }, id);
                    case MessageNameType.GetStatusReq:
                        var version = typeof(MessageProcessor).Assembly.GetName().Version.ToString();
                        return MessageUtils.CreateGetStatusResp(new StatusInfo { Version = version, Mode = GetConnectionMode() }, id);
                    case MessageNameType.GetTokenReq:
                        var readerId = message.GetBody<GetTokenReq>().ReaderId;
                        if (!TokenManager.Instance.Readers.TryGetValue(readerId, out var card))
                            throw new RequestException(ErrorNameType.ReaderNotFound, $"No reader {readerId}");
                        if (card == null)
                            throw new RequestException(ErrorNameType.TokenNotFound, $"No token in reader {readerId}");
                        return MessageUtils.CreateGetTokenResp(ToTokenInfo(card), id);
                    case MessageNameType.BlockPinReq:
                        var block = message.GetBody<BlockPinReq>();
                        card = FindCard(block.TokenId);
                        // ForEach stops at the first PIN type that throws, so the PIN types before
                        // it stay blocked.
                        block.PinTypes.ForEach(card.BlockPin);
                        return MessageUtils.CreateBlockPinResp(ToTokenInfo(card), id);
                    case MessageNameType.LogoutPinReq:
                        var logout = message.GetBody<LogoutPinReq>();
                        card = FindCard(logout.TokenId);
                        logout.PinTypes.ForEach(card.LogoutPin);
                        return MessageUtils.CreateLogoutPinResp(ToTokenInfo(card), id);
                    case MessageNameType.GenCsrReq:
                        return GenerateCsr(message.GetBody<GenCsrReq>(), id);
                    case MessageNameType.DownloadCertReq:
                        var download = message.GetBody<DownloadCertReq>();
                        card = FindCard(download.TokenId);
                        // The PIN is checked before the key lookup. A wrong PIN is therefore
                        // reported as InvalidPin even when KeyId is unknown.
                        VerifyPin(card);
                        var key = card.Keys.FirstOrDefault(k => k.Id == download.KeyId)
                                  ?? throw new RequestException(ErrorNameType.ClientError, $"No key {download.KeyId} on token {download.TokenId}");
                        // Removal runs before the add. If Replaces holds the downloaded
                        // certificate itself, it is removed and then added back once, leaving a
                        // single copy.
                        download.Replaces?.ForEach(replaced => RemoveCertificate(card, replaced));
                        key.Certificates.Add(download.Certificate);
                        return MessageUtils.CreateDownloadCertResp(ToTokenInfo(card), id);
                    case MessageNameType.DelCertReq:
                        var delete = message.GetBody<DelCertReq>();
                        card = FindCard(delete.TokenId);
                        VerifyPin(card);
                        if (!RemoveCertificate(card, delete.Certificate))
                            throw new RequestException(ErrorNameType.ClientError, $"The certificate is not on token {delete.TokenId}");
                        return MessageUtils.CreateDelCertResp(ToTokenInfo(card), id);
                    case MessageNameType.ReAuthenticateReq:
                        // Only the first card in reader order that is activated and has a
                        // certificate is used. Other cards are not tried, even if the PIN check
                        // fails on this one.
                        card = TokenManager.Instance.Readers.Values.FirstOrDefault(c => c != null && c.Activated && c.Keys.Any(k => k.Certificates.Count > 0))
                               ?? throw new RequestException(ErrorNameType.TokenNotFound, "No activated token with a certificate present");
                        VerifyPin(card);
                        key = CertifiedKey(card);
                        // CertifiedKey returns the same key whose first certificate goes into the
                        // reply, so the signature and the certificate belong together.
                        var signature = card.Sign(key, Encoding.UTF8.GetBytes(message.GetBody<ReAuthenticateReq>().Challenge));
                        return MessageUtils.CreateReAuthenticateResp(new SignedChallengeInfo { Signature = signature, Certificate = key.Certificates[0] }, id);
                    case MessageNameType.InitUnblockPinReq:
                        // The unblock and activate starts differ only in their response name.
                        // Neither asks for a PIN, because SignFetchPukInfo signs without verifying
                        // one.
                        return MessageUtils.CreateInitUnblockPinResp(SignFetchPukInfo(message.GetBody<FetchPukInfo>()), id);
                    case MessageNameType.InitActivateTokenReq:
                        return MessageUtils.CreateInitActivateTokenResp(SignFetchPukInfo(message.GetBody<FetchPukInfo>()), id);
                    case MessageNameType.ProcessUnblockPinReq:
                        // The card is found by trial decryption, not by a token id. GetPin is
                        // called only after decryption succeeds, so a missing PIN is reported
                        // after that step.
                        var pukInfo = DecryptPukInfo(message.GetBody<ProcessUnblockPinReq>().CmsPukInfo, out card);
                        if (!card.UnblockPin(pukInfo.PinType, pukInfo.Puk, GetPin()))
                            throw new RequestException(ErrorNameType.InvalidPin, "Wrong PUK");
                        return MessageUtils.CreateProcessUnblockPinResp(ToTokenInfo(card), id);
                    case MessageNameType.ProcessActivateTokenReq:
                        pukInfo = DecryptPukInfo(message.GetBody<ProcessActivateTokenReq>().CmsPukInfo, out card);
                        if (!card.Activate(pukInfo.Puk, GetPin()))
                            throw new RequestException(ErrorNameType.InvalidPin, "Wrong PUK");
                        return MessageUtils.CreateProcessActivateTokenResp(ToTokenInfo(card), id);
                    case MessageNameType.CloseReq:
                        // Only the reply is made here. Closing the connection is left to the code
                        // that sends it.
                        return MessageUtils.CreateCloseResp(id);
                    default:
                        // Responses, events and ErrorMessage also land here; a ConnectResp, for
                        // example, gets UnknownRequest.
                        throw new RequestException(ErrorNameType.UnknownRequest, $"{name} is not a request this client handles");
                }
            }
            catch (RequestException e)
            {
                Log.Error("Card management request {0} failed: {1}", name, e.Message);
                // The error reply carries the request's name and id, so the service can tie it to
                // the failed request.
                return MessageUtils.CreateErrorResp(name, e.Name, e.Message, id);
            }
            catch (Exception e)
            {
                Log.Error("Card management request {0} failed: {1}", name, e.Message);
                return MessageUtils.CreateErrorResp(name, ErrorNameType.ClientError, e.Message, id);
            }
        }

        /// <summary>
        /// The mode CardMgmtManager reports, or NotAuthenticated when no manager answers.
        /// </summary>
        private static ConnectionModeType GetConnectionMode()
        {
            // A RequestMessage's Response throws when no recipient replied. HasReceivedResponse
            // guards that, for example when no manager is registered.
            var request = WeakReferenceMessenger.Default.Send(new GetConnectionModeRequest());
            return request.HasReceivedResponse ? request.Response : ConnectionModeType.NotAuthenticated;
        }

        private static SoftCard FindCard(string tokenId)
        {
            // TokenManager looks the card up by token id. An unknown id becomes TokenNotFound
            // instead of a null card.
            return TokenManager.Instance.FindCard(tokenId) ?? throw new RequestException(ErrorNameType.TokenNotFound, $"No token {tokenId}");
        }

        private static SoftCard.Key CertifiedKey(SoftCard card)
        {
            // Takes the first key, in the card's key order, that has at least one certificate.
            // Callers then use that key's first certificate.
            return card.Keys.FirstOrDefault(k => k.Certificates.Count > 0)
                   ?? throw new RequestException(ErrorNameType.ClientError, $"No certificate on token {card.TokenId}");
        }

        private System.Security.SecureString GetPin()
        {
            // The callback is invoked anew for each operation that needs a PIN. A PIN with any
            // character outside StringUtils.NumericalCharacters is refused as InvalidPin.
            var pin = getAuthenticationInfo?.Invoke()?.Pin;
            if (!StringUtils.SecureStringContainsOnly(pin, StringUtils.NumericalCharacters))
                throw new RequestException(ErrorNameType.InvalidPin, "No PIN was entered");
            return pin;
        }

        private void VerifyPin(SoftCard card)
        {
            // Only the Authentication PIN is checked. The card's refusal, whether the PIN is wrong
            // or blocked, becomes InvalidPin.
            if (!card.VerifyPin(PinType.Authentication, GetPin()))
                throw new RequestException(ErrorNameType.InvalidPin, $"Wrong or blocked PIN for token {card.TokenId}");
        }

        private static bool RemoveCertificate(SoftCard card, byte[] certificate)
        {
            var comparer = new ByteArrayComparer();
            // Sum is used rather than Any so that every key is cleared. A certificate stored on
            // two keys gives 1 + 1 = 2, which returns true, and both copies are gone.
            return card.Keys.Sum(key => key.Certificates.RemoveAll(c => comparer.Equals(c, certificate))) > 0;
        }

        /// <summary>
        /// A new key pair on the card for the key specification and a PKCS#10 request for the
        /// subject, signed on the card.
        /// </summary>
        private Message GenerateCsr(GenCsrReq request, string responseId)
        {
            var card = FindCard(request.TokenId);
            // The PIN is verified before the algorithm check, so with a wrong PIN an Ec request
            // gets InvalidPin.
            VerifyPin(card);
            if (request.KeySpecification.Algorithm != AlgorithmType.Rsa)
                throw new RequestException(ErrorNameType.ClientError, $"Unsupported key algorithm {request.KeySpecification.Algorithm}");

            // A null Specification becomes 2048. A value such as "3072" gives a 3072-bit key, and
            // a value that is not a number throws, which becomes a ClientError reply.
            var key = card.GenerateKey(int.Parse(request.KeySpecification.Specification ?? "2048"));
            var attributes = request.Attributes == null ? null : new DerSet(request.Attributes
                .Select(a => (Asn1Encodable)new AttributePkcs(new DerObjectIdentifier(a.Oid), new DerSet(new DerUtf8String(a.Value)))).ToArray());
            // The request is built without a private key: GetDataToSign yields the bytes, the card
            // signs them, and SignRequest puts the signature in. The SHA256WithRSA algorithm
            // matches the RSA-only check above.
            var csr = new Pkcs10CertificationRequestDelaySigned("SHA256WithRSA", new X509Name(request.Subject), key.PublicKey, attributes);
            csr.SignRequest(card.Sign(key, csr.GetDataToSign()));

            // The key id is set only after the CSR is signed, because GenerateKeyId derives it
            // from the finished request.
            key.Id = request.KeySpecification.KeyId ?? CertUtils.GenerateKeyId(csr);
            return MessageUtils.CreateGenCsrResp(request.Id, csr, request.KeySpecification.KeyId, responseId);
        }

        /// <summary>
        /// The FetchPukInfo as CMS signed data, signed on the card with its certified key.
        /// </summary>
        private static byte[] SignFetchPukInfo(FetchPukInfo fetchPukInfo)
        {
            var card = FindCard(fetchPukInfo.TokenId);
            var key = CertifiedKey(card);
            // The signed content is the JSON of the request body as received, with the property
            // names tokenId and pinType.
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(fetchPukInfo));
            // The signing is split in two: Prepare returns the bytes for the card to sign and the
            // signed attributes, and Generate puts them together with the card's signature into
            // CMS.
            if (!CmsUtils.PrepareDelaySignCmsData(data, out var toBeSigned, out var signedAttributes))
                throw new RequestException(ErrorNameType.ClientError, "Cannot prepare the FetchPukInfo for signing");

            // The first certificate of the certified key is parsed with BouncyCastle and named as
            // the signer in the CMS.
            var certificate = new X509CertificateParser().ReadCertificate(key.Certificates[0]);
            return CmsUtils.GenerateDelaySignCmsData(card.Sign(key, toBeSigned), data, signedAttributes, certificate);
        }

        /// <summary>
        /// The PukInfo encrypted to one of the present cards, decrypted on that card.
        /// </summary>
        private static PukInfo DecryptPukInfo(byte[] cmsPukInfo, out SoftCard card)
        {
            if (!CmsUtils.PrepareDelayDecryptCmsData(cmsPukInfo, out var encryptedData, out var encryptedKey, out var iv))
                throw new RequestException(ErrorNameType.ClientError, "The PukInfo is not CMS enveloped data for one recipient");

            // Every key of every present card is tried in turn. A key that fails to decrypt the
            // content key is skipped.
            foreach (var candidate in TokenManager.Instance.Readers.Values.Where(c => c != null))
            {
                foreach (var key in candidate.Keys)
                {
                    byte[] data;
                    try
                    {
                        data = CmsUtils.PerformDelayDecryptCmsData(encryptedData, candidate.Decrypt(key, encryptedKey), iv);
                    }
                    catch (Exception)
                    {
                        continue; // not this key
                    }

                    var pukInfo = data == null ? null : JsonConvert.DeserializeObject<PukInfo>(Encoding.UTF8.GetString(data));
                    // A result counts only if the decrypted TokenId is the candidate's own. For
                    // example, a PukInfo for token A that decrypts on token B's key is passed
                    // over, and the search goes on.
                    if (pukInfo?.TokenId == candidate.TokenId)
                    {
                        card = candidate;
                        return pukInfo;
                    }
                }
            }

            // Reached only when no key of any present card yields a PukInfo for its own token.
            throw new RequestException(ErrorNameType.TokenNotFound, "No present token can decrypt the PukInfo");
        }

        private static TokenInfo ToTokenInfo(SoftCard card)
        {
            // Builds the TokenInfo from the card's current state. ReaderId is found by matching
            // the card object; if no reader holds it, the default pair gives a null key.
            return new TokenInfo
            {
                TokenId = card.TokenId,
                ReaderId = TokenManager.Instance.Readers.FirstOrDefault(reader => reader.Value == card).Key,
                Activated = card.Activated,
                Pins = card.Pins.Select(pin => new PinInfo { Type = pin.Key, Blocked = pin.Value.Blocked, LoggedIn = pin.Value.LoggedIn }).ToList(),
                Certificates = card.Keys.SelectMany(key => key.Certificates.Select(c => new CertificateInfo { KeyId = key.Id, Certificate = c })).ToList()
            };
        }
    }
}
