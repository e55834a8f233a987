namespace BravaTia.Server.VO
{
    /// <summary>
    /// The usage of one project in a period, in hours; filled by name from the query's scalar
    /// aliases.
    /// </summary>
    public class ProjectLevel
    {
        public int ProjectID { get; set; }
        public string ProjectName { get; set; }
        public double UsageLevel { get; set; }
    }
}
