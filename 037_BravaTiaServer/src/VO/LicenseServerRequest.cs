/*
 * Serializable description of a license server and its host list; the nested host entries convert
 * themselves to two other host types.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.VO
{
    [Serializable]
    public class LicenseServerRequest
    {
        public LicenseServerRequest()
        {
            // Starts with an empty host list so callers can add hosts without a null check.
            LMHosts = new List<LMHostRequest>();
        }

        [Serializable()]
        public class LMHostRequest
        {
            public int ID { get; set; }
            public string Hostname { get; set; }
            public int Port { get; set; }
            public string LoginPassword { get; set; }

            /// <summary>
            /// Copies host name, password and port; ID is not carried over.
            /// </summary>
            internal LMHostBase AsLMHostBase() => new LMHostBase
            {
                Hostname = Hostname,
                LoginPassword = LoginPassword,
                Port = Port
            };

            /// <summary>
            /// Sets LmUptime to the fixed text "NO BROKER" rather than a measured uptime; ID and
            /// LoginPassword are not carried over.
            /// </summary>
            internal LicenseServerHostDetails AsLicenseServerHostDetails() => new LicenseServerHostDetails
            {
                HostName = Hostname,
                Port = Port,
                LmUptime = "NO BROKER"
            };
        }
        public string ID { get; set; }

        public string Description { get; set; }

        public string TimeZone { get; set; }

        /// <summary>
        /// This and several other flags here are single characters rather than bools.
        /// </summary>
        public char Enabled { get; set; }

        public int SampleRate { get; set; }

        public char IsTriad { get; set; }

        public string LmType { get; set; }

        public char HasLicenseFile { get; set; }

        public char ServerSideSampling { get; set; }

        public char RelatedServersExist { get; set; }

        public char ShowAlocations { get; set; }

        public string ClusterName { get; set; }

        public string VendorName { get; set; }

        public List<LMHostRequest> LMHosts { get; set; }

        public char IsTokenEnabled { get; set; }

    }
}
