namespace BravaTia.Server.VO
{
    /// <summary>
    /// Carries the host name prefix filter for a workstation list query.
    /// </summary>
    public class WorkstationsListRequest
    {
        public string Prefix { get; set; }
    }
}
