/*
 * Names one feature of a MonitoredProcess and writes it as a MONITORED_PROCESS_FEATURES element
 * with its ID and trimmed FeatureName. ParentProc is not written, and FeatureName must be
 * non-null.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{FeatureName}")]
    public class MonitoredProcFeature
    {
        public virtual int ID { get; set; }
        public virtual string FeatureName { get; set; }
        public virtual MonitoredProcess ParentProc { get; set; }

        protected internal virtual XmlElement GetXmlElement(XmlDocument doc)
        {
            var xmlElement = doc.CreateElement("MONITORED_PROCESS_FEATURES");
            xmlElement.SetAttribute("id", ID.ToString().Trim());
            xmlElement.SetAttribute("feature_name", FeatureName.ToString().Trim());
            return xmlElement;
        }
    }
}
