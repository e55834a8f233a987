/*
 * Holds one idle duration and its start time, built either from a list of agent processes or from
 * a session idle span. Both factories fill the values once and the setters are private, so an
 * instance does not change after creation.
 */
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Listeners
{
    class IdleTimesInfo
    {
        private int idleTime;
        private DateTime? idleStartTimeUTC;

        private IdleTimesInfo() { }

        public int CurrentIdleTime
        {
            get
            {
                return idleTime;
            }
            private set
            {
                idleTime = value;
            }
        }
        public DateTime? IdleStartTimeUTC
        {
            get
            {
                return idleStartTimeUTC;
            }
            private set
            {
                idleStartTimeUTC = value;
            }
        }

        /// <summary>
        /// The group counts as idle only when every process is: a null or empty list, or any
        /// process with no idle start, gives 0 and null.
        /// </summary>
        private void SetCommonIdleTimeOfProcesses(List<AgentProcess> agentsProcess)
        {
            if (agentsProcess != null && agentsProcess.Count > 0)
            {
                if (agentsProcess.Any(ap => ap.IdleStartTimeUTC == null))
                {
                    //at least one process is not idle by now
                    this.CurrentIdleTime = 0;
                    this.IdleStartTimeUTC = null;
                }
                else
                {
                    // Every start is non-null in this branch; the latest start supplies both
                    // values, so starts at T and T+5 min pick the second. Among equal starts the
                    // earlier list entry wins, as OrderByDescending is stable.
                    var agentProc = agentsProcess.OrderByDescending(ap => ap.IdleStartTimeUTC).First();
                    this.CurrentIdleTime = (int)agentProc.IdleTime;
                    this.IdleStartTimeUTC = agentProc.IdleStartTimeUTC;
                }
            }
            else
            {
                this.CurrentIdleTime = 0;
                this.IdleStartTimeUTC = null;
            }
        }

        internal static IdleTimesInfo Create(List<AgentProcess> filtered)
        {
            var idleInfo = new IdleTimesInfo();
            idleInfo.SetCommonIdleTimeOfProcesses(filtered);

            return idleInfo;
        }

        public override string ToString()
        {
            return $"CurrentIdleTime:{CurrentIdleTime}, IdleStartTimeUTC:{IdleStartTimeUTC}";
        }

        /// <summary>
        /// The idle time is the whole seconds from start to end with the fraction cut off, so a
        /// 90.7 s span gives 90; an end before the start gives a negative value.
        /// </summary>
        internal static IdleTimesInfo Create(SessionIdleTime componentsIdle)
        {
            return new IdleTimesInfo()
            {
                CurrentIdleTime = (int) (componentsIdle.EndIdleUtc - componentsIdle.StartIdleUtc).TotalSeconds,
                idleStartTimeUTC = componentsIdle.StartIdleUtc
            };
        }
    }
}
