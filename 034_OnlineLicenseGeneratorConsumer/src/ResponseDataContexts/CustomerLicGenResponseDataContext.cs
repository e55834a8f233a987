/*
 * Customer response: adds masterId, typed object so any JSON value type can deserialize.
 */
using Newtonsoft.Json;


namespace OnlineLicenseGeneratorConsumer.ResponseDataContexts
{
    public class CustomerLicGenResponseDataContext : LicenseLicGenResponseDataContext
    {
        [JsonProperty(PropertyName = "masterId")]
        public object MasterId { get; set; }
    }
}
