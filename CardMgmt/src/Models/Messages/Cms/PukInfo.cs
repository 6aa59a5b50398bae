/*
 * The PUK exchange of unblocking a PIN or activating a token: the client signs a FetchPukInfo as
 * CMS for the service, and the service answers with a PukInfo encrypted as CMS to the card.
 */
using Newtonsoft.Json;
using Tokens.Models;

namespace CardMgmt.Models.Messages.Cms
{
    public class FetchPukInfo
    {
        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("pinType")]
        public PinType PinType { get; set; }
    }

    public class PukInfo : FetchPukInfo
    {
        [JsonProperty("puk")]
        public string Puk { get; set; }
    }
}
