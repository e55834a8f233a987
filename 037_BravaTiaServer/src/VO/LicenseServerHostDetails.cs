/*
 * Describes a license server host for display: ID and port, port and vendor status, broker
 * details, host clock and time zone, administration and fetch options, and an uptime text. Setting
 * LmUptime also picks a display color from a fixed set of status strings, and LmUptimeColor
 * reports it, so the color changes only through that setter. The class is a DataContract, so
 * properties without DataMember, such as ServerID, the sampling and offline times and the broker
 * keep-alive and state, are not serialized.
 */
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// VO class for host which contains: agent status computed for each server, comma separated uptime info
    /// </summary>
    [DataContract]
    public class LicenseServerHostDetails
    {
        /// <summary>
        /// Status texts that the LmUptime setter recognizes. The setter matches them exactly, case
        /// included, to choose a color.
        /// </summary>
        public const string UPTIME_BROKER_DOWN   = "BROKER DOWN";
        public const string UPTIME_LM_DOWN       = "LM DOWN";
        public const string UPTIME_NO_BROKER     = "NO BROKER";
        public const string UPTIME_REMOTE_SAMPLING = "REMOTE SAMPLING";
        public const string DATA_ERROR = "DATA ERROR";
        public const string UPTIME_NOT_CONFIGURED = "NOT CONFIGURED";
        public const string UPTIME_BROKER_SYNC = "BROKER SYNC";
        public const string UPTIME_UNKNOWN = "UNKNOWN";
        public const string UPTIME_TIME_DIFF = "TIME DIFF ERROR";

        /// <summary>
        /// Set only inside the LmUptime setter, and null until LmUptime is first assigned.
        /// </summary>
        private string _lmUptimeColor;
        private string _lmUptime;

        /// <summary>
        /// Added for VO to model conversion in TUI
        /// </summary>
        [DataMember]
        public int HostID { get; set; }
        public int ServerID { get; set; }

        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public int Port { get; set; }

        /// <summary>
        /// PortStatus from server
        /// </summary>
        [DataMember]
        public string PortStatus { get; set; }
        [DataMember]
        public string VendorStatusMessage { get; set; }
        public int? BrokerPortStatusSamplingTime { get; set; }
        [DataMember]
        public DateTime? PortStatusSendTime { get; set; }        

        public DateTime? PortOfflineHandledTimeUTC { get; set; }
        public DateTime? LatestStartTime { get; set; }

        [DataMember]
        public string HostLocalTime { get; set; }

        [DataMember]
        public string HostTimeZone { get; set; }

        [DataMember]
        public string BrokerInstallPath { get; set; }

        [DataMember]
        public string BrokerVersion { get; set; }

        [DataMember]
        public string JavaVersion { get; set; }

        public DateTime? LatestBrokerKeepAliveDate { get; set; }

        public string BrokerState { get; set; }

        [DataMember]
        public string LmUptime {
            get
            {
                return _lmUptime;
            }
            set
            {
                _lmUptime = value;
                // Green is the default, so any text not listed below shows green, null included.
                _lmUptimeColor = "green";

                // For example, "LM DOWN" gives red, "NO BROKER" gives default, and any other
                // string keeps green.
                switch (value)
                {
                    case UPTIME_BROKER_DOWN:
                    case UPTIME_LM_DOWN:
                    case UPTIME_TIME_DIFF:
                    case DATA_ERROR:
                    // All five of these statuses map to red.
                    case UPTIME_UNKNOWN:
                        _lmUptimeColor = "red";
                        break;
                    // Broker sync, no broker and not configured all map to the color name default,
                    // written as three separate cases with the same result.
                    case UPTIME_BROKER_SYNC:                        
                        _lmUptimeColor = "default";
                        break;
                    case UPTIME_NO_BROKER:
                        _lmUptimeColor = "default";
                        break;
                    case UPTIME_NOT_CONFIGURED:
                        _lmUptimeColor = "default";
                        break;
                }
            }
        }
        /// <summary>
        /// Read-only and without DataMember, so it is not sent with the rest of the contract.
        /// </summary>
        public string LmUptimeColor
        {
            get
            {
                return _lmUptimeColor;
            }            
        }

       

        [DataMember]
        public bool EnableAdministration { get; set; }

        [DataMember]
        public bool EnableFileFetch { get; set; }

        [DataMember]
        public IList<PortCommandConfig> ConfiguredCommands { get; set; }       
    }
}
