using BravaTia.Server.Enums;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Asks for the progress of the cleanup job named ProcessName, or of all jobs when it is empty.
    /// </summary>
    public class CleanupMonitoringRequest
    {
        public string ProcessName { get; set; }
        public CleanupStatus ProcessStatus { get; set; }
    }
}
