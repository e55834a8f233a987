/*
 * Paging plus optional filters for a workstation status query; a null bool? filter holds no value,
 * unlike an explicit true or false.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class WorkstationsStatusRequest
    {
        public PagingData Paging { get; set; }

        public string HostName { get; set; }
        public string AgentVersion { get; set; }
        public bool? Online { get; set; }
        public bool? Idle { get; set; }
        public bool? Installed { get; set; }

        public ICollection<int> UserIds { get; set; }
    }
}
