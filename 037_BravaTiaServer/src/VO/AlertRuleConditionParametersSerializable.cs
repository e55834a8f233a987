/*
 * Holds an alert rule's condition settings in XML form under a PARAMS root. Its constructor copies
 * from AlertRuleConditionParameters, turning each feature's nullable license type into text. It
 * also rebuilds features and conditional parameters as serializable items.
 * AlertRuleConditionParameters has a constructor that reads this form back. ToString renders the
 * same sections in the same order as the working form, so a summary can be produced from either
 * side.
 */
using SeltaNo.Shared;
using SeltaNo.Shared.Html;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// used for serialization
    /// </summary>
    [Serializable]
    [XmlRoot("PARAMS")]
    public class AlertRuleConditionParametersSerializable
    {
            /// <summary>
            /// XmlElement on a list writes each item as its own repeated SERVER element with no
            /// wrapping element. The other lists follow the same pattern under their own names.
            /// </summary>
            [XmlElement("SERVER")]
            public List<string> Servers { get; set; }
            [XmlElement("VENDOR")]
            public List<string> Vendors { get; set; }
            /// <summary>
            /// Each feature becomes a FEATURE element whose values are written as attributes.
            /// </summary>
            [XmlElement("FEATURE")]
            public List<FeatureVendorServerSerializable> Features { get; set; }
            /// <summary>
            /// XmlSerializer writes each enum value under its name.
            /// </summary>
            [XmlElement("LICENSE_TYPE")]
            public List<LicenseTypes> LicenseTypes { get; set; }
            [XmlElement("ADDITIONAL_KEY")]
            public string AdditionalKey { get; set; }
            [XmlElement("USER")]
            public List<string> Users { get; set; }
            [XmlElement("COND_PARAM")]
            public List<ConditionalParameterSerializable> ConditionalParams { get; set; }
            /// <summary>
            /// The two match settings and the flag are single elements; ToString does not show
            /// them.
            /// </summary>
            [XmlElement("MATCH")]
            public AlertRuleConditionMatch ConditionMatch { get; set; }

            [XmlElement("MATCH2")]
            public AlertRuleConditionMatch ConditionMatch2 { get; set; }
            [XmlElement("BOOL")]
            public bool BooleanCondition { get; set; }

        /// <summary>
        /// Sections appear in the order servers, vendors, features, license types, additional key,
        /// users, each only when non-empty. Conditional parameters, the match settings and the flag
        /// are left out. The license type column shows the stored text rather than an enum.
        /// </summary>
        public override string ToString()
        {
            var generalBuilder = new General();

            if (!Servers.IsNullOrEmpty())
            {
                generalBuilder.AppendParagraphText("Servers :");
                generalBuilder.AppendLineBreak();

                using (var table = generalBuilder.AddTable())
                {
                    table.StartBody();
                    foreach (var item in Servers)
                    {
                        using (var row = table.AddRow())
                        {
                            row.AddCell(item);
                        }
                    }
                    table.EndBody();
                }
            }
            if (!Vendors.IsNullOrEmpty())
            {
                generalBuilder.AppendParagraphText("Vendors :");
                generalBuilder.AppendLineBreak();

                using (var table = generalBuilder.AddTable())
                {
                    table.StartBody();
                    foreach (var item in Vendors)
                    {
                        using (var row = table.AddRow())
                        {
                            row.AddCell(item);
                        }
                    }
                    table.EndBody();
                }
            }

            if (!Features.IsNullOrEmpty())
            {
                generalBuilder.AppendParagraphText("Features :");
                generalBuilder.AppendLineBreak();

                using (var table = generalBuilder.AddTable(true))
                {
                    table.StartHead();
                    using (var row = table.AddHeaderRow())
                    {
                        row.AddCell("Server");
                        row.AddCell("Vendor");
                        row.AddCell("Feature");
                        row.AddCell("Version");
                        row.AddCell("License Type");
                    }
                    table.EndHead();

                    table.StartBody();
                    foreach (var feature in Features)
                    {
                        using (var row = table.AddRow())
                        {
                            // An empty server or vendor shows as [All], as does a version of
                            // exactly AllVersions.
                            row.AddCell(!string.IsNullOrEmpty(feature.Server) ? feature.Server : "[All]");
                            row.AddCell(!string.IsNullOrEmpty(feature.Vendor) ? feature.Vendor : "[All]");
                            row.AddCell(feature.Feature);
                            row.AddCell(feature.Version != "AllVersions" ? feature.Version : "[All]");
                            row.AddCell(feature.LicenseType.ToString());
                        }
                    }
                    table.EndBody();
                }
            }

            if (!LicenseTypes.IsNullOrEmpty())
            {
                generalBuilder.AppendParagraphText("License Types :");
                generalBuilder.AppendLineBreak();
                // Joins the enum names with a comma and a space into one paragraph.
                generalBuilder.AppendParagraphText(string.Join(", ", LicenseTypes));
                generalBuilder.AppendLineBreak();
            }
            if (!string.IsNullOrWhiteSpace(AdditionalKey))
            {
                generalBuilder.AppendParagraphText("Additional Key :");
                generalBuilder.AppendLineBreak();
                generalBuilder.AppendParagraphText(AdditionalKey);
                generalBuilder.AppendLineBreak();
            }
            if (!Users.IsNullOrEmpty())
            {
                generalBuilder.AppendParagraphText("Users :");

                using (var table = generalBuilder.AddTable())
                {
                    table.StartBody();
                    foreach (var user in Users)
                    {
                        using (var row = table.AddRow())
                        {
                            row.AddCell(user);
                        }
                    }
                    table.EndBody();
                }
            }

            return generalBuilder.GetBuilder().ToString();
        }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create the object before it
        /// fills the members.
        /// </summary>
        public AlertRuleConditionParametersSerializable()
        {
        }

        /// <summary>
        /// Servers, vendors, license types and users are shared by reference with the source.
        /// Features and conditional parameters are rebuilt only when non-null; otherwise they stay
        /// null and write no elements. A null argument throws.
        /// </summary>
        public AlertRuleConditionParametersSerializable(AlertRuleConditionParameters parameters)
        {
            Servers = parameters.Servers;
            Vendors = parameters.Vendors;
            LicenseTypes = parameters.LicenseTypes;
            AdditionalKey = parameters.AdditionalKey;
            ConditionMatch = parameters.ConditionMatch;
            ConditionMatch2 = parameters.ConditionMatch2;
            BooleanCondition = parameters.BooleanCondition;

            if (parameters.Features != null)
            {
                Features = new List<FeatureVendorServerSerializable>();
                foreach (var feature in parameters.Features)
                {
                    // A license type with no value becomes an empty string, because ToString on an
                    // empty nullable returns empty; the reverse constructor reads that back as
                    // null. A set value becomes its enum name.
                    Features.Add(new FeatureVendorServerSerializable
                    {
                        Feature = feature.Feature, 
                        Server = feature.Server, 
                        Vendor = feature.Vendor, 
                        Version = feature.Version,
                        LicenseType = feature.LicenseType.ToString(),
                        AdditionalKey = feature.AdditionalKey
                    });
                }
            }

            // Assigned even when null, which leaves Users null just as the source had it.
            Users = parameters.Users;

            if (parameters.ConditionalParams != null)
            {
                ConditionalParams = new List<ConditionalParameterSerializable>();
                foreach (var param in parameters.ConditionalParams)
                {
                    // Name, operator and level are copied unchanged and end up as attributes.
                    ConditionalParams.Add(new ConditionalParameterSerializable
                    {
                        Name = param.Name,
                        Operator = param.Operator,
                        Level = param.Level
                    });
                }
            }

        }
    }
}
