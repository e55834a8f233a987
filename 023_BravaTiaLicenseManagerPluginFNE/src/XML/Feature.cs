/*
 * Copies seven attributes of one feature element into string properties and returns the same
 * instance, so a caller can create and parse in one expression, as Features does.
 */
using System;
using System.Xml.Linq;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class Feature
    {
        public string Count { get; private set; }
        public string Expiry { get; private set; }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Starts { get; private set; }
        public string Version { get; private set; }
        public string VendorString { get; private set; }

        /// <summary>
        /// Attributes are looked up by plain name with no namespace, and any absent one gives null.
        /// If an exception occurs, it is logged and the partly filled instance is still returned.
        /// </summary>
        public Feature Parse(XElement featureElement)
        {
            try
            {
                Name = featureElement.Attribute("name")?.Value;
                Count = featureElement.Attribute("count")?.Value;
                Expiry = featureElement.Attribute("expiry")?.Value;
                Version = featureElement.Attribute("version")?.Value;
                Starts = featureElement.Attribute("starts")?.Value;
                VendorString = featureElement.Attribute("vendor-string")?.Value;
                Id = featureElement.Attribute("id")?.Value;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing one feature xml:" + Environment.NewLine + featureElement.ToString(), ex);
            }
            return this;

        }
    }
}
