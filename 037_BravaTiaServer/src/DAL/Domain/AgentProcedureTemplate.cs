/*
 * Named template that groups an ordered-by-nothing list of agent steps with a list of monitored
 * processes; it holds no logic.
 */
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Domain
{
    public class AgentProcedureTemplate
    {
        #region [ Properties ]
        public virtual int ID { get; set; }
        /// <summary>
        /// Validation attributes: the name is required and limited to 50 characters.
        /// </summary>
        [NotNull][StringLength(50)]
        public virtual string Name { get; set; }
        public virtual char Enabled { get; set; }
        public virtual IList<AgentStep> Steps { get; set; }
        public virtual IList<MonitoredProcess> Processes { get; set; }
        #endregion [ Properties ]
    }
}
