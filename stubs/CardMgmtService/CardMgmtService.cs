/*
 * Stand-in for the card management service, a server that can't be had here. It speaks STOMP over
 * WebSockets served by HttpListener (WebSocketSharp's server drops connections whose first frame
 * arrives while it opens them, on this runtime): it keeps subscriptions and routes SEND frames to
 * them as MESSAGE frames, checks a client's signed ConnectReq and verifies the session with a
 * ConnectionVerifiedReq, sends the requests it is asked to, and reports every response, error and
 * event that comes back. For the certificate and PUK steps it plays the service's side for real:
 * it issues certificates for the CSRs it receives with its own CA key, checks signed challenges
 * and signed FetchPukInfo, and encrypts the PukInfo to the card.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Enums;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Stomp;
using CardMgmt.Utils;
using Common.Utils;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CardMgmtService
{
    public class CardMgmtService : IDisposable
    {
        public const string ServicePath = "/cardmgmt";

        private readonly HttpListener listener = new HttpListener();

        private readonly ConcurrentDictionary<StompSession, bool> sessions = new ConcurrentDictionary<StompSession, bool>();

        private readonly ConnectionModeType mode;

        /// <summary>
        /// Subscriptions by destination: the session and the id the client gave the subscription.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<(StompSession Session, string Id)>> subscriptions =
            new ConcurrentDictionary<string, List<(StompSession, string)>>();

        /// <summary>
        /// What the service waits for by request id: a challenge to check, or the PUK step to take.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> pending = new ConcurrentDictionary<string, object>();

        private readonly AsymmetricCipherKeyPair caKey;

        private readonly X509Name caName = new X509Name("CN=Card management stand-in CA");

        private StompSession clientSession;

        /// <summary>
        /// Every response, error and event a client sends, with its destination.
        /// </summary>
        public event Action<string, Message> Received;

        /// <summary>
        /// The nonce of the last client that connected.
        /// </summary>
        public string Nonce { get; private set; }

        /// <summary>
        /// The last CSR answered and the last certificate issued, for downloadCert and delCert.
        /// </summary>
        public GenCsrResp LastCsr { get; private set; }

        public byte[] LastCertificate { get; private set; }

        public CardMgmtService(int port, ConnectionModeType mode = ConnectionModeType.Operator)
        {
            this.mode = mode;
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            caKey = generator.GenerateKeyPair();

            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            foreach (var session in sessions.Keys)
                session.Close();
            listener.Close();
        }

        private void Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                if (context.Request.Url.AbsolutePath != ServicePath || !context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var session = new StompSession(this, context);
                sessions[session] = true;
                Task.Run(session.Run);
            }
        }

        /// <summary>
        /// Sends a request to the connected client on its request topic.
        /// </summary>
        public Message Send(Message request)
        {
            Deliver($"{CardMgmtManager.IncomingRequestTopic}/{Nonce}", JsonConvert.SerializeObject(request));
            return request;
        }

        public Message SendChallenge()
        {
            var challenge = StringUtils.GenerateRandomNumbers(16);
            var request = MessageUtils.CreateReAuthenticateReq(challenge);
            pending[request.Header.Id] = challenge;
            return Send(request);
        }

        /// <summary>
        /// Starts unblocking a PIN (or activating the token) with the PUK the service holds for it.
        /// </summary>
        public Message SendPukRequest(string tokenId, Tokens.Models.PinType pinType, string puk, bool activate)
        {
            var fetch = new FetchPukInfo { TokenId = tokenId, PinType = pinType };
            var request = activate ? MessageUtils.CreateInitActivateTokenReq(fetch) : MessageUtils.CreateInitUnblockPinReq(fetch);
            pending[request.Header.Id] = new PukInfo { TokenId = tokenId, PinType = pinType, Puk = puk };
            return Send(request);
        }

        /// <summary>
        /// Issues a certificate for the last CSR with the service's CA key.
        /// </summary>
        public byte[] IssueCertificate()
        {
            var csr = new Pkcs10CertificationRequest(LastCsr.Csr);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(caName);
            generator.SetSubjectDN(csr.GetCertificationRequestInfo().Subject);
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(csr.GetPublicKey());
            LastCertificate = generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private)).GetEncoded();
            return LastCertificate;
        }

        /// <summary>
        /// Drops the connection of the last client without a close handshake.
        /// </summary>
        public void CloseUncleanly()
        {
            clientSession?.Abort();
        }

        private void Subscribe(string destination, StompSession session, string id)
        {
            var list = subscriptions.GetOrAdd(destination, _ => new List<(StompSession, string)>());
            lock (list)
                list.Add((session, id));
        }

        private void Unsubscribe(StompSession session)
        {
            foreach (var list in subscriptions.Values)
                lock (list)
                    list.RemoveAll(subscription => subscription.Session == session);
        }

        private void Deliver(string destination, string body)
        {
            if (!subscriptions.TryGetValue(destination, out var list))
                return;

            lock (list)
                foreach (var (session, id) in list.Where(subscription => subscription.Session.IsOpen))
                {
                    session.SendFrame(new StompFrame("MESSAGE", new Dictionary<string, string>
                    {
                        [StompHeader.Destination] = destination,
                        ["subscription"] = id,
                        ["message-id"] = Guid.NewGuid().ToString(),
                        [StompHeader.ContentType] = "application/json"
                    }, body));
                }
        }

        /// <summary>
        /// The service's side of what a client sends.
        /// </summary>
        private void Handle(string destination, string body, StompSession session)
        {
            if (destination.StartsWith(CardMgmtManager.AuthenticationRequestTopic + "/"))
            {
                HandleConnect(destination.Substring(CardMgmtManager.AuthenticationRequestTopic.Length + 1), Message.FromJson(body), session);
            }
            else if (destination.StartsWith(CardMgmtManager.OutgoingResponseTopic + "/") || destination.StartsWith(CardMgmtManager.OutgoingEventTopic + "/"))
            {
                var message = Message.FromJson(body);
                Received?.Invoke(destination, message);
                if (message.Header.ResponseId != null && message.Header.Type == MessageType.Response)
                    HandleResponse(message);
            }
        }

        private void HandleConnect(string nonce, Message request, StompSession session)
        {
            var connectReq = request.GetBody<ConnectReq>();
            var replyTopic = $"{CardMgmtManager.AuthenticationResponseTopic}/{nonce}/{request.Header.Id}";
            try
            {
                var certificate = new X509CertificateParser().ReadCertificate(connectReq.CertData);
                var verifier = SignerUtilities.GetSigner("SHA256WithRSA");
                verifier.Init(false, certificate.GetPublicKey());
                var challenge = Encoding.UTF8.GetBytes(connectReq.Challenge);
                verifier.BlockUpdate(challenge, 0, challenge.Length);
                if (!verifier.VerifySignature(connectReq.Signature))
                    throw new InvalidOperationException("The challenge signature does not verify with the certificate");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Connect refused: {e.Message}");
                Deliver(replyTopic, MessageUtils.CreateErrorResp(MessageNameType.ConnectReq, ErrorNameType.ClientError, e.Message, request.Header.Id).ToJson());
                return;
            }

            Nonce = nonce;
            clientSession = session;
            Deliver(replyTopic, MessageUtils.CreateConnectResp(request.Header.Id).ToJson());
            Send(MessageUtils.CreateConnectionVerifiedReq(mode));
        }

        private void HandleResponse(Message response)
        {
            if (response.Header.Name == MessageNameType.GenCsrResp)
            {
                LastCsr = response.GetBody<GenCsrResp>();
            }
            else if (pending.TryRemove(response.Header.ResponseId, out var waiting) && waiting is string challenge)
            {
                var signed = response.GetBody<SignedChallengeInfo>();
                var verifier = SignerUtilities.GetSigner("SHA256WithRSA");
                verifier.Init(false, new X509CertificateParser().ReadCertificate(signed.Certificate).GetPublicKey());
                var data = Encoding.UTF8.GetBytes(challenge);
                verifier.BlockUpdate(data, 0, data.Length);
                Console.WriteLine($"Challenge signature valid: {verifier.VerifySignature(signed.Signature)}");
            }
            else if (waiting is PukInfo pukInfo)
            {
                // The client signed the FetchPukInfo with the card's key; the PukInfo goes back
                // encrypted to the certificate in that signature.
                var cms = response.GetBody<InitUnblockPinResp>().CmsFetchPukInfo;
                var signer = (X509Certificate)new CmsSignedData(cms).GetCertificates("Collection").GetMatches(null).Cast<object>().First();
                var fetched = JsonConvert.DeserializeObject<FetchPukInfo>(Encoding.UTF8.GetString(CmsUtils.VerifyCmsData(cms, signer)));
                Console.WriteLine($"FetchPukInfo verified for token {fetched.TokenId}");
                var encrypted = CmsUtils.EncryptCmsData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pukInfo)), new List<X509Certificate> { signer });
                Send(response.Header.Name == MessageNameType.InitActivateTokenResp
                    ? MessageUtils.CreateProcessActivateTokenReq(encrypted)
                    : MessageUtils.CreateProcessUnblockPinReq(encrypted));
            }
        }

        /// <summary>
        /// One client connection: its STOMP frames in, MESSAGE frames out.
        /// </summary>
        private class StompSession
        {
            private readonly CardMgmtService service;

            private readonly HttpListenerContext context;

            private WebSocket webSocket;

            public StompSession(CardMgmtService service, HttpListenerContext context)
            {
                this.service = service;
                this.context = context;
            }

            public bool IsOpen => webSocket?.State == WebSocketState.Open;

            public void SendFrame(StompFrame frame)
            {
                lock (this)
                    webSocket.SendAsync(Encoding.UTF8.GetBytes(frame.ToString()), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Takes the client's frames one by one until the websocket closes.
            /// </summary>
            public async Task Run()
            {
                var buffer = new byte[8192];
                var text = new MemoryStream();
                try
                {
                    webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    while (webSocket.State == WebSocketState.Open)
                    {
                        var result = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            if (webSocket.State == WebSocketState.CloseReceived)
                                await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            break;
                        }

                        text.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            OnMessage(Encoding.UTF8.GetString(text.ToArray()));
                            text.SetLength(0);
                        }
                    }
                }
                catch (Exception)
                {
                    // The connection is gone.
                }
                finally
                {
                    service.Unsubscribe(this);
                    service.sessions.TryRemove(this, out _);
                }
            }

            /// <summary>
            /// Starts the close handshake; the client's answer ends Run.
            /// </summary>
            public void Close()
            {
                try
                {
                    webSocket?.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "", CancellationToken.None).Wait(1000);
                }
                catch (Exception)
                {
                    // Already closed.
                }
            }

            /// <summary>
            /// Drops the connection without a close handshake.
            /// </summary>
            public void Abort()
            {
                webSocket?.Abort();
                context.Response.Abort();
            }

            private void OnMessage(string data)
            {
                var frame = StompFrame.Parse(data);
                if (frame == null)
                    return;

                try
                {
                    switch (frame.Command)
                    {
                        case "CONNECT":
                        case "STOMP":
                            SendFrame(new StompFrame("CONNECTED", new Dictionary<string, string> { ["version"] = "1.1" }));
                            break;
                        case "SUBSCRIBE":
                            service.Subscribe(frame.Headers[StompHeader.Destination], this, frame.Headers[StompHeader.Id]);
                            break;
                        case "SEND":
                            service.Deliver(frame.Headers[StompHeader.Destination], frame.Body);
                            service.Handle(frame.Headers[StompHeader.Destination], frame.Body, this);
                            break;
                    }
                }
                catch (Exception exc)
                {
                    Console.WriteLine($"Cannot handle {frame.Command} frame: {exc.Message}");
                    SendFrame(new StompFrame("ERROR", new Dictionary<string, string> { ["message"] = exc.Message }));
                }
            }
        }
    }
}
