/*
 * Parses the device list from an XML string. Every element named "device" at any depth becomes one
 * Device, whether or not that device parses cleanly. If the XML is malformed, the error is logged
 * and DeviceList stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class Devices
    {
        public List<Device> DeviceList
        {
            get;
            private set;
        }

        public void Parse(string xml)
        {
            try
            {
                // Descendants also matches "device" elements nested inside other devices, and each
                // such element is parsed separately.
                var devicesElements = XElement.Parse(xml).Descendants().Where(d => d.Name.LocalName == "device");
                if (devicesElements != null)
                {
                    this.DeviceList = new List<Device>();

                    foreach (XElement deviceElement in devicesElements)
                    {
                        DeviceList.Add(new Device().Parse(deviceElement));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing devices xml:\r\n" + xml, ex);
            }
        }
    }
}
