/*
 * One step of an agent procedure: its Ordinal, Kind and script text, a prerequisite, and an
 * optional point at which the script runs.
 */
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class AgentStep
    {
        #region [ Properties ]
        public virtual int ID { get; set; }
        public virtual int Ordinal { get; set; }
        public virtual char Active { get; set; }
        public virtual AgentStepKind Kind { get; set; }
        public virtual string ScriptInfo { get; set; }
        public virtual AgentStepPrereq Prereq { get; set; }
        public virtual AgentScriptRunAt? RunScriptAt { get; set; }
        #endregion [ Properties ]
    }
}
