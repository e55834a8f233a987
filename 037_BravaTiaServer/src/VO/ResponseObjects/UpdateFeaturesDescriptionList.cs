/*
 * Describes the XML that XmlSerializer maps to and from: a PARAMS root holding PARAM elements,
 * each with a type attribute and RECORD children. Each record converts itself into a DAL
 * FeatureDescription.
 */
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BravaTia.Server.VO.ResponseObjects
{
    [XmlRoot("PARAMS")]
    public class UpdateFeaturesDescriptionList
    {
        [XmlElement("PARAM", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<Action> Items { get; set; }
    }

    /// <summary>
    /// Within this namespace, Action names this class, not System.Action, because members of the
    /// enclosing namespace are found before using-directive imports.
    /// </summary>
    public class Action
    {
        [XmlElement("RECORD", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public List<FeatureDescriptionRecord> featureDescriptions { get; set; }

        [XmlAttribute("type")]
        public string ActionType { get; set; }
    }

    public class FeatureDescriptionRecord
    {
        [XmlAttribute("id")]
        public int ID { get; set; }

        [XmlAttribute("feature")]
        public string Feature { get; set; }

        [XmlAttribute("product")]
        public string Product { get; set; }

        [XmlAttribute("vendor")]
        public string Vendor { get; set; }

        [XmlAttribute("ispackage")]
        public bool IsPackage { get; set; }

        [XmlAttribute("parent_package_id")]
        public string ParentPackageID { get; set; }

        [XmlAttribute("feature_version")]
        public string FeatureVersion { get; set; }

        [XmlAttribute("is_fixed")]
        public bool Fixed { get; set; }

        /// <summary>
        /// Product becomes the Description, and the two booleans become the characters '1' or '0'.
        /// </summary>
        public FeatureDescription ToFeatureDescription()
        {
            var description = new FeatureDescription()
            {
                ID = ID,
                Description = Product,
                Feature = Feature,
                FeatureVersion = FeatureVersion,
                Vendor = Vendor,
            };

            description.IsFixed = Fixed ? '1' : '0';
            description.IsPackage = IsPackage ? '1' : '0';
            // An empty value, "-1" and "null" all mean no parent package. Any other text goes
            // through Convert.ToInt32, so "12" gives a Package stub carrying only ID 12, and "abc"
            // throws FormatException.
            if (!string.IsNullOrEmpty(ParentPackageID) && ParentPackageID != "-1" && ParentPackageID != "null")
            {
                description.Package = new FeatureDescription() { ID = Convert.ToInt32(ParentPackageID) };
            }

            // A null or blank version, such as "  ", is stored as an empty string.
            if (string.IsNullOrWhiteSpace(description.FeatureVersion))
            {
                description.FeatureVersion = "";
            }
            return description;
        }
    }

}
