/*
 * Feature name tracked for a monitored process, with an XML export usable from the same assembly
 * or from subclasses.
 */
using System;
using System.Diagnostics;
using System.Xml;

namespace BravaTia.Server.DAL.Domain
{
    [DebuggerDisplay("{FeatureName}")]
    public class MonitoredProcFeature
    {

        #region Properties

        public virtual Int32 ID { get; set; }

        public virtual String FeatureName { get; set; }

        public virtual MonitoredProcess ParentProc { get; set; }
        #endregion

        protected internal virtual XmlElement GetXmlElement(XmlDocument doc)
        {

            XmlElement elem = doc.CreateElement("MONITORED_PROCESS_FEATURES");
            // Sets the id and trimmed feature_name attributes. FeatureName must be non-null, or
            // the ToString call throws.
            elem.SetAttribute("id", this.ID.ToString().Trim());
            elem.SetAttribute("feature_name", this.FeatureName.ToString().Trim());
            return elem;
        }

    }
}
