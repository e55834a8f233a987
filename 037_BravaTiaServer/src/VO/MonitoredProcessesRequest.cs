/*
 * Carries per-process activity readings grouped by string key, along with the user, workstation
 * and terminal they belong to.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class MonitoredProcessInfo
    {
        public int ProcessID { get; set; }

        public string ProcessName { get; set; }

        public double IdleTime { get; set; }

        public double CPU { get; set; }

        public double IO { get; set; }

        public double USR { get; set; }

        public bool IsSuspended { get; set; }

        /// <summary>
        /// A process is idle only when all four strict comparisons hold, so an IdleTime equal to
        /// the timeout, for example 300 against 300, is not idle.
        /// </summary>
        public bool IsIdle(int defaultIdleTimeOut, float extensionIORate, float extensionCPURate, float extensionUserRate)
        {
            return (IdleTime > defaultIdleTimeOut && CPU < extensionCPURate && IO < extensionIORate && USR < extensionUserRate);
        }
    }

    public class MonitoredProcessesRequest
    {
        public Dictionary<string, List<MonitoredProcessInfo>> Processes;

        public string UserName { get; set; }

        public string Workstation { get; set; }

        public int Terminal { get; set; }
    }
}
