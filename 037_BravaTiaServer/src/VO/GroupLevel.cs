namespace BravaTia.Server.VO
{
    /// <summary>
    /// The usage of one group in a period; UsageLevel is in days (0.25 is 6 hours).
    /// </summary>
    public class GroupLevel
    {
        public int GroupID { get; set; }
        public string GrouptName { get; set; }
        public double UsageLevel { get; set; }
    }
}
