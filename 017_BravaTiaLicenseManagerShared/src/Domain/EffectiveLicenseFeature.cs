/*
 * XML shape of a FEATURE element. Name, version, vendor, quantity and value are written as
 * attributes, and each LicenseFeature in Features is written as a nested PROCUREMENT element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BravaTia.LicenseManager.Shared.Domain
{
    [XmlRoot("FEATURE")]
    public class EffectiveLicenseFeature
    {

        #region properties

        [XmlAttribute("name")]
        public string FeatureName { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("vendor")]
        public string VendorName { get; set; }

        [XmlAttribute("quantity")]
        public int Quantity { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        [XmlElement("PROCUREMENT")]
        public List<LicenseFeature> Features { get; set; }
        #endregion
    }
}
