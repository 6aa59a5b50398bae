/*
 * Builds the request, response, event and error messages of the card management protocol as static
 * factory calls. Each public method picks a message name and a Request, Response, Event or Error
 * type, wraps its arguments in a typed body, and passes them to the private CreateMessage, which
 * fills the header. Requests and events get only a fresh GUID id. Responses also carry the id of
 * the request they answer in ResponseId, and the manager uses that id as the last segment of the
 * reply topic. The class holds no state.
 */
using CardMgmt.Models;
using CardMgmt.Models.Messages.Cms;
using CardMgmt.Models.Enums;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Pkcs;
using Token.Models;
using Tokens.Models;
using Common.Utils;

namespace CardMgmt.Utils
{
    public static class MessageUtils
    {
        /// <summary>
        /// Creates a Message by the provided parameters, all other fields are set as default
        /// </summary>
        /// <param name="name">Name of the message</param>
        /// <param name="type">Type of the message</param>
        /// <param name="body">Body of the message (optional)</param>
        /// <param name="messageId">Id of the message (optional)</param>
        /// <param name="responseId">Response id of the message if any (optional)</param>
        /// <returns>A new Message instance</returns>
        static Message CreateMessage(MessageNameType name, MessageType type, object body, string messageId = null, string responseId = null)
        {
            // No caller in this class passes messageId, so every message gets a new GUID as its
            // header Id. ResponseId stays null unless it is given, and the protocol is always
            // Client.
            var message = new Message()
            {
                Header = new MessageHeader()
                {
                    Name = name,
                    Type = type,
                    Id = messageId ?? Guid.NewGuid().ToString(),
                    Protocol = ProtocolType.Client,
                    ResponseId = responseId
                },
                Body = body ?? new object() // this is for Json serialization reason, so that the body property will be nonempty
            };

            return message;
        }

        /// <summary>
        /// Create an event message on the card manager client side
        /// </summary>
        /// <param name="name">Name of the event to create the message for</param>
        /// <param name="body">Outgoing message body</param>
        public static Message CreateEventMessage(MessageNameType name, object body = null)
        {
            // Events carry no ResponseId, and a null body becomes an empty object.
            return CreateMessage(name, MessageType.Event, body);
        }

        public static Message CreateConnectReq(string challenge, X509Certificate2 certificate, byte[] signature)
        {
            // The body pairs the challenge, the certificate's DER bytes from RawData and the
            // detached signature. A null certificate throws a NullReferenceException here.
            return CreateMessage(MessageNameType.ConnectReq, MessageType.Request, new ConnectReq
            {
                Challenge = challenge,
                CertData = certificate.RawData,
                Signature = signature
            }); 
        }

        public static Message CreateConnectResp(string responseId)
        {
            // Acknowledgements like this one pass no body, so CreateMessage substitutes an empty
            // object.
            return CreateMessage(MessageNameType.ConnectResp, MessageType.Response, null, responseId: responseId);
        }

        public static Message CreateConnectionVerifiedReq(ConnectionModeType mode)
        {
            return CreateMessage(MessageNameType.ConnectionVerifiedReq, MessageType.Request, new ConnectionVerifiedReq { Mode = mode });
        }

        public static Message CreateConnectionVerifiedResp(string responseId)
        {
            // The manager uses this to answer a ConnectionVerifiedReq, so responseId must be that
            // request's header Id.
            return CreateMessage(MessageNameType.ConnectionVerifiedResp, MessageType.Response, null, responseId: responseId);
        }

        public static Message CreateGetTokenReq(string readerId)
        {
            // The matching reply, CreateGetTokenResp, uses the TokenInfo itself as the body
            // instead of a wrapper type.
            return CreateMessage(MessageNameType.GetTokenReq, MessageType.Request, new GetTokenReq { ReaderId = readerId });
        }

        public static Message CreateGetTokenResp(TokenInfo tokenInfo, string responseId)
        {
            return CreateMessage(MessageNameType.GetTokenResp, MessageType.Response, tokenInfo, responseId: responseId);
        }

        public static Message CreateBlockPinReq(string tokenId, List<PinType> pinTypes)
        {
            // The token and PIN types go into a BlockPinReq body, and BlockPinResp answers with
            // TokenInfo. Logout follows the same shape.
            return CreateMessage(MessageNameType.BlockPinReq, MessageType.Request, new BlockPinReq { TokenId = tokenId, PinTypes = pinTypes });
        }

        public static Message CreateBlockPinResp(TokenInfo tokenInfo, string responseId)
        {
            return CreateMessage(MessageNameType.BlockPinResp, MessageType.Response, tokenInfo, responseId: responseId);
        }

