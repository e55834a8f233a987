/*
 * Reads one device element: its host and request identifiers come from attributes, and its served
 * and reserved feature entries from nested "served" and "reserved" elements. Each feature entry is
 * parsed by DeviceFeature. Element names are matched by local name at any depth, so namespaces are
 * ignored. Any exception is logged and the partly filled device is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class Device
    {
        public string HostID { get; private set; }
        public string HostIDType { get; private set; }
        public string MachineType { get; private set; }
        public string Name { get; private set; }
        public string RequestHostID { get; private set; }
        public string RequestHostIDType { get; private set; }
        /// <summary>
        /// Null when the device has no "served" element. Callers check for null before iterating.
        /// </summary>
        public List<DeviceFeature> ServedFeatures { get; private set; }
        public List<DeviceFeature> ReservedFeatures { get; private set; }

        public Device Parse(XElement deviceElement)
        {
            try
            {
                // A missing attribute leaves its property null rather than throwing.
                this.Name = deviceElement.Attribute("name")?.Value;
                this.HostIDType = deviceElement.Attribute("hostid-type")?.Value;
                this.HostID = deviceElement.Attribute("hostid")?.Value;
                this.MachineType = deviceElement.Attribute("machine-type")?.Value;
                this.RequestHostID = deviceElement.Attribute("request-hostid")?.Value;
                this.RequestHostIDType = deviceElement.Attribute("request-hostid-type")?.Value;

                // SingleOrDefault throws if more than one "served" element exists. The catch then
                // returns the device with whatever was read before that point.
                var servedElement = deviceElement.Descendants().Where(d => d.Name.LocalName == "served").SingleOrDefault();
                if (servedElement != null)
                {
                    this.ServedFeatures = new List<DeviceFeature>();

                    var featuresElements = servedElement.Descendants().Where(d => d.Name.LocalName == "feature");
                    foreach (XElement featureElement in featuresElements)
                    {
                        ServedFeatures.Add(new DeviceFeature().Parse(featureElement));
                    }
                }

                var reservedElement = deviceElement.Descendants().Where(d => d.Name.LocalName == "reserved").SingleOrDefault();
                if (reservedElement != null)
                {
                    this.ReservedFeatures = new List<DeviceFeature>();

                    var reservedFeaturesElements = reservedElement.Descendants().Where(d => d.Name.LocalName == "feature");
                    foreach (XElement featureElement in reservedFeaturesElements)
                    {
                        this.ReservedFeatures.Add(new DeviceFeature().Parse(featureElement));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing one device xml:\r\n" + deviceElement.ToString(), ex);
            }
            return this;
        }
    }
}
