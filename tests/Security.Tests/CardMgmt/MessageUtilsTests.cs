/*
 * Checks MessageUtils builders and the Message JSON round trip without any connection or card. A
 * request keeps its header fields and typed body through ToJson and FromJson. A response built
 * from a request id carries that id as ResponseId under a new Id of its own. A GenCsr response
 * takes its KeyId from the CSR unless one is given. An error response keeps the request's name.
 */
using System.Collections.Generic;
using CardMgmt.Models;
using CardMgmt.Utils;
using Common.Utils;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Tokens.Models;
using Xunit;

namespace Security.Tests.CardMgmt
{
    public class MessageUtilsTests
    {
        [Fact]
        public void RequestKeepsHeaderAndBodyThroughJson()
        {
            var request = MessageUtils.CreateBlockPinReq("token-1", new List<PinType> { PinType.Signature });

            var received = Message.FromJson(request.ToJson());

            Assert.Equal(MessageNameType.BlockPinReq, received.Header.Name);
            Assert.Equal(MessageType.Request, received.Header.Type);
            Assert.Equal(ProtocolType.Client, received.Header.Protocol);
            Assert.Equal(request.Header.Id, received.Header.Id);
            // A request carries no ResponseId after the round trip.
            Assert.Null(received.Header.ResponseId);
            var body = received.GetBody<BlockPinReq>();
            Assert.Equal("token-1", body.TokenId);
            Assert.Equal(new List<PinType> { PinType.Signature }, body.PinTypes);
        }

        [Fact]
        public void ResponseCarriesRequestId()
        {
            var request = MessageUtils.CreateListReadersReq();

            var response = Message.FromJson(MessageUtils.CreateCloseResp(request.Header.Id).ToJson());

            Assert.Equal(MessageType.Response, response.Header.Type);
            Assert.Equal(request.Header.Id, response.Header.ResponseId);
            // The response gets its own Id, distinct from the Id of the request it answers.
            Assert.NotEqual(request.Header.Id, response.Header.Id);
        }

        [Fact]
        public void GenCsrResponseDerivesKeyIdFromCsr()
        {
            // Builds a CSR signed with a fresh test key and no attributes.
            var key = new TestCertificate().KeyPair;
            var csr = new Pkcs10CertificationRequest("SHA256WithRSA", new X509Name("CN=Holder"), key.Public, null, key.Private);

            var body = MessageUtils.CreateGenCsrResp("csr-1", csr, "response-id").GetBody<GenCsrResp>();

            Assert.Equal(CertUtils.GenerateKeyId(csr), body.KeyId);
            Assert.Equal("csr-1", body.Id);
            Assert.Equal(csr.GetDerEncoded(), body.Csr);
            // When a key id is passed explicitly, that value is used instead of one derived from
            // the CSR.
            Assert.Equal("given", MessageUtils.CreateGenCsrResp("csr-1", csr, "given", "response-id").GetBody<GenCsrResp>().KeyId);
        }

        [Fact]
        public void ErrorResponseKeepsRequestName()
        {
            // Building the error and reading it back from JSON shows that the name, type, response
            // id and ErrorInfo body all survive serialization.
            var error = Message.FromJson(MessageUtils.CreateErrorResp(MessageNameType.GetTokenReq, ErrorNameType.ClientError, "detail", "request-id").ToJson());

            Assert.Equal(MessageNameType.GetTokenReq, error.Header.Name);
            Assert.Equal(MessageType.Error, error.Header.Type);
            Assert.Equal("request-id", error.Header.ResponseId);
            Assert.Equal(ErrorNameType.ClientError, error.GetBody<ErrorInfo>().Name);
            Assert.Equal("detail", error.GetBody<ErrorInfo>().DetailedMessage);
        }
    }
}
