/*
 * Tracks multi-step agent procedures in one static list shared by the whole process, plus a
 * cleanup pass that drops those started longer ago than a configurable number of minutes.
 */
using System;
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.VO
{
    public class AgentProcedure
    {
        public int ID { get; set; }
        public AgentProcedureTemplate Template { get; set; }
        public int CurrentStep { get; set; }
        public AgentStepState CurrentStepState { get; set; }
        public AgentStepState ProcedureState { get; set; }
        public AgentProcess Process { get; set; }
        public DateTime StartedAt { get; set; }
        public ICollection<AgentProcess> ReleaseTarget { get; set; }
        public string Summary { get; set; }
        public static int AgentProcedureTTLMinutes = 10;
        public static List<AgentProcedure> Procedures = new List<AgentProcedure>();

        public static void RemoveOrphanProcedures()
        {
            // StartedAt must be UTC for this cutoff: with TTL 10 and now 12:30 UTC, procedures
            // started before 12:20 are removed.
            var maxTime = DateTime.UtcNow.AddMinutes(-AgentProcedureTTLMinutes);
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = Procedures.Count - 1; i >= 0; i--)
            {
                if (Procedures[i].StartedAt < maxTime)
                {
                    Procedures.RemoveAt(i);
                }
            }
        }
    }
}
