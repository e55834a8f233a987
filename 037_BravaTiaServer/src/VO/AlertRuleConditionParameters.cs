/*
 * Holds an alert rule's condition settings in working form and renders them as a readable summary.
 * The filters are lists of servers, vendors, users, license types and FeatureVendorServer entries.
 * Alongside them sit conditional parameters, two match settings, a boolean flag and an additional
 * key. The second constructor builds an instance from AlertRuleConditionParametersSerializable,
 * whose own constructor does the reverse, so the pair moves a rule between XML form and working
 * form. ToString writes the filters as paragraphs and tables through the General builder.
 */
using SeltaNo.Shared;
using SeltaNo.Shared.Html;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BravaTia.Server.VO
{
    public class AlertRuleConditionParameters
    {
        /// <summary>
        /// Each entry has a server, vendor, feature, version, additional key and a nullable license
        /// type. An empty server or vendor, or the version AllVersions, is displayed as [All].
        /// </summary>
        public List<FeatureVendorServer> Features { get; set; }
        public List<string> Users { get; set; }
        public List<ConditionalParameter> ConditionalParams { get; set; }
        public List<string> Servers { get; set; }
        public List<string> Vendors { get; set; }
        public List<LicenseTypes> LicenseTypes { get; set; }
        public string AdditionalKey { get; set; }
        public AlertRuleConditionMatch ConditionMatch { get; set; }
        public AlertRuleConditionMatch ConditionMatch2 { get; set; }
        public bool BooleanCondition { get; set; }

        /// <summary>
        /// Writes up to six sections in fixed order: servers, vendors, features, license types,
        /// additional key, users. Each section appears only when its value is non-empty, and the
        /// method returns the builder's accumulated text. ConditionalParams, both match settings
        /// and BooleanCondition are never rendered. For example, with only Servers set to a and b,
        /// the output is the Servers heading, a line break and a one-column table with rows a and
        /// b.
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

                // The features table is the only one built with AddTable(true) and the only one
                // with a header row, declared between StartHead and EndHead before the body
                // starts.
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
                            // A null or empty server or vendor shows as [All]; the feature name is
                            // written as is.
                            row.AddCell(!string.IsNullOrEmpty(feature.Server) ? feature.Server : "[All]");
                            row.AddCell(!string.IsNullOrEmpty(feature.Vendor) ? feature.Vendor : "[All]");
                            row.AddCell(feature.Feature);
                            // Only the exact string AllVersions maps to [All]; a null or empty
                            // version passes through unchanged.
                            row.AddCell(feature.Version != "AllVersions" ? feature.Version : "[All]");
                            // A license type with no value gives an empty cell, because ToString
                            // on an empty nullable returns an empty string.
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
                // string.Join writes each enum value by name, separated by a comma and a space, in
                // one paragraph rather than a table.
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

        public AlertRuleConditionParameters()
        {
        }

        /// <summary>
        /// Lists of servers, vendors, license types and users are assigned by reference, so both
        /// objects share them. Features and conditional parameters are rebuilt as new lists. A null
        /// argument throws.
        /// </summary>
        public AlertRuleConditionParameters(AlertRuleConditionParametersSerializable serializable)
        {
            Servers = serializable.Servers;
            Vendors = serializable.Vendors;
            LicenseTypes = serializable.LicenseTypes;
            AdditionalKey = serializable.AdditionalKey;
            ConditionMatch = serializable.ConditionMatch;
            ConditionMatch2 = serializable.ConditionMatch2;
            BooleanCondition = serializable.BooleanCondition;
            // A null Features list stays null rather than becoming empty; users and conditional
            // parameters behave the same way.
            if (serializable.Features != null)
            {
                Features = new List<FeatureVendorServer>();
                foreach (var feature in serializable.Features)
                {
                    var f = new FeatureVendorServer();
                    f.Feature = feature.Feature;
                    f.Version = feature.Version;
                    f.Server = feature.Server;
                    f.Vendor = feature.Vendor;
                    f.AdditionalKey = feature.AdditionalKey;
                    // Empty or missing text means no license type. Any other text is parsed as a
                    // LicenseTypes name ignoring case, and a name matching no member throws. A
                    // type with no value arrives from the reverse constructor as an empty string
                    // and comes back here as null.
                    if (string.IsNullOrEmpty(feature.LicenseType))
                        f.LicenseType = null;
                    else
                        f.LicenseType = (LicenseTypes)System.Enum.Parse(typeof(LicenseTypes), feature.LicenseType, true);
                    Features.Add(f);
                }
            }
            if (serializable.Users != null)
            {
                Users = serializable.Users;
            }
            if (serializable.ConditionalParams != null)
            {
                ConditionalParams = new List<ConditionalParameter>();
                foreach (var param in serializable.ConditionalParams)
                {
                    ConditionalParams.Add(new ConditionalParameter 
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
