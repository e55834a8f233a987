/*
 * License manager host extending LMHostBase with its license server and its uptime, port-status,
 * command and download-file lists. The lists stay null until assigned.
 */
using System.Collections.Generic;
using static BravaTia.Server.VO.LicenseServerRequest;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    public class LMHost : LMHostBase
    {

        public LMHost(LMHostRequest request)
        {
            updateFromRequest(request);
        }

        public LMHost()
        {

        }

        public virtual LicenseServer LicServer { get; set; }

        public virtual IList<LmUptime> LmUptimes { get; set; }

        public virtual IList<BrokerLmPortStatus> BrokerLmPortStatuses { get; set; }

        public virtual IList<BrokerLmCommands> BrokerLmCommands { get; set; }

        public virtual IList<LmFilesForDownload> FilesForDownload { get; set; }

        public virtual void updateFromRequest(LMHostRequest request)
        {
            // Copies only the host name, login password and port, so other members keep their
            // values when an existing host is refreshed.
            this.Hostname = request.Hostname;
            this.LoginPassword = request.LoginPassword;
            this.Port = request.Port;
        }
    }
}
