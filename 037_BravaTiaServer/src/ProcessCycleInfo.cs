using System;
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server
{
    /// <summary>
    /// One monitored process as an agent reports it in an application startup or cycle message.
    /// </summary>
    public class ProcessCycleInfo
    {
        public string ProcessUser { get; set; }
        public string SessionID { get; set; }
        public string Workstation { get; set; }
        public int ProcessID { get; set; }
        public string ProcessName { get; set; }
        public LicenseReleaseMethod ReleaseMethod { get; set; }
        public double IdleTime { get; set; }
        public double UserIdleTime { get; set; }
        public DateTime? IdleStartTimeUTC { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime? SampleTimeUTC { get; set; }
        public bool IsSuspended { get; set; }
        public string Vendor { get; set; }
        public bool HasExited { get; set; }
        public DateTime ExitTime { get; set; }
        public DateTime SuspendTime { get; set; }
        public string ClosedDocumentPath { get; set; }
        public ShutdownReasons ShutdownReason { get; set; }
        public ExtensionCycleInfo ExtensionInfo { get; set; }

        /// <summary>
        /// The process as the server keeps it for the given user; the extension's products and
        /// licence type come along when the extension reported them.
        /// </summary>
        public AgentProcess ToAgentProcess(UserHeader user)
        {
            var process = new AgentProcess
            {
                ProcessID = ProcessID,
                ProcessName = ProcessName,
                Workstation = Workstation,
                IdleTime = IdleTime,
                IdleStartTimeUTC = IdleStartTimeUTC,
                LastHeartbeatUTC = SampleTimeUTC ?? DateTime.UtcNow,
                ProcessUser = user,
                SessionID = SessionID,
                StartTimeUTC = StartTimeUTC,
                Vendor = Vendor
            };
            if (ExtensionInfo?.LicenseType != null)
                process.LicenseType = ExtensionInfo.LicenseType.Value;
            if (ExtensionInfo?.Products != null)
                process.SetProducts(ExtensionInfo.Products);
            return process;
        }
    }

    /// <summary>
    /// What an application extension (plug-in inside the monitored program) adds to a cycle.
    /// </summary>
    public class ExtensionCycleInfo
    {
        public List<ProcessProduct> Products { get; set; }
        public LicenseTypes? LicenseType { get; set; }
        public string DocumentPath { get; set; }
        public string CloudUsername { get; set; }
        public string CloudWorkstation { get; set; }
    }

    /// <summary>
    /// What the server tells an application extension when it releases an idle process.
    /// </summary>
    public class ExtensionShutDownInfo
    {
        public AgentProcess IdleProcess { get; set; }
        public bool OverrideExistingProject { get; set; }
        public ShutdownReasons Reason { get; set; }
        public bool ReleaseOnly { get; set; }
        public bool SaveClosedDocument { get; set; }
        public string TempProjectsLocation { get; set; }
    }
}
