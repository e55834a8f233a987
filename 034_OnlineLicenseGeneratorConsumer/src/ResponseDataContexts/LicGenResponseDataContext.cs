/*
 * Base response shape; an errors object in the JSON is kept as raw JObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace OnlineLicenseGeneratorConsumer.ResponseDataContexts
{
    public class LicGenResponseDataContext
    {
        [JsonProperty(PropertyName = "errors")]
        public JObject Errors { get; set; }

    }
}
