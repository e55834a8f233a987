/*
 * Turns saved feature-usage HTML into license features. ParseFeatures splits the text into pages
 * and uses ConvertToHtmlNodeList to collect each page's rows. GetFeature reads name, version,
 * counts and expiration from fixed cell positions in each row, and ParseExpirationDate converts
 * the expiration cell. Features that compare equal under LicenseManagerFeatureKey are then merged
 * into the first of their group, and the rest are removed from the returned list.
 */
namespace BravaTia.LicenseManager.Plugin.Nvidia.HTMLResponse
{
    using HtmlAgilityPack;
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.Shared.Public;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.Globalization;
    using System.Linq;
    using System.Net;

    /// <summary>
    /// Parses the feature-usage part of the saved output. It is made of one or more HTML pages
    /// joined by FeatureUsageResponseSeparator, and each page contributes one feature per table
    /// row.
    /// </summary>
    public class FeatureUsageResponse
    {
        internal static readonly string SectionSeparator = "************************* FEATURE USAGE PAGE *************************";
        public static string FeatureUsageResponseSeparator = Environment.NewLine + SectionSeparator + Environment.NewLine;

        public List<ILicenseManagerFeature> ParseFeatures(string featuresOutput)
        {
            List<List<HtmlNode>> featuresDescriptions = null;

            // The split token includes the newlines on both sides of the banner.
            // RemoveEmptyEntries drops blank pieces, so input that is empty or holds only
            // separators yields no pages.
            string[] featuresOutputArray = featuresOutput.Split(new string[] { FeatureUsageResponseSeparator }, StringSplitOptions.RemoveEmptyEntries);

            // Split never returns null, so only the zero-length case can reach this branch.
            // Callers get null rather than an empty list here.
            if (featuresOutputArray == null || featuresOutputArray.Length == 0)
            {
                PluginLogger.Instance().ErrorFormat("Error parsing feature usage list. Missing part of the information:\r\n{0}", featuresOutput);
                return null;
            }

            featuresDescriptions = new List<List<HtmlNode>>();

            foreach (string featureString in featuresOutputArray)
            {
                List<HtmlNode> htmlNodes = ConvertToHtmlNodeList(featureString);
                featuresDescriptions.Add(htmlNodes);
            }

            // Export all features
            List<ILicenseManagerFeature> features = new List<ILicenseManagerFeature>();
            // Pages are flattened in order, one feature per row, so features from later pages
            // follow those from earlier ones.
            foreach (var featureDescriptions in featuresDescriptions)
            {
                foreach (var feature in featureDescriptions)
                {
                    ILicenseManagerFeature f = GetFeature(feature);
                    features.Add(f);
                }
            }

            // Merge "duplicate" features
            LicenseManagerFeatureKey lMFeatureEqualityComparer = new LicenseManagerFeatureKey();
            // GroupBy collects all groups before yielding the first one. Removing duplicates from
            // features inside this loop therefore does not disturb the groups being walked.
            foreach (var currChunkFeatures in features.GroupBy(f => f, lMFeatureEqualityComparer))
            {
                // The first feature in each group, in list order, stays in the list and absorbs
                // the others.
                var first_feature = currChunkFeatures.First();

                if (currChunkFeatures.Count() > 1)
                {

                    PluginLogger.Instance().InfoFormat("Plugin returned {0} features with the same key {1}.", currChunkFeatures.Count(), first_feature.GetKeyString());

                    foreach (var otherFeature in currChunkFeatures.Skip(1))
                    {
                        first_feature.Merge(otherFeature);

                        // Each merged duplicate must come out of the list. If one cannot be
                        // removed, the whole parse is aborted instead of returning a list that
                        // still holds duplicates.
                        if (!features.Remove(otherFeature))
                        {
                            PluginLogger.Instance().ErrorFormat("Failed to remove duplicate feature from serverAnalysis. Feature:{0} ", otherFeature.Name);
                            throw new Exception("Failed validating uniquesness of features in Analysis.");
                        }
                    }
                }
            }

            return features;
        }

        private List<HtmlNode> ConvertToHtmlNodeList(string htmlResponse)
        {
            // Entities are decoded before parsing, so cell text such as "&nbsp;" arrives as plain
            // characters. SeparatorChars is then used to trim it.
            string decoded = WebUtility.HtmlDecode(htmlResponse);

            HtmlAgilityPack.HtmlDocument Doc = new HtmlAgilityPack.HtmlDocument();
            Doc.LoadHtml(decoded);

            // The class test is a substring match, so any class value containing that text
            // qualifies, not only an exact class name. A page with no such rows contributes no
            // features.
            List<HtmlNode> lstOfNodes = Doc.DocumentNode.Descendants()
                                         .Where(x => x.Attributes["class"] != null && x.Attributes["class"].Value.Contains("TRTableBorderBottom"))
                                         .ToList(); // fill all your nodes here

            return lstOfNodes;
        }

