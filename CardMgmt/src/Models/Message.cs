/*
 * One message of the card management protocol: a header that names and identifies it and a body
 * whose type depends on the name. Bodies of messages read from JSON stay JSON objects until
 * GetBody reads them as the type the name calls for.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Common.Models;

namespace CardMgmt.Models
{
    public class Message : JsonData<Message>
    {
        [JsonProperty("header")]
        public MessageHeader Header { get; set; }

        [JsonProperty("body")]
        public object Body { get; set; }

        /// <summary>
        /// The body as T: a body built in this process is returned as it is, one that came in as
        /// JSON is converted.
        /// </summary>
        public T GetBody<T>()
        {
            return Body is T body ? body : JToken.FromObject(Body).ToObject<T>();
        }
    }

    public class MessageHeader
    {
        [JsonProperty("name")]
        public MessageNameType Name { get; set; }

        [JsonProperty("type")]
        public MessageType Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("protocol")]
        public ProtocolType Protocol { get; set; }

        [JsonProperty("responseId")]
        public string ResponseId { get; set; }
    }

    public enum MessageType
    {
        Request,
        Response,
        Event,
        Error
    }

    public enum ProtocolType
    {
        Client
    }

    /// <summary>
    /// Names of the protocol's messages: requests and their responses, the client's events and
    /// ErrorMessage for an error that cannot be tied to a request.
    /// </summary>
    public enum MessageNameType
    {
        ConnectReq,
        ConnectResp,
        ConnectionVerifiedReq,
        ConnectionVerifiedResp,
        ListReadersReq,
        ListReadersResp,
        GetStatusReq,
        GetStatusResp,
        GetTokenReq,
        GetTokenResp,
        BlockPinReq,
        BlockPinResp,
        LogoutPinReq,
        LogoutPinResp,
        GenCsrReq,
        GenCsrResp,
        DownloadCertReq,
        DownloadCertResp,
        DelCertReq,
        DelCertResp,
        ReAuthenticateReq,
        ReAuthenticateResp,
        FetchPukInfo,
        PukInfo,
        InitUnblockPinReq,
        InitUnblockPinResp,
        ProcessUnblockPinReq,
        ProcessUnblockPinResp,
        InitActivateTokenReq,
        InitActivateTokenResp,
        ProcessActivateTokenReq,
        ProcessActivateTokenResp,
        CloseReq,
        CloseResp,
        ReaderAddedEvent,
        ReaderRemovedEvent,
        TokenInsertedEvent,
        TokenRemovedEvent,
        ClientKeepAlive,
        ClientClosedEvent,
        ErrorEvent,
        ErrorMessage
    }
}
