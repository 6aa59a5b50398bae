/*
 * Carries a configuration token together with a hash byte array in a JSON form, and turns the
 * token into a ClientConfiguration on demand. It can also write itself out as compact JSON, either
 * as plain text or as base64 of the UTF-8 bytes.
 */
using System.Text;
using Common.Utils;
using Newtonsoft.Json;

namespace Common.Models
{
    public class ClientConfigurationHolder
    {
        [JsonProperty("config")]
        public string Config { get; set; }

        [JsonProperty("hash")]
        public byte[] Hash { get; set; }

        /// <summary>
        /// A private field, so Newtonsoft leaves it out of ToJson and GetBase64Encoded output.
        /// </summary>
        private ClientConfiguration configToken;

        /// <summary>
        /// Parses Config on the first call and returns the same instance after that. Changes made
        /// to Config after the first call are not picked up.
        /// </summary>
        public ClientConfiguration GetConfiguration()
        {
            if (null == configToken)
            {
                configToken = new ClientConfiguration(Config);
            }

            return configToken;
        }

        /// <summary>
        /// Compact JSON with null members left out, encoded as UTF-8 and then base64. Hash appears
        /// in the JSON as a base64 string.
        /// </summary>
        public string GetBase64Encoded()
        {
            var json = JsonConvert.SerializeObject(this, Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return Base64Utils.Base64Encode(Encoding.UTF8.GetBytes(json));
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }
}
