/*
 * Json.NET writes this as row, alert_name and alert_desc, with StringEnumConverter giving
 * AlertType as its name, not a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BravaTia.Server.Services.DataContracts
{
    class ImportUsersValidationMessage
    {
        [JsonProperty("row")]
        public int Row { get; set; }

        [JsonProperty("alert_name")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AlertType AlertType { get; set; }

        [JsonProperty("alert_desc")]
        public string AlertDesc { get; set; }
    }
}
