/*
 * XML form of a feature entry: feature, version, vendor, server, license type and additional key
 * are all strings written as attributes. AlertRuleConditionParameters parses the license type text
 * back into LicenseTypes, ignoring case, and treats empty text as none.
 */
using System;
using System.Xml.Serialization;
using BravaTia.Shared.Public.Enums;


namespace BravaTia.Server.VO
{
    /// <summary>
    /// used for serialization
    /// </summary>
    [Serializable]
    public class FeatureVendorServerSerializable
    {
        [XmlAttribute("feature")]
        public string Feature { get; set; }
        [XmlAttribute("version")]
        public string Version { get; set; }
        [XmlAttribute("vendor")]
        public string Vendor { get; set; }
        [XmlAttribute("server")]
        public string Server { get; set; }
        [XmlAttribute("license_type")]
        public string LicenseType { get; set; }
        [XmlAttribute("additional_key")]
        public string AdditionalKey { get; set; }
    }
}