        /// <summary>
        /// Cells are read from the row's child nodes at odd positions 1, 3, 5, 7 and 9. The row
        /// must keep that layout, and a row with fewer children fails on the index.
        /// </summary>
        private ILicenseManagerFeature GetFeature(HtmlNode node)
        {
            ILicenseManagerFeature feature = new LicenseManagerFeature();

            // Name
            feature.Name = node.ChildNodes[1].InnerText.Trim(NvidiaLMAnalyzerLogic.SeparatorChars);

            // Vendor
            feature.Vendor = NvidiaLMAnalyzerLogic.VendorName;

            // Version
            feature.Version = node.ChildNodes[3].InnerText.Trim(NvidiaLMAnalyzerLogic.SeparatorChars);

            // Quantity
            int value;
            // A cell that does not parse leaves value at 0, so Quantity becomes 0 rather than an
            // error.
            int.TryParse(node.ChildNodes[5].InnerText.Trim(NvidiaLMAnalyzerLogic.SeparatorChars), out value);
            feature.Quantity = value;

            // Amount of client that connected
            int.TryParse(node.ChildNodes[7].InnerText.Trim(NvidiaLMAnalyzerLogic.SeparatorChars), out value);
            // value is overwritten by the second TryParse and is 0 if that cell fails to parse.
            // For example, Quantity 10 and a cell reading 3 give 7 in use. A failed parse gives
            // in-use equal to Quantity.
            feature.NumberOfLicensesInUse = feature.Quantity - value;

            // Expiration date
            string expirationDate = node.ChildNodes[9].InnerText.Trim(NvidiaLMAnalyzerLogic.SeparatorChars);    // Date format Example: 2018-02-17
            // With an empty cell, ExpirationDates is not assigned here and keeps whatever the new
            // feature started with.
            if (!string.IsNullOrEmpty(expirationDate)) // Expiration is optional
            {
                DateTime expirationDateTime = ParseExpirationDate(expirationDate);

                IExpirationDate expiration = null;

                // The whole Quantity is put under this single expiration entry.
                expiration = new FeatureExpirationDate()
                {
                    Quantity = feature.Quantity,
                    ExpirationDate = expirationDateTime
                };
                feature.ExpirationDates = new List<IExpirationDate>()
                {
                    expiration
                };
            }

            // ExpirationDates may be null or empty when the cell was blank, so it is checked
            // before indexing into it.
            string expirationText = feature.ExpirationDates != null && feature.ExpirationDates.Count > 0 && feature.ExpirationDates[0] != null
                ? feature.ExpirationDates[0].ToString()
                : string.Empty;
            PluginLogger.Instance().InfoFormat("New feature Name: {0} Vendor: {1}, Version: {2}, {3}", feature.Name, feature.Vendor, feature.Version, expirationText);

            return feature;
        }

        private DateTime ParseExpirationDate(string dateStr)
        {
            // This is the fallback result. Any exception below is logged, and the method returns
            // whatever value was assigned last, starting from this minimum.
            DateTime expirationDateTime = (DateTime)SqlDateTime.MinValue;
            IFormatProvider provider = CultureInfo.InvariantCulture;

            try
            {
                // Remove surrounding whitespace
                dateStr = dateStr.Trim();
                // Check on permanent licenses
                if (dateStr.Equals("permanent", StringComparison.OrdinalIgnoreCase))
                {
                    expirationDateTime = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                }
                else
                {
                    // The second format also accepts a single-digit day. Only these two shapes
                    // parse, and anything else throws into the catch.
                    string[] parseFormats = new string[] { "yyyy-MM-dd", "yyyy-MM-d" };
                    expirationDateTime = DateTime.ParseExact(dateStr, parseFormats, provider, DateTimeStyles.None);
                }
                // The permanent constant also goes through FixExpirationDate. If that call throws,
                // the unadjusted value assigned just before it is returned.
                expirationDateTime = PluginTools.FixExpirationDate(expirationDateTime);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error parsing expiration date " + dateStr, ex);
            }

            return expirationDateTime;
        }
    }

}
