/*
 * Describes one license server node and checks whether a list of host names refers to that server.
 */
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LicenseManagerNode : ILicenseManagerNode
    {
        public string ErrorMessage { get; set; }
        public bool IsMaster { get; set; }
        public bool IsUp { get; set; }
        public int Port { get; set; }
        public string ServerName { get; set; }
        public System.Version Version { get; set; }

        /// <summary>
        /// A null list gives false. Trailing dots are trimmed from ServerName, which must not be
        /// null. A name matches if it equals the server name ignoring case, or starts with the
        /// server name plus a dot, so "lic1" matches "LIC1.corp".
        /// </summary>
        public bool SameHost(List<string> hostSynonyms)
        {
            if (hostSynonyms == null)
                return false;

            string thisServer = ServerName;

            if (thisServer.EndsWith("."))
                thisServer = thisServer.TrimEnd('.');

            return hostSynonyms.Any(h => h.Equals(thisServer, System.StringComparison.OrdinalIgnoreCase) || h.StartsWith(thisServer + ".", System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
