/*
 * Holds one alert condition: an operator paired with a numeric level, plus server, vendor, feature
 * and version strings.
 */
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;
namespace BravaTia.Server.VO
{
    public class AlertConditionParams
    {
        public AlertConditionOperator Operator { get; set; }
        public double Level { get; set; }

        public string Server { get; set; }

        public string Vendor { get; set; }

        public string Feature { get; set; }

        public string Version { get; set; }

        public AlertConditionParams()
        {
        }
    }
}
