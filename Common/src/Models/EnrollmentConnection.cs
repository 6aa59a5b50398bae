using Newtonsoft.Json;

namespace Common.Models
{
    /// <summary>
    /// Activation code and person identifier sent as compact JSON; null members are written as
    /// null.
    /// </summary>
    public class EnrollmentConnection
    {
        [JsonProperty("activationCode")]
        public string ActivationCode { get; set; }

        [JsonProperty("personIdentifier")]
        public string PersonIdentifier { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
