/*
 * Copies the name, count, expiry, version and used attributes of one feature element as raw
 * strings. A missing attribute gives null, and numeric fields are left for callers to parse with
 * TryParse.
 */
using System;
using System.Xml.Linq;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class DeviceFeature
    {
        public string Count { get; private set; }
        public string Expiry { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Used { get; private set; }
        /// <summary>
        /// Returns the same instance, so it can be chained after construction; errors are logged
        /// rather than thrown.
        /// </summary>
        public DeviceFeature Parse(XElement featureElement)
        {
            try
            {
                this.Name = featureElement.Attribute("name")?.Value;

                this.Count = featureElement.Attribute("count")?.Value;
                this.Expiry = featureElement.Attribute("expiry")?.Value;
                this.Version = featureElement.Attribute("version")?.Value;
                this.Used = featureElement.Attribute("used")?.Value;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing one device feature xml:\r\n" + featureElement.ToString(), ex);
            }
            return this;
        }
    }
}
