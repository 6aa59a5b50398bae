/*
 * Gives a model class a JSON writer and a static parser. The subclass passes itself as T, as
 * ReaderInfo does, so FromJson returns that subclass type.
 */
using Newtonsoft.Json;

namespace Common.Models
{
    public abstract class JsonData<T>
    {

        /// <summary>
        /// Serializes the runtime object, so subclass properties are included. By default null
        /// members are left out and the output is on one line.
        /// </summary>
        public string ToJson(NullValueHandling nullValueHandling = NullValueHandling.Ignore,
                            Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.None)
        {
            return JsonConvert.SerializeObject(this, formatting,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = nullValueHandling
                    });
        }

        /// <summary>
        /// Deserializes into T; JSON members with no matching property are ignored.
        /// </summary>
        public static T FromJson(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

    }
}
