/*
 * Gives listener thread handlers a per-customer list of host/port contexts and the lookups over
 * it. Hosts match ignoring case and ports match exactly. GetResponse takes the next queued reply
 * for one host/port, and gives an empty string when the pair is unknown or its queue holds
 * nothing.
 */
namespace BravaTia.Server.Listeners
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using log4net;
    using DAL.Domain;
    using DAL.Repositories;
    using Logic;
    using BravaTia.Server.VO;

    internal abstract class BaseThreadHandler : IThreadData
    {
        #region Properties
        public string CustomerName { get; set; }
        public List<HostContext> HostsContext { get; set; }
        public string NamePrefix { get; set; }

        #endregion

        #region Functions

        public HostContext GetHostContext(string host, int port)
        {
            // SingleOrDefault throws if two contexts share the same host (ignoring case) and port,
            // so HostsContext must hold each pair at most once.
            return HostsContext.Where(h => h.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && h.Port == port).SingleOrDefault();
        }

        public bool Contains(string host, int port)
        {
            return HostsContext.Exists(h => h.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && h.Port== port);
        }      

        public string GetResponse(string host, int port)
        {
            HostContext hc = GetHostContext(host, port);

            if (hc == null)
            {
                return "";
            }

            if (!hc.ResponseQ.TryDequeue(out string result))
            {
                return "";
            }

            return result;
        }

        #endregion
    }
}