        public static Message CreateLogoutPinReq(string tokenId, List<PinType> pinTypes)
        {
            var req = new LogoutPinReq
            {
                TokenId = tokenId,
                PinTypes = pinTypes
            };

            return CreateMessage(MessageNameType.LogoutPinReq, MessageType.Request, req);
        }

        public static Message CreateLogoutPinResp(TokenInfo tokenInfo, string responseId)
        {
            return CreateMessage(MessageNameType.LogoutPinResp, MessageType.Response, tokenInfo, responseId: responseId);
        }


        public static Message CreateListReadersReq()
        {
            // Takes no arguments, so the body is an empty object. The reply carries a
            // ListReadersResp.
            return CreateMessage(MessageNameType.ListReadersReq, MessageType.Request, null);
        }

        public static Message CreateListReadersResp(ListReadersResp readers, string responseId)
        {
            return CreateMessage(MessageNameType.ListReadersResp, MessageType.Response, readers, responseId: responseId);
        }

        public static Message CreateGetStatusReq()
        {
            // Also has an empty body; the status comes back as StatusInfo in GetStatusResp.
            return CreateMessage(MessageNameType.GetStatusReq, MessageType.Request, null);
        }

        public static Message CreateGetStatusResp(StatusInfo statusInfo, string responseId)
        {
            return CreateMessage(MessageNameType.GetStatusResp, MessageType.Response, statusInfo, responseId: responseId);
        }
        
        public static Message CreateCloseResp(string responseId)
        {
            // Close replies have an empty body and only link to the request through responseId.
            return CreateMessage(MessageNameType.CloseResp, MessageType.Response, null, responseId: responseId);
        }

        public static Message CreateGenCsrReq(string tokenId, string subject,
            KeySpecType keyType, AlgorithmType algorithmType, string algorithmSpec, string keyId = null, List<CardMgmt.Models.Attribute> attributes = null)
        { 
            // The request's own Id is a GUID separate from the header Id, and the CSR type is
            // fixed to Pkcs10. KeyId and Attributes stay null when they are omitted.
            var req = new GenCsrReq
            {
                Id = Guid.NewGuid().ToString(),
                TokenId = tokenId,
                Type = CsrType.Pkcs10,
                Subject = subject,
                KeySpecification = new KeySpec
                {
                    Type = keyType,
                    Algorithm = algorithmType,
                    Specification = algorithmSpec,
                    KeyId = keyId
                },
                Attributes = attributes
            };

            return CreateMessage(MessageNameType.GenCsrReq, MessageType.Request, req);
        }

        public static Message CreateGenCsrResp(string id, Pkcs10CertificationRequest pkcs10, string responseId)
        {
            // Passes a null keyId, so the key id is derived from the CSR itself.
            return CreateGenCsrResp(id, pkcs10, null, responseId);
        }

        public static Message CreateGenCsrResp(string id, Pkcs10CertificationRequest pkcs10, string keyId, string responseId)
        {
            // Csr holds the DER encoding of the PKCS#10 request. KeyId falls back to
            // CertUtils.GenerateKeyId(pkcs10) only when keyId is null.
            var csr = new GenCsrResp
            {
                Id = id,
                Csr = pkcs10.GetDerEncoded(),
                Type = CsrType.Pkcs10,
                KeyId = keyId ?? CertUtils.GenerateKeyId(pkcs10)
            };

            return CreateMessage(MessageNameType.GenCsrResp, MessageType.Response, csr, responseId: responseId);
        }

        public static Message CreateDownloadCertReq(string tokenId, string keyId, byte[] certificate, List<byte[]> replaces = null)
        {
            // Replaces is optional and stays null when omitted. The certificate bytes go into the
            // body as given.
            var req = new DownloadCertReq
            {
                TokenId = tokenId,
                KeyId = keyId,
                Certificate = certificate,
                Replaces = replaces
            };

            return CreateMessage(MessageNameType.DownloadCertReq, MessageType.Request, req);
        }

        public static Message CreateDownloadCertResp(TokenInfo tokenInfo, string responseId)
        {
            return CreateMessage(MessageNameType.DownloadCertResp, MessageType.Response, tokenInfo, responseId: responseId);
        }

        public static Message CreateDelCertReq(string tokenId, byte[] certificate)
        {
            // Names the certificate to delete by its bytes within the given token.
            var req = new DelCertReq
            {
                TokenId = tokenId,
                Certificate = certificate
            };

            return CreateMessage(MessageNameType.DelCertReq, MessageType.Request, req);
        }

        public static Message CreateDelCertResp(TokenInfo tokenInfo, string responseId)
        {
            return CreateMessage(MessageNameType.DelCertResp, MessageType.Response, tokenInfo, responseId: responseId);
        }

