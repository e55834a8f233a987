/*
 * Adds orderToken and downloadPath; returned by validation, upgrade and downgrade calls and
 * extended by the customer response.
 */
using Newtonsoft.Json;


namespace OnlineLicenseGeneratorConsumer.ResponseDataContexts
{
    public class LicenseLicGenResponseDataContext : LicGenResponseDataContext
    {
        [JsonProperty(PropertyName = "orderToken")]
        public string OrderToken { get; set; }

        [JsonProperty(PropertyName = "downloadPath")]
        public string DownloadPath { get; set; }

    }
}
