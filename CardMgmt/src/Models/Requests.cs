/*
 * Bodies of the card management requests and of the responses that are not a TokenInfo.
 */
using System.Collections.Generic;
using CardMgmt.Models.Enums;
using Common.Models;
using Newtonsoft.Json;
using Tokens.Models;

namespace CardMgmt.Models
{
    /// <summary>
    /// Body of a ConnectReq. Newtonsoft writes the byte arrays CertData and Signature as Base64
    /// strings in the JSON.
    /// </summary>
    public class ConnectReq
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("certData")]
        public byte[] CertData { get; set; }

        [JsonProperty("signature")]
        public byte[] Signature { get; set; }
    }

    /// <summary>
    /// Body of a ConnectionVerifiedReq, which carries the mode of the session as one of the
    /// ConnectionModeType names.
    /// </summary>
    public class ConnectionVerifiedReq
    {
        [JsonProperty("mode")]
        public ConnectionModeType Mode { get; set; }
    }

    /// <summary>
    /// Body of a ListReadersResp. MessageProcessor builds one ReaderInfo per entry of
    /// TokenManager.Instance.Readers and gives each one the type SithsCard.
    /// </summary>
    public class ListReadersResp
    {
        [JsonProperty("readers")]
        public List<ReaderInfo> Readers { get; set; }
    }

    /// <summary>
    /// Body of a GetStatusResp: the assembly version of the card management module and the mode
    /// that GetConnectionMode reports when the request is answered.
    /// </summary>
    public class StatusInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("mode")]
        public ConnectionModeType Mode { get; set; }
    }

    /// <summary>
    /// ReaderId is looked up in TokenManager.Instance.Readers. An unknown id gets ReaderNotFound,
    /// and a reader without a card gets TokenNotFound.
    /// </summary>
    public class GetTokenReq
    {
        [JsonProperty("readerId")]
        public string ReaderId { get; set; }
    }

    /// <summary>
    /// The PIN types are blocked one by one in list order. If one fails, the earlier ones stay
    /// blocked and an error reply is sent. A null list ends in a ClientError reply.
    /// </summary>
    public class BlockPinReq
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("pinTypes")]
        public List<PinType> PinTypes { get; set; }
    }

    /// <summary>
    /// Same fields as BlockPinReq, but each PIN type is passed to the card's LogoutPin instead.
    /// </summary>
    public class LogoutPinReq : BlockPinReq
    {
    }

    /// <summary>
    /// Id is passed back into the GenCsrResp. A null Attributes list leaves the request without an
    /// attribute set.
    /// </summary>
    public class GenCsrReq
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("type")]
        public CsrType Type { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("keySpecification")]
        public KeySpec KeySpecification { get; set; }

        [JsonProperty("attributes")]
        public List<Attribute> Attributes { get; set; }
    }

    /// <summary>
    /// Only Rsa is accepted. A null Specification means 2048 bits, and any other value is parsed as
    /// an integer, so a curve name would end in a ClientError reply.
    /// </summary>
    public class KeySpec
    {
        [JsonProperty("type")]
        public KeySpecType Type { get; set; }

        [JsonProperty("algorithm")]
        public AlgorithmType Algorithm { get; set; }

        /// <summary>
        /// Key size in bits for RSA, curve name for EC.
        /// </summary>
        [JsonProperty("specification")]
        public string Specification { get; set; }

        /// <summary>
        /// When this is null, the new key's id is derived from the CSR by CertUtils.GenerateKeyId.
        /// </summary>
        [JsonProperty("keyId")]
        public string KeyId { get; set; }
    }

    public enum KeySpecType
    {
        Authentication,
        Signature,
        Encryption
    }

    /// <summary>
    /// GenerateCsr refuses Ec with a ClientError reply.
    /// </summary>
    public enum AlgorithmType
    {
        Rsa,
        Ec
    }

    public enum CsrType
    {
        Pkcs10
    }

    /// <summary>
    /// An attribute of the certification request, by OID.
    /// </summary>
    public class Attribute
    {
        /// <summary>
        /// Oid is parsed as a DER object identifier. Value is encoded as a single DER UTF8String
        /// inside a one-element set.
        /// </summary>
        [JsonProperty("oid")]
        public string Oid { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class GenCsrResp
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("csr")]
        public byte[] Csr { get; set; }

        [JsonProperty("type")]
        public CsrType Type { get; set; }

        [JsonProperty("keyId")]
        public string KeyId { get; set; }
    }

    /// <summary>
    /// The certificates in Replaces are first removed from every key of the token, comparing byte
    /// by byte. Certificate is then added to the key named by KeyId.
    /// </summary>
    public class DownloadCertReq
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("keyId")]
        public string KeyId { get; set; }

        [JsonProperty("certificate")]
        public byte[] Certificate { get; set; }

        [JsonProperty("replaces")]
        public List<byte[]> Replaces { get; set; }
    }

    /// <summary>
    /// Every copy of the certificate is removed, on all keys of the token. If no copy is found, the
    /// reply is a ClientError.
    /// </summary>
    public class DelCertReq
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("certificate")]
        public byte[] Certificate { get; set; }
    }

    /// <summary>
    /// The challenge is encoded as UTF-8 and signed with the first certified key of the first
    /// activated token.
    /// </summary>
    public class ReAuthenticateReq
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }
    }

    /// <summary>
    /// Certificate is the first certificate of the key that made the signature.
    /// </summary>
    public class SignedChallengeInfo
    {
        [JsonProperty("signature")]
        public byte[] Signature { get; set; }

        [JsonProperty("certificate")]
        public byte[] Certificate { get; set; }
    }

    /// <summary>
    /// CMS signed data wrapping the JSON of a FetchPukInfo.
    /// </summary>
    public class InitUnblockPinResp
    {
        [JsonProperty("cmsFetchPukInfo")]
        public byte[] CmsFetchPukInfo { get; set; }
    }

    public class InitActivateTokenResp : InitUnblockPinResp
    {
    }

    /// <summary>
    /// CMS enveloped data with one recipient, wrapping the JSON of a PukInfo.
    /// </summary>
    public class ProcessUnblockPinReq
    {
        [JsonProperty("cmsPukInfo")]
        public byte[] CmsPukInfo { get; set; }
    }

    public class ProcessActivateTokenReq : ProcessUnblockPinReq
    {
    }

    /// <summary>
    /// CardMgmtServiceException takes its message from DetailedMessage, or from Message when
    /// DetailedMessage is null.
    /// </summary>
    public class ErrorInfo
    {
        [JsonProperty("name")]
        public ErrorNameType Name { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("detailedMessage")]
        public string DetailedMessage { get; set; }
    }

    /// <summary>
    /// MessageProcessor uses ClientError for any failure that has no more specific name.
    /// </summary>
    public enum ErrorNameType
    {
        ClientError,
        InvalidPin,
        ReaderNotFound,
        TokenNotFound,
        NotAllowed,
        UnknownRequest
    }
}
