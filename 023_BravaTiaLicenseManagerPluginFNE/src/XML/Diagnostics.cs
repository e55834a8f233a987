/*
 * Reads a diagnostics XML string and copies one attribute from each of fifteen named elements into
 * string properties, keeping the raw text without conversion. Elements are matched by local name
 * only, so namespaces are ignored and a match may sit at any depth. Parse can be called again on
 * the same instance, and each call overwrites the properties it reaches.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using BravaTia.LicenseManager.Plugin;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class Diagnostics
    {
        public string ServerVersion { get; private set; }
        public string ServerStatus { get; private set; }
        public string ServerPlatform { get; private set; }
        public string ServerVMType { get; private set; }
        public string ServerVMName { get; private set; }
        public string FailoverRole { get; private set; }
        public string NumConnections { get; private set; }
        public string NumPushConnections { get; private set; }
        public string NumUpdateRefresh { get; private set; }
        public string FnoLastPollTime { get; private set; }
        public string FnoLastSuccessfulPollTime { get; private set; }
        public string DeviceRecordsCount { get; private set; }
        public string HistoricalRecordsCount { get; private set; }
        public string DSA { get; private set; }
        public string ServerUUID { get;private set; }

        /// <summary>
        /// If the XML is malformed, or any looked-up element name occurs more than once,
        /// XDocument.Parse or SingleOrDefault throws. The exception is logged with the whole input
        /// and swallowed, so properties assigned before the failure keep their new values and the
        /// rest keep their old ones, which are null on a new instance.
        /// </summary>
        public void Parse(string xml)
        {
            try
            {
                var doc = XDocument.Parse(xml);
                // A missing element or a missing attribute gives null through the ?. chain instead
                // of an exception.
                ServerVersion = doc.Descendants().Where(d => d.Name.LocalName == "server_version").SingleOrDefault()?.Attribute("version")?.Value;
                ServerStatus = doc.Descendants().Where(d => d.Name.LocalName == "server_status").SingleOrDefault()?.Attribute("status")?.Value;
                ServerPlatform = doc.Descendants().Where(d => d.Name.LocalName == "server_platform").SingleOrDefault()?.Attribute("type")?.Value;
                ServerVMType = doc.Descendants().Where(d => d.Name.LocalName == "server_vm_type").SingleOrDefault()?.Attribute("type")?.Value;
                ServerVMName = doc.Descendants().Where(d => d.Name.LocalName == "server_vm_name").SingleOrDefault()?.Attribute("name")?.Value;
                FailoverRole= doc.Descendants().Where(d => d.Name.LocalName == "failover_role").SingleOrDefault()?.Attribute("role")?.Value;
                NumConnections= doc.Descendants().Where(d => d.Name.LocalName == "num_connections").SingleOrDefault()?.Attribute("count")?.Value;
                NumPushConnections= doc.Descendants().Where(d => d.Name.LocalName == "num_push_connections").SingleOrDefault()?.Attribute("count")?.Value;
                NumUpdateRefresh= doc.Descendants().Where(d => d.Name.LocalName == "num_updated_refresh").SingleOrDefault()?.Attribute("count")?.Value;
                FnoLastPollTime= doc.Descendants().Where(d => d.Name.LocalName == "fno_last_poll_time").SingleOrDefault()?.Attribute("time")?.Value;
                FnoLastSuccessfulPollTime= doc.Descendants().Where(d => d.Name.LocalName == "fno_last_successful_poll_time").SingleOrDefault()?.Attribute("time")?.Value;
                DeviceRecordsCount= doc.Descendants().Where(d => d.Name.LocalName == "device_records").SingleOrDefault()?.Attribute("count")?.Value;
                HistoricalRecordsCount = doc.Descendants().Where(d => d.Name.LocalName == "historical_records").SingleOrDefault()?.Attribute("count")?.Value;
                // Name matching is case-sensitive like every lookup here, so an element named
                // "dsa" would not be found.
                DSA= doc.Descendants().Where(d => d.Name.LocalName == "DSA").SingleOrDefault()?.Attribute("type")?.Value;
                ServerUUID= doc.Descendants().Where(d => d.Name.LocalName == "server_uuid").SingleOrDefault()?.Attribute("uuid")?.Value;

            }
            catch(Exception ex)
            {
                // The caller gets no signal of failure; only this log entry records it.
                PluginLogger.Instance().Error("Error parsing diagnostics xml:" + Environment.NewLine + xml, ex);
            }
        }
    }
}
