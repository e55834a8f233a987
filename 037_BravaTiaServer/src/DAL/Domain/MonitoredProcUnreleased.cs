/*
 * Product name attached to a monitored process, exportable as XML from the same assembly or from
 * subclasses.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{ProductName}")]
    public class MonitoredProcUnreleased
    {
        public virtual Int32 ID { get; set; }

        public virtual String ProductName { get; set; }

        public virtual MonitoredProcess ParentProc { get; set; }

        protected internal virtual XmlElement GetXmlElement(XmlDocument doc)
        {

            XmlElement elem = doc.CreateElement("MONITORED_PROCESS_UNRELEASED");
            elem.SetAttribute("id", this.ID.ToString().Trim());
            // ProductName must be non-null. The element is created from doc but not appended to
            // it, so the caller places it.
            elem.SetAttribute("product_name", this.ProductName.ToString().Trim());
            return elem;
        }

    }
}
