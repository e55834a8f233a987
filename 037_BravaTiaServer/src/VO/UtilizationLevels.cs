namespace BravaTia.Server.VO
{
    /// <summary>
    /// Time share (first hours, then percent of the period) at exactly one level
    /// (NonAggregatedLevel) and at this level or above (AggregatedLevel).
    /// </summary>
    public class UtilizationLevels
    {
        public double NonAggregatedLevel { get; set; }
        public double AggregatedLevel { get; set; }
    }
}
