/*
 * Comparison operators for alert conditions; each Description attribute holds the symbol, for
 * example ">=" on GreaterThanOrEquals.
 */
using System.ComponentModel;

namespace BravaTia.Server.Enums
{
    public enum AlertConditionOperator
    {
        [Description(">")]
        GreaterThan,
        [Description(">=")]
        GreaterThanOrEquals,
        [Description("<")]
        LessThan,
        [Description("<=")]
        LessThanOrEquals,
        [Description("=")]
        Equals,
        [Description("!=")]
        NotEqual
    }
}
