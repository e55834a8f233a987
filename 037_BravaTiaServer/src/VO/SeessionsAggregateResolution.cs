using Newtonsoft.Json;
using System.Xml.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Different aggregations of SeessionsAggregate
    /// </summary>
    public enum SeessionsAggregateResolution
    {
        /// <summary>
        /// Members run from finest to coarsest period, with Real after Years, and all values are
        /// implicit, so new members belong at the end.
        /// </summary>
        Hours,
        Days,
        Weeks,
        Months,
        Years,
        Real
    }
}
