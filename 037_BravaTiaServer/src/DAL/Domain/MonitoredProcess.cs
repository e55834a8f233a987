/*
 * Settings for one monitored process: identity, vendor, Char flags such as Enabled and IsDeleted,
 * and idle and inactivity thresholds. It also holds CPU, user and IO rates, the release method,
 * and its linked features, unreleased products and agent procedure. Because the class is a
 * DataContract, DataContractSerializer writes only its ten DataMember properties: ID, ProcName,
 * ProcDesc, TrackIdleTimes, MinInacivityTimeInMinutes, CycleTimeInSeconds, CpuRate, UserRate,
 * IoRate and ConsiderCPU. All other properties are left out of the serialized form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BravaTia.Shared.Enums;
using System.Runtime.Serialization;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{ProcName} - {ID}")]
    [DataContract]
    public class MonitoredProcess
    {

        #region Properties

        [DataMember]
        public virtual Int32 ID { get; set; }

        [DataMember]
        public virtual String ProcName { get; set; }

        [DataMember]
        public virtual String ProcDesc { get; set; }

        public virtual String Vendor { get; set; }

        public virtual Char Enabled { get; set; }

        public virtual ISet<MonitoredProcFeature> ProcFeatures { get; set; }

        public virtual ISet<MonitoredProcUnreleased> ProcUnreleased { get; set; }

        [DataMember]
        public virtual Char TrackIdleTimes { get; set; }

        public virtual String Frequency { get; set; }

        [DataMember]
        public virtual Int32 MinInacivityTimeInMinutes { get; set; }

        public virtual LicenseReleaseMethod ReleaseMethod { get; set; }

        [DataMember]
        public virtual Int32 CycleTimeInSeconds { get; set; }

        public virtual Int32 MinIdleTimeInMinutes { get; set; }

        public virtual Int32 ReleaseThreshold { get; set; }

        [DataMember]
        public virtual Double CpuRate { get; set; }

        [DataMember]
        public virtual Double UserRate { get; set; }

        [DataMember]
        public virtual Double IoRate { get; set; }

        public virtual Char ShutIdleSessions { get; set; }

        [DataMember]
        public virtual Char ConsiderCPU { get; set; }

        public virtual Char IsDeleted { get; set; }

        public virtual Char IsFake { get; set; }

        public virtual AgentProcedureTemplate AgentProcedure { get; set; }
        #endregion
    }
}
