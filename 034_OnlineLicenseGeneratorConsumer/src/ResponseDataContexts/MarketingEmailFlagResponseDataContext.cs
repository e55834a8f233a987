/*
 * Response of IsMarketingEmail: the marketingEmail flag plus the base errors object.
 */
using Newtonsoft.Json;


namespace OnlineLicenseGeneratorConsumer.ResponseDataContexts
{
    public class MarketingEmailFlagResponseDataContext : LicGenResponseDataContext
    {
        [JsonProperty(PropertyName = "marketingEmail")]
        public bool MarketingEmail { get; set; }
    }
}