        /// <summary>
        /// Create an error message on the card manager client side
        /// </summary>
        /// <param name="responseMessageName">Type of the request message that has an error, or if that cannot be identified, then ErrorMessage</param>
        /// <param name="errorName">Type of the error</param>
        /// <param name="detailedMessage">Detailed message of the error, for debugging purposes</param>
        /// <param name="responseId">Id of the request</param>
        /// <returns></returns>
        public static Message CreateErrorResp(MessageNameType responseMessageName, ErrorNameType errorName, string detailedMessage, string responseId)
        {
            // Only the error name and the detailed text are filled; ErrorInfo.Message is left
            // unset.
            var error = new ErrorInfo { Name = errorName, DetailedMessage = detailedMessage };

            // The caller's message name is kept while the type is set to Error, which is what
            // separates this from a normal reply with the same name and responseId.
            return CreateMessage(responseMessageName, MessageType.Error, error, responseId: responseId);
        }

        public static Message CreateFetchPukInfo(FetchPukInfo fetchPukInfo)
        {
            // The same FetchPukInfo body type also serves InitUnblockPinReq and
            // InitActivateTokenReq below; only the message name differs.
            return CreateMessage(MessageNameType.FetchPukInfo, MessageType.Request, fetchPukInfo);
        }

        public static Message CreatePukInfo(PukInfo pukInfo)
        {
            // Typed as a response but built without a responseId, so its header ResponseId is
            // null.
            return CreateMessage(MessageNameType.PukInfo, MessageType.Response, pukInfo);
        }

        public static Message CreateReAuthenticateReq(string challenge)
        {
            var request = new ReAuthenticateReq { Challenge = challenge };
            // The signed answer comes back through CreateReAuthenticateResp as a
            // SignedChallengeInfo body.
            return CreateMessage(MessageNameType.ReAuthenticateReq, MessageType.Request, request);
        }

        public static Message CreateInitUnblockPinReq(FetchPukInfo fetchPukInfo)
        {
            return CreateMessage(MessageNameType.InitUnblockPinReq, MessageType.Request, fetchPukInfo);
        }
        
        public static Message CreateInitActivateTokenReq(FetchPukInfo fetchPukInfo)
        {
            return CreateMessage(MessageNameType.InitActivateTokenReq, MessageType.Request, fetchPukInfo);
        }

        public static Message CreateReAuthenticateResp(SignedChallengeInfo signedChallengeInfo, string responseId)
        {
            return CreateMessage(MessageNameType.ReAuthenticateResp, MessageType.Response, signedChallengeInfo, responseId: responseId);
        }

        public static Message CreateInitUnblockPinResp(byte[] cmsFetchPukInfo, string responseId)
        {
            // Wraps the caller's byte array in CmsFetchPukInfo without changing it.
            var response = new InitUnblockPinResp { CmsFetchPukInfo = cmsFetchPukInfo };
            return CreateMessage(MessageNameType.InitUnblockPinResp, MessageType.Response, response, responseId: responseId);
        }

        public static Message CreateProcessUnblockPinReq(byte[] cmsPukInfo)
        {
            // Unblocking and activation follow the same two steps: an Init request and response
            // exchanging CmsFetchPukInfo bytes, then a Process request carrying CmsPukInfo bytes,
            // answered with the updated TokenInfo.
            var request = new ProcessUnblockPinReq { CmsPukInfo = cmsPukInfo };
            return CreateMessage(MessageNameType.ProcessUnblockPinReq, MessageType.Request, request);
        }

        public static Message CreateProcessUnblockPinResp(TokenInfo tokenInfo, string responseId)
        {
            // Answers ProcessUnblockPinReq with the token's TokenInfo as the body.
            return CreateMessage(MessageNameType.ProcessUnblockPinResp, MessageType.Response, tokenInfo, responseId: responseId);
        }

        public static Message CreateInitActivateTokenResp(byte[] cmsFetchPukInfo, string responseId)
        {
            var response = new InitActivateTokenResp { CmsFetchPukInfo = cmsFetchPukInfo };
            // Same shape as CreateInitUnblockPinResp, under the activation message name.
            return CreateMessage(MessageNameType.InitActivateTokenResp, MessageType.Response, response, responseId: responseId);
        }

        public static Message CreateProcessActivateTokenReq(byte[] cmsPukInfo)
        {
            var request = new ProcessActivateTokenReq { CmsPukInfo = cmsPukInfo };
            return CreateMessage(MessageNameType.ProcessActivateTokenReq, MessageType.Request, request);
        }

        public static Message CreateProcessActivateTokenResp(TokenInfo tokenInfo, string responseId)
        {
            // Answers ProcessActivateTokenReq with the token's TokenInfo as the body.
            return CreateMessage(MessageNameType.ProcessActivateTokenResp, MessageType.Response, tokenInfo, responseId: responseId);
        }
    }
}
