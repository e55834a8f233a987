/*
 * Response of the version check: updateExists plus the base errors object.
 */
using Newtonsoft.Json;


namespace OnlineLicenseGeneratorConsumer.ResponseDataContexts
{
    public class CheckNewerVersionResponseDataContext : LicGenResponseDataContext
    {
        [JsonProperty(PropertyName = "updateExists")]
        public bool UpdateExists { get; set; }
    }
}
