/*
 * Names one product under a MonitoredProcess and writes it as a MONITORED_PROCESS_UNRELEASED
 * element with its ID and trimmed ProductName. ParentProc is not written, and ProductName must be
 * non-null.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{ProductName}")]
    public class MonitoredProcUnreleased
    {
        public virtual int ID { get; set; }
        public virtual string ProductName { get; set; }
        public virtual MonitoredProcess ParentProc { get; set; }

        protected internal virtual XmlElement GetXmlElement(XmlDocument doc)
        {
            var xmlElement = doc.CreateElement("MONITORED_PROCESS_UNRELEASED");
            xmlElement.SetAttribute("id", ID.ToString().Trim());
            xmlElement.SetAttribute("product_name", ProductName.ToString().Trim());
            return xmlElement;
        }
    }
}
