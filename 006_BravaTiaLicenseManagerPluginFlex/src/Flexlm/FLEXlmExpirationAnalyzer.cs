/*
 * Extracts expiration data from lmstat text read line by line and attaches it to the features
 * already in the analysis result. GetFlexLMLineType classifies each line. The title line sets the
 * column layout through GetFieldsHeaders. Once a warning line, a title line and an underline line
 * have all been seen, every later plain line is read as a fixed-width row. Each row is cut into
 * five fields by ReadFieldValue and handed to AttachExpirationVendor. That method finds the
 * matching features, records their vendor in the shared ParamsCache.FeatureVendor map and merges
 * the expiration through AddExpiration.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;


namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class FLEXlmExpirationAnalyzer
    {
        /// <summary>
        /// Title texts that GetFieldsHeaders looks for in the title line and that ReadFieldValue
        /// uses to pick a column by name.
        /// </summary>
        public class EXPIRATION_HEADERS
        {
            public const string TITLE_OF_FEATURE = "Feature";
            public const string TITLE_OF_VERSION = "Version";
            public const string TITLE_OF_TOTAL = "#licenses";
            public const string TITLE_OF_VENDOR = "Vendor";
            public const string TITLE_OF_EXPIRATION = "Expires";
        }

        /// <summary>
        /// One column of the expiration table: its title, its character offset in the title line
        /// and its width in characters.
        /// </summary>
        public class HeaderItem
        {
            /// <summary>
            /// Width marker for the right-most column, meaning the field runs to the end of the
            /// row.
            /// </summary>
            public const int EOL = -2;
            public string Name;
            public int StartIndex;
            public int Length;
        }

        /// <summary>
        /// Orders columns by their position in the title line; offsets come from IndexOf and are
        /// never negative, so the subtraction cannot overflow.
        /// </summary>
        private class HeaderStartIndexComparer : IComparer<HeaderItem>
        {
            public int Compare(HeaderItem x, HeaderItem y)
            {
                return x.StartIndex - y.StartIndex;
            }
        }

        /// <summary>
        /// Holds the feature-to-vendor map that AttachExpirationVendor writes into for every
        /// matched feature.
        /// </summary>
        private IParamsCache ParamsCache { get; set; }
        public FLEXlmExpirationAnalyzer(IParamsCache paramsCache)
        {
            this.ParamsCache = paramsCache;
        }
        
        /// <summary>
        /// The three flags are set once and never cleared, so every plain line after the table
        /// start is parsed as a row. A later title line replaces the column layout.
        /// </summary>
        public void Analyze(StreamReader sr, ILicenseManagerAnalysis srv)
        {
            String line;
            bool isJustBeforeExpiration = false;
            bool isFoundExpirationTitle = false;
            bool isFoundUnderlineLine = false;
            List<HeaderItem> headers = new List<HeaderItem>();
            while ((line = sr.ReadLine()) != null)
            {
                FlexLMLineType flexLMLineType = this.GetFlexLMLineType(line);
                if (flexLMLineType == FlexLMLineType.ExpirationWarning)
                {
                    isJustBeforeExpiration = true;
                }
                else if (flexLMLineType == FlexLMLineType.ExpirationTitle)
                {
                    isFoundExpirationTitle = true;
                    headers = this.GetFieldsHeaders(line);
                }
                else if (flexLMLineType == FlexLMLineType.ExpirationUnderLine)
                {
                    isFoundUnderlineLine = true;
                }
                else if (flexLMLineType == FlexLMLineType.Other)
                {
                    // All five titles must have been found in the title line; with fewer columns
                    // no row is parsed, because ReadFieldValue would fail to find a missing
                    // column.
                    if (isJustBeforeExpiration && isFoundExpirationTitle && isFoundUnderlineLine && headers != null && headers.Count == 5)
                    {
                        this.ParseExpirationRow(srv, line, headers);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the row length, reads the five fields, normalises the count and the date, then
        /// passes the values on for matching against the analysis features.
        /// </summary>
        private void ParseExpirationRow(ILicenseManagerAnalysis srv, String outputLine, List<HeaderItem> headers)
        {
            // The last column's width is EOL (-2), so this is its start minus 2. For example, if
            // the last column starts at 60, the trimmed row must be longer than 58 characters.
            int actOfExpLength = headers.Last().StartIndex + headers.Last().Length;
            if ((outputLine.Trim().Length > actOfExpLength))
            {
                string strFeatureName = ReadFieldValue(headers, EXPIRATION_HEADERS.TITLE_OF_FEATURE, outputLine);
                string strFeatureVersion = ReadFieldValue(headers, EXPIRATION_HEADERS.TITLE_OF_VERSION, outputLine);
                string strTotalCount = ReadFieldValue(headers, EXPIRATION_HEADERS.TITLE_OF_TOTAL, outputLine);
                string strExpirationDate = ReadFieldValue(headers, EXPIRATION_HEADERS.TITLE_OF_EXPIRATION, outputLine);
                string strVendor = ReadFieldValue(headers, EXPIRATION_HEADERS.TITLE_OF_VENDOR, outputLine);
                // Uncounted licenses (2147483647 or 0) are stored as -99
                if ((strTotalCount == "2147483647") || (strTotalCount == "0"))
                    strTotalCount = Convert.ToString(-99);
                DateTime expDate = FLEXlmTools.CalculateDate(strExpirationDate, PluginLogger.Instance());

                // Make sure we are aligned to UTC
                expDate = PluginTools.FixExpirationDate(expDate);
				PluginLogger.Instance().Info($"Feature: {strFeatureName}, Version: {strFeatureVersion}, Num: {strTotalCount}, Expires: {expDate}, Vendor: {strVendor}");
                // The count is passed on as text and converted to a number only in AddExpiration.
                AttachExpirationVendor(strFeatureName, expDate, strVendor, strFeatureVersion, strTotalCount, srv);
            }
            else
            {
                // Rows that are too short are logged and skipped.
                PluginLogger.Instance().Error($"Output line:{outputLine} is illigal. line length: {outputLine.Trim().Length} is less then header length:{actOfExpLength}");
            }
        }

        /// <summary>
        /// Cuts the named column out of a row using the offsets from GetFieldsHeaders. For example,
        /// Version at offset 23 with width 9 yields the trimmed characters 23 to 31. A row shorter
        /// than the column's end is logged and an empty string is returned.
        /// </summary>
        public string ReadFieldValue(List<HeaderItem> headers, string headerName, string outputLine)
        {
            string str = String.Empty;
            // Single throws if no column, or more than one, has this name.
            HeaderItem h = headers.Where(header => header.Name.Equals(headerName)).Single();
            if ((h.StartIndex + h.Length) > (outputLine.Length))
            {
                PluginLogger.Instance().Error("Output line:" + outputLine + " is not formatted according to the fileds header column structure");
            }
            else
            {
                // The last column has no fixed width, so everything from its start to the end of
                // the row is taken.
                if (h.Length == HeaderItem.EOL)
                { 
                        str = outputLine.Substring(h.StartIndex).Trim();

                }
                else
                {
                    str = outputLine.Substring(h.StartIndex, h.Length).Trim();

                }
            }
            return str;
        }

        /// <summary>
        /// Finds where each title starts in the title line and derives column widths from the gaps
        /// between them. For example, Feature at 0 and Version at 23 give Feature a width of 23.
        /// Titles that are not found are left out, so the list can have fewer than five entries.
        /// </summary>
        public List<HeaderItem> GetFieldsHeaders(string outputLine)
        {
            List<HeaderItem> headers = new List<HeaderItem>();
            int index = -1;
            // IndexOf returns the first occurrence, so each title is expected to appear only once
            // in the line.
            if ((index = outputLine.IndexOf(EXPIRATION_HEADERS.TITLE_OF_FEATURE)) > -1)
            {
                headers.Add(new HeaderItem() { Name = EXPIRATION_HEADERS.TITLE_OF_FEATURE, StartIndex = index });
            }

            if ((index = outputLine.IndexOf(EXPIRATION_HEADERS.TITLE_OF_VERSION)) > -1)
            {
                headers.Add(new HeaderItem() { Name = EXPIRATION_HEADERS.TITLE_OF_VERSION, StartIndex = index});
            }

            if ((index = outputLine.IndexOf(EXPIRATION_HEADERS.TITLE_OF_TOTAL)) > -1)
            {
                headers.Add(new HeaderItem() { Name = EXPIRATION_HEADERS.TITLE_OF_TOTAL, StartIndex = index });
            }

            if ((index = outputLine.IndexOf(EXPIRATION_HEADERS.TITLE_OF_EXPIRATION)) > -1)
            {
                headers.Add(new HeaderItem() { Name = EXPIRATION_HEADERS.TITLE_OF_EXPIRATION, StartIndex = index });
            }

            if ((index = outputLine.IndexOf(EXPIRATION_HEADERS.TITLE_OF_VENDOR)) > -1)
            {
                headers.Add(new HeaderItem() { Name = EXPIRATION_HEADERS.TITLE_OF_VENDOR, StartIndex = index });
            }

            HeaderStartIndexComparer comparer = new HeaderStartIndexComparer();
            // The titles were added in a fixed order, not in their order in the line; widths are
            // only correct after sorting by position.
            headers.Sort(comparer);
            for (int i = 0; i < headers.Count; i++)
            {
                if (i == headers.Count - 1)
                {
                    headers[i].Length = HeaderItem.EOL;
                }
                else
                {
                    headers[i].Length = headers[i + 1].StartIndex - headers[i].StartIndex;
                }
            }
            return headers;
        }

        /// <summary>
        /// Decides whether a line is the warning, the table title, the underline or anything else.
        /// The warning test runs first and uses the raw text; the other two tests use a copy with
        /// all whitespace removed.
        /// </summary>
        private FlexLMLineType GetFlexLMLineType(string outputLine)
        {
            string strAll = Regex.Replace(outputLine, @"\s+", "");
            FlexLMLineType ret = FlexLMLineType.Other;
            // For expiration information.
            // In some version of flexlm, the expiration details command option 'lmstat -a' will generate following warning info and lmstat don't know
            //   whether the way computes expriation info is the performance way or not.  
            //   "|Empty|lmstat - a is recommended instead.It is a faster, table - based output format (multiple licenses per line)"
            if (outputLine.IndexOf("lmstat -a is recommended instead") > -1)
            {
                ret = FlexLMLineType.ExpirationWarning;
            }
            else if (strAll.StartsWith("FeatureVersion#licenses"))
            {
                ret = FlexLMLineType.ExpirationTitle;
            }
            else if (strAll.StartsWith("______________________"))
            {
                ret = FlexLMLineType.ExpirationUnderLine;
            }
            else
            {
                ret = FlexLMLineType.Other;
            }

            return ret;
        }

        /// <summary>
        /// Walks the features from last to first and matches them by name, case-insensitively. From
        /// server version 11.9 on, the vendor must also match, and only the first match gets the
        /// expiration. Before that, every feature with a matching name gets the vendor and the
        /// expiration. Nothing happens when srv has no features.
        /// </summary>
        public void AttachExpirationVendor(String featureName, DateTime expDate, String vendor, string version, string quantity, ILicenseManagerAnalysis srv)
        {
            if (srv != null && srv.Features != null && srv.Features.Count > 0)
            {
                bool isLongFeatureName = false;
                // Names of 23 or more characters are matched as a prefix of the stored feature
                // name rather than in full.
                if (featureName.Length >= 23)
                    isLongFeatureName = true;
                bool isFindVendor = false;
                // A missing server version counts as older than 11.9.
                bool isSupportingFeatureVersion = (srv.Header.Version != null) && (srv.Header.Version >= new Version(11, 9));
                for (int iFeatureIndex = srv.Features.Count - 1; iFeatureIndex >= 0; iFeatureIndex--)
                {
                    ILicenseManagerFeature feature = srv.Features[iFeatureIndex];

                    if (isSupportingFeatureVersion)
                    {
                        if (this.SameFeatureName(feature.Name, featureName, isLongFeatureName) && (feature.Vendor == vendor))
                        {
                            isFindVendor = true;
                            // Records or overwrites the vendor for this feature name in the shared
                            // map.
                            if (!ParamsCache.FeatureVendor.ContainsKey(feature.Name))
                                ParamsCache.FeatureVendor.Add(feature.Name, vendor);
                            else
                                ParamsCache.FeatureVendor[feature.Name] = feature.Vendor;
                            if (feature.ExpirationDates == null) feature.ExpirationDates = new List<IExpirationDate>();
                            AddExpiration(expDate, version, quantity, feature);
							break;
                        }
                    }
                    else if (this.SameFeatureName(feature.Name, featureName, isLongFeatureName))
                    {
                        isFindVendor = true;
                        feature.Vendor = vendor;
                        // The helper may return a different object. The replacement is appended at
                        // the end of the list, which lies past the current index of this backward
                        // loop, so it is not visited again.
                        ILicenseManagerFeature newFeature = FLEXlmLicenseAnalyzer.CreateOrUpdateLicenseManagerFeature(vendor, feature);
                        if (newFeature != feature)
                        {
                            srv.Features.RemoveAt(iFeatureIndex);
                            srv.Features.Add(newFeature);
                            feature = newFeature;
                        }
                        if (!ParamsCache.FeatureVendor.ContainsKey(feature.Name))
                            ParamsCache.FeatureVendor.Add(feature.Name, vendor);
                        else
                            ParamsCache.FeatureVendor[feature.Name] = feature.Vendor;
                        if (feature.ExpirationDates == null) feature.ExpirationDates = new List<IExpirationDate>();
                        AddExpiration(expDate, version, quantity, feature);
                    }

                }
                // Logged when no feature matched the name (and vendor, in the version path).
                if (!isFindVendor)
                {
                    PluginLogger.Instance().Error(String.Format("Can't find vendor for feature: {0}", featureName));
                }

            }
        }



        /// <summary>
        /// Adds one expiration to a feature, or merges it into an existing entry that the key
        /// comparer treats as the same. Convert.ToInt32 throws on non-numeric text, including an
        /// empty field.
        /// </summary>
        public void AddExpiration(DateTime expDate, string version, string quantity, ILicenseManagerFeature lic)
        {
            FeatureExpirationDate newexp = new FeatureExpirationDate()
            {
                ExpirationDate = expDate,
                Quantity = Convert.ToInt32(quantity)
            };

            FeatureExpirationKeyComparer key = new FeatureExpirationKeyComparer();
            if (lic.ExpirationDates.Contains(newexp, key))
            {
                IExpirationDate oldexp = lic.ExpirationDates.Where(ex => key.Equals(ex, newexp)).Single();
                // -99 marks an uncounted license and absorbs any other count: 5 merged with -99
                // gives -99, while 5 merged with 3 gives 8.
                if ((oldexp.Quantity == -99) || (newexp.Quantity == -99))
                {
                    oldexp.Quantity = -99;
                }
                else
                {
                    oldexp.Quantity = oldexp.Quantity + newexp.Quantity;
                }
            }
            else
            {
                lic.ExpirationDates.Add(newexp);
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison; in prefix mode, "ABC" matches a stored name
        /// "abcdef".
        /// </summary>
        private bool SameFeatureName(string srvFeatureName, string featureName, bool longFeatureName)
        {
            if (longFeatureName)
            {
                PluginLogger.Instance().Debug($"Long feature name: {featureName}");
                return srvFeatureName.StartsWith(featureName, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return srvFeatureName.Equals(featureName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
