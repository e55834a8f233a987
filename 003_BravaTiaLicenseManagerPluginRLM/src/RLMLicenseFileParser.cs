/*
 * Turns the text of RLM license files into license objects and then pools those licenses into
 * features. ReadMultiple passes each file's text to Read, which cuts it into blocks that each
 * start at a FEATURE or LICENSE line. ParseLicenseBlock reads a block's fixed leading fields and
 * then its keyword=value options, using ProcessDoubleQuoteAndGetWholeString to recover quoted
 * values that contain spaces. GroupLicensesToLicensePools then merges licenses that share a
 * pooling key into one feature holding every member's procurements. Errors while reading and
 * parsing are logged and swallowed, so callers get whatever could be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using System.IO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    /// <summary>
    /// Holds no state besides the readonly keyword prefixes at the end of the class.
    /// </summary>
    class RLMLicenseFileParser : ILicenseFileParser
    {
        #region ILicenseFileParser Members

        /// <summary>
        /// Collects licenses from every non-empty file text, in list order. A null or empty list,
        /// or an empty text, is logged and adds nothing, so the result can be an empty list. Null
        /// comes back only when an exception reaches the catch below.
        /// </summary>
        public IList<ILicense> ReadMultiple(List<string> fileContents)
        {
            List<RLMLicense> licenses = new List<RLMLicense>();

            try
            {
                if (fileContents != null && fileContents.Count > 0)
                {
                    foreach (var text in fileContents)
                    {
                        if (!String.IsNullOrEmpty(text))
                        {
                            List<RLMLicense> result = null;

                            // The text is encoded to UTF-8 bytes and wrapped in a StreamReader so
                            // that Read can pull it line by line with ReadLine.
                            using (MemoryStream contentStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)))
                            {
                                using (StreamReader sr = new StreamReader(contentStream))
                                {
                                    result = Read(sr);
                                }
                            }

                            // Read returns an empty list rather than null when it fails, so a file
                            // that could not be read simply adds no licenses.
                            if (result != null && result.Count > 0)
                            {
                                licenses.AddRange(result);
                            }
                        }
                        else
                        {
                            PluginLogger.Instance().Error("License text is empty");
                        }
                    }
                }
                else
                {
                    PluginLogger.Instance().Error("Can't find license files");
                }

                return licenses.Cast<ILicense>().ToList();
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Reads one file. Lines before the first FEATURE or LICENSE line are skipped. From there,
        /// each block is that line plus every following line up to the next FEATURE or LICENSE
        /// line, joined with line breaks. Any exception is logged and the licenses gathered so far
        /// are returned, and this includes the one thrown for a file without such a line.
        /// </summary>
        private List<RLMLicense> Read(StreamReader licenseStream)
        {
            var licenses = new List<RLMLicense>();
            // Starts at 0 for each file and advances only for blocks that produce a license, so
            // skipped token licenses leave no gaps. DoPoolingByRLMSpec orders licenses by this
            // number.
            int order = 0;

            try
            {
                string licenseBlock = licenseStream.ReadLine();
                // The test trims the line and ignores case, so a line such as "  feature ..." also
                // opens a block.
                while (licenseBlock != null && !licenseBlock.Trim().StartsWith("FEATURE", StringComparison.OrdinalIgnoreCase) && !licenseBlock.Trim().StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase))
                {
                    licenseBlock = licenseStream.ReadLine();
                }

                if (licenseBlock == null)
                {
                    PluginLogger.Instance().Error(String.Format("Wrong license file - no licenses"));
                    // Jumps to the catch below, which logs again and returns the empty list.
                    throw new Exception();
                }

                do
                {
                    // licenseBlock holds the opening line here. The inner loop then reads ahead,
                    // and the line that stops it becomes the opening line of the next pass.
                    var uniteLicenseBlockLines = new StringBuilder(licenseBlock);
                    licenseBlock = licenseStream.ReadLine();

                    while (licenseBlock != null && !licenseBlock.Trim().StartsWith("FEATURE", StringComparison.OrdinalIgnoreCase) && !licenseBlock.Trim().StartsWith("LICENSE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only lines whose very first character is '#' are dropped. This test is
                        // not trimmed, so a '#' after leading spaces is kept as block text.
                        if (!licenseBlock.StartsWith("#")) 
                        {
                            uniteLicenseBlockLines.AppendLine();
                            uniteLicenseBlockLines.Append(licenseBlock);                          
                        }

                        licenseBlock = licenseStream.ReadLine();
                    }

                    // A null result marks a token license, which is left out and gets no order
                    // number.
                    RLMLicense license = ParseLicenseBlock(uniteLicenseBlockLines.ToString());
                    if (license != null)
                    {
                        license.OrderNum = order++;
                        licenses.Add(license);
                    }

                } 
                while (licenseBlock != null);
            }
            catch (Exception ex) 
            {
                PluginLogger.Instance().Error("Error reading RLM license file", ex);
            }

            return licenses;
        }

        // read license from file header
        public ILicenseFileHeader ReadHeader(List<string> fileContent)
        {
            // No header is read; every call yields null.
            return null;
        }

        #endregion

        /// <summary>
        /// Parses one block into an RLMLicense. After splitting on spaces and line breaks, token 0
        /// is the FEATURE or LICENSE word, and tokens 1 to 5 are taken as vendor, feature name,
        /// version, expiration and count. The remaining tokens are matched by case-insensitive
        /// prefix against the keyword fields. If parsing fails part way, the error is logged and
        /// the license filled in so far is still returned, not null.
        /// </summary>
        private RLMLicense ParseLicenseBlock(string licenseBlock)
        {
            RLMLicense license = new RLMLicense();
            // Index of the first token after the fixed fields. It becomes 7 when token 6 is a
            // signature without a prefix.
            int fieldsInFeatureOrLicenseLine = 6;
            // Position in the quote split, where odd entries are the text inside quotes. It starts
            // at the first quoted value, and each consumed value moves it on by 2.
            int valuesByDoubleQuotesCurrentIndex = 1;
            license.LicenseType = LicenseTypes.Other;
            string[] values, valuesByDoubleQuotes;

            try
            {
                // Tabs are not separators, so fields divided by tabs stay in one token. A block
                // with fewer than six tokens fails at the index 5 access just below and ends in
                // the catch.
                values = licenseBlock.Split(new string[] { " ", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                // skip tokens license
                if (values[5].Contains("token"))
                {
                    PluginLogger.Instance().Debug("Skip token license: " + licenseBlock);
                    return null;
                }

                // Splitting the raw block on '"' keeps spaces inside quoted values. For example, a
                // block containing customer="x y" gives the entries ..., "customer=", "x y", ... .
                valuesByDoubleQuotes = licenseBlock.Split("\"".ToCharArray());
                license.Vendor = values[1];
                license.FeatureName = values[2];
                license.Version = values[3];               

                if (values[4].Contains("permanent"))
                {
                    license.ExpirationDate = Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                }
                else
                {
                    DateTime expireDate = RLMAnalyzerLogic.ParseExpirationDate(values[4]);
                    if (expireDate.Year == 0) 
                    {
                        license.ExpirationDate = Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                    }
                    else 
                    {
                        license.ExpirationDate = PluginTools.FixExpirationDate(expireDate);
                    }
                }

                // For the count field, "single" means quantity 1, while "uncounted" or 0 store
                // -99, the uncounted marker that pooling checks. Any other value must parse as an
                // integer, or int.Parse throws and parsing stops.
                if (values[5].Equals("single", StringComparison.OrdinalIgnoreCase))
                {
                    license.Quantity = 1;
                    license.LicenseType = LicenseTypes.DevicesPerFlexLicense;
                }
                else if (values[5].Equals("uncounted", StringComparison.OrdinalIgnoreCase))
                {
                    license.Quantity = -99;  // node locked
                    license.LicenseType = LicenseTypes.Uncounted;
                }
                else if (int.Parse(values[5]) == 0)  // network license without count
                {
                    license.Quantity = -99;			// floating, uncounted
                    license.LicenseType = LicenseTypes.Uncounted;
                }
                else 
                {
                    license.Quantity = int.Parse(values[5]);
                }

                // Token 6 without '=' is taken as the signature. If it is quoted, the ref call
                // moves fieldsInFeatureOrLicenseLine to the closing token, and the increment then
                // steps past it.
                if (!values[6].Contains('='))  // signature can be without prefix "SIG="
                {
                    license.Signature = ProcessDoubleQuoteAndGetWholeString("", values, valuesByDoubleQuotes, values[6], ref fieldsInFeatureOrLicenseLine, ref valuesByDoubleQuotesCurrentIndex);
                    ++fieldsInFeatureOrLicenseLine;
                }

                // used - bc of new license server version: "SIG=..."
                for (var i = fieldsInFeatureOrLicenseLine; i < values.Length; ++i)
                {
                    // i is passed by ref to the quote helper, which can move it to the token that
                    // closes a quoted value. The loop's own increment then skips that token.
                    if (values[i].StartsWith(_sig_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_sig_str.Length);
                        license.Signature = ProcessDoubleQuoteAndGetWholeString(_sig_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else if (values[i].StartsWith(_host_based_str, StringComparison.OrdinalIgnoreCase))
                    {
                        // Skips the keyword and one more character, so "host_based=5" gives a base
                        // quantity of 5. A bare "host_based" throws here because the substring
                        // start passes the end of the token.
                        license.BaseQuantity = int.Parse(values[i].Substring(_host_based_str.Length + 1));
                        license.LicenseType = LicenseTypes.HostBased;
                    }
                    else if (values[i].StartsWith(_hostid_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_hostid_str.Length);
                        license.HostIDs = ProcessDoubleQuoteAndGetWholeString(_hostid_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                        // Contains is case-sensitive, unlike the prefix tests, so only a lowercase
                        // "user=" inside the host ID marks the license as concurrent per user.
                        if (license.HostIDs.Contains(_user_str))
                        {
                            license.LicenseType = LicenseTypes.ConcurrentPerUser;
                        }
                        else
                        {
                            license.LicenseType = LicenseTypes.Uncounted;
                        }
                    }
                    else if (values[i].StartsWith(_id_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_id_str.Length);
                        license.SN = ProcessDoubleQuoteAndGetWholeString(_id_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else if (values[i].StartsWith(_issued_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_issued_str.Length);
                        license.IssuingDate = DateTime.Parse(ProcessDoubleQuoteAndGetWholeString(_issued_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex));
                    }
                    else if (values[i].StartsWith(_share_str, StringComparison.OrdinalIgnoreCase))
                    {
                        // Flags follow "share=" in either case: U adds Vendor and H adds UserHost.
                        // An optional ":n" sets the duplicate quantity, which otherwise stays
                        // int.MaxValue. For example, "share=uh:3" gives Vendor | UserHost with
                        // quantity 3.
                        license.DupGroup = FLEXlmDupGroup.None;
                        license.DupQuantity = int.MaxValue;
                        var shareFlagsStart = _share_str.Length;
                        if (values[i].IndexOf('U', shareFlagsStart) > -1 || values[i].IndexOf('u', shareFlagsStart) > -1) 
                        { 
                            license.DupGroup |= FLEXlmDupGroup.Vendor; 
                        }
                        if (values[i].IndexOf('H', shareFlagsStart) > -1 || values[i].IndexOf('h', shareFlagsStart) > -1) 
                        {
                            license.DupGroup |= FLEXlmDupGroup.UserHost; 
                        }
                        if (values[i].IndexOf('I', shareFlagsStart) > -1 || values[i].IndexOf('i', shareFlagsStart) > -1) 
                        {
                            license.DupGroup |= FLEXlmDupGroup.None; 
                        }

                        var quantityIndex = values[i].IndexOf(':', shareFlagsStart);
                        if (quantityIndex > -1)
                        {
                            license.DupQuantity = int.Parse(values[i].Substring(quantityIndex + 1));
                        }
                    }
                    else if (values[i].StartsWith(_start_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_start_str.Length);
                        license.StartDate = DateTime.Parse(ProcessDoubleQuoteAndGetWholeString(_start_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex));
                    }
                    else if (values[i].StartsWith(_token_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_token_str.Length);
                        license.PackageComponents = FetchTokens(ProcessDoubleQuoteAndGetWholeString(_token_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex));
                    }
                    else if (values[i].StartsWith(_user_based_str, StringComparison.OrdinalIgnoreCase))
                    {
                        // Same layout as host_based, so "user_based=10" gives a base quantity of
                        // 10.
                        license.BaseQuantity = int.Parse(values[i].Substring(_user_based_str.Length + 1));
                        license.LicenseType = LicenseTypes.UserBased;
                    }
                    else if (values[i].StartsWith(_customer_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_customer_str.Length);
                        license.UserInfo = ProcessDoubleQuoteAndGetWholeString(_customer_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else if (values[i].StartsWith(_issuer_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_issuer_str.Length);
                        license.Issuer = ProcessDoubleQuoteAndGetWholeString(_issuer_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else if (values[i].StartsWith(_password_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_password_str.Length);
                        license.Password = ProcessDoubleQuoteAndGetWholeString(_password_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else if (values[i].StartsWith(_timezone_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_timezone_str.Length);
                        license.Timezone = int.Parse(ProcessDoubleQuoteAndGetWholeString(_timezone_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex));
                    }
                    else if (values[i].StartsWith(_platforms_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_platforms_str.Length);
                        string str = ProcessDoubleQuoteAndGetWholeString(_platforms_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                        license.SetPlatformListFromString(str);
                    }
                    else if (values[i].StartsWith(_replace_str, StringComparison.OrdinalIgnoreCase))
                    {
                        // Equals is case-sensitive, so only a bare lowercase "replace" skips
                        // reading a value. When a value is read, it is discarded.
                        if (!values[i].Equals(_replace_str))  // "REPLACE" can be without any other properties
                        {
                            // The extra 1 skips the '=' after "replace".
                            var valueByDoubleQuotes = values[i].Substring(_replace_str.Length + 1);
                            ProcessDoubleQuoteAndGetWholeString(_replace_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                        }
                    }
                    else if (values[i].StartsWith(_contract_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_contract_str.Length);
                        license.DistInfo = ProcessDoubleQuoteAndGetWholeString(_contract_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else if (values[i].StartsWith(_options_str, StringComparison.OrdinalIgnoreCase))
                    {
                        var valueByDoubleQuotes = values[i].Substring(_options_str.Length);
                        license.VendorInfo = ProcessDoubleQuoteAndGetWholeString(_options_str, values, valuesByDoubleQuotes, valueByDoubleQuotes, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                    else
                    {
                        // Any other option must be exactly one key=value pair. A token with no '='
                        // or with several throws, which ends parsing of this block. Its value is
                        // read only to step over a quoted value and is then dropped.
                        string[] anotherValue = values[i].Split("=".ToCharArray());
                        if (anotherValue.Length != 2) 
                        { 
                            throw new Exception(); 
                        }
                        var valueByDoubleQuote = anotherValue[1];
                        ProcessDoubleQuoteAndGetWholeString("", values, valuesByDoubleQuotes, valueByDoubleQuote, ref i, ref valuesByDoubleQuotesCurrentIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("Error parsing block: {0}", licenseBlock), ex);
            }

            return license;
        }

        /// <summary>
        /// Builds package components from a token value made of &lt;name version count&gt; groups.
        /// The value is cut at each '&lt;', and each piece at single spaces. Only pieces with
        /// exactly three parts are used, and the last character of the count is cut off. For
        /// example, "&lt;a 1.0 2&gt;&lt;b 2.0 3&gt;" yields a with count 2 and b with count 3,
        /// while the empty piece before the first '&lt;' is skipped.
        /// </summary>
        private IList<ILicensePackageComponent> FetchTokens(string tokenValue)
        {
            var componentList = new List<ILicensePackageComponent>();
            var tokens = tokenValue.Split("<".ToCharArray());
            foreach (var token in tokens)
            {
                var valueField = token.Split(" ".ToCharArray());
                if (valueField.Length == 3)
                {
                    var component = new LicensePackageComponent();
                    component.ComponentName = valueField[0];
                    component.Version = valueField[1];
                    component.Quantity = int.Parse(valueField[2].Substring(0, valueField[2].Length - 1));

                    componentList.Add(component);
                }
            }

            return componentList;
        }

        /// <summary>
        /// Returns an option value that may be quoted. An unquoted firstWord is returned as is, and
        /// both indexes stay unchanged. For a quoted one, the text comes from the quote split at
        /// idxValuesByDoubleQuote, which then moves on by 2, and idxValues advances to the next
        /// token containing a quote. For example, with the tokens customer="x and y", the result is
        /// "x y" and idxValues stops on y", which the caller's loop then steps past.
        /// </summary>
        private string ProcessDoubleQuoteAndGetWholeString(string fieldName, string[] values, string[] valuesByDoubleQuote, string firstWord, ref int idxValues, ref int idxValuesByDoubleQuote)
        {
            if (!firstWord.StartsWith("\""))
            {
                return firstWord;
            }

            // Running past the end of the quote split means the opening quote has no partner.
            if (valuesByDoubleQuote.Length <= idxValuesByDoubleQuote)   // not found endDoubleQuote, finish
            {
                throw new Exception();
            }

            // When a field name is given, the text just before the opening quote must end with it,
            // such as "customer=". A mismatch throws, which ends parsing of this block.
            if (fieldName.Length > 0 && !valuesByDoubleQuote[idxValuesByDoubleQuote - 1].EndsWith(fieldName, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception();
            }

            var wholeStr = valuesByDoubleQuote[idxValuesByDoubleQuote];
            idxValuesByDoubleQuote += 2;  // there are two "

            ++idxValues;
            while (idxValues < values.Length)  // there are spaces in value, need remove them
            {
                if (values[idxValues].Contains('"'))
                {
                    break;
                }
                ++idxValues;
            }

            return wholeStr;
        }

        #region ILicenseFileParser Members

        /// <summary>
        /// Pools licenses into features through DoPooling. Every item must be an RLMLicense, since
        /// Cast throws otherwise. An empty list gives an empty result.
        /// </summary>
        public IList<IFeature> GroupLicensesToLicensePools(IList<ILicense> licenseFilesFeatures)
        {
            var featurePooledList = new List<RLMFeature>();
            if (licenseFilesFeatures.Count > 0)
            {
                var listOfRLMLicenses = licenseFilesFeatures.Cast<RLMLicense>().ToList();
                DoPooling(listOfRLMLicenses, featurePooledList);
            }
            return featurePooledList.Cast<IFeature>().ToList();
        }

        // Pooling by the RLM specification
        //	example of license file for f1:
        //	FEATURE f1 ...... 0 ... n1			// n1 - count, zero count == tokens
        //	# - this comment is ignored, so that f1 won't be pooled as not pooling FEATURE
        //	FEATURE f1 ... n2 ... n2			// pooled features
        //	FEATURE f1 ... 0 ... n3				// n3 - count in excess of n1, also SN == 0
        // FEATURE f1		VENDOR		1.0		permanent		5		SN=0
        // FEATURE f1		VENDOR		1.0		permanent		1		SN=1
        // POOLING DOES NOT WORK WHEN LICENSES BREAK THE SPECIFICATION pointed above.
        // I.E., LICENSES HAVE DIFFERENT SN BUT QUANTITY != 0 FOR ALL LICENSES OF THIS FEATURE.
        // IN THIS CASE THEY WILL BE POOLED TOGETHER, YES, BUT THEN LEAD TO 
        //		NAME:			VENDOR:		VERSION:	EXPIRATION:		QUANTITY:   SN=0,SN=1
        //		FEATURE f1		VENDOR		1.0			permanent		5			yes,no
        private List<RLMFeature> DoPoolingByRLMSpec(List<RLMLicense> licenseFilesFeatures, List<RLMFeature> featurePooledList)
        {
            // Groups licenses with LicenseComparer, then splits each group by SN. Within an SN
            // group, the license with the lowest OrderNum becomes the feature and the rest become
            // its procurements. Afterwards, the group may hold exactly one pooled feature whose
            // first procurement has SN "0" alongside more than two features in total. In that
            // case, that feature is merged into the first remaining one. More than one such
            // feature throws, and that exception is not caught here.
            var licComparer = new LicenseComparer();
            var featUniqGroups = licenseFilesFeatures.GroupBy(license => license, licComparer);
            foreach (var fug in featUniqGroups)
            {
                var pooledFeatures = new List<RLMFeature>();
                var featInnerGroups = from license in fug.ToList()   // required ToList
                                      group license by license.SN into actInnerGroupping
                                      select actInnerGroupping;
                foreach (var fig in featInnerGroups)
                {
                    var licenses = from license in fig
                                   orderby license.OrderNum
                                   select license;
                    var license0 = licenses.First();
                    var featurePooled = new RLMFeature();
                    featurePooled.SetFromLicense(license0);

                    // Starts at 1 because the first license in OrderNum order already became the
                    // feature.
                    for (int i = 1; i < licenses.Count(); ++i)
                    {
                        var license1 = licenses.ElementAt(i);
                        var procurement = new RLMProcurement();
                        procurement.SetFromLicense(license1);
                        featurePooled.Procurements.Add(procurement);
                    }

                    featurePooled.ComputeQuantity();
                    pooledFeatures.Add(featurePooled);
                }

                // Check if features has this quantity == 0, it comes from procurements and actually SN of this feature == "0"
                var ftrWithQuantityZeros = from feature in pooledFeatures
                                           where feature.Procurements.First().SN.Equals("0")
                                           select feature;
                if (ftrWithQuantityZeros.Count() > 1 || ftrWithQuantityZeros.Count() < 0)
                {
                    throw new Exception();  // there are more features with SN == 0
                }
                if (ftrWithQuantityZeros.Count() == 1 && pooledFeatures.Count > 2)
                {
                    var ftrQuantityZero = ftrWithQuantityZeros.First();
                    pooledFeatures.Remove(ftrQuantityZero);
                    var ftrQuantity = pooledFeatures.First();
                    // Quantities add, so 5 and 3 give 8. If either is -99, the uncounted marker,
                    // the result becomes -99.
                    if (ftrQuantityZero.Quantity != -99 && ftrQuantity.Quantity != -99)
                    {
                        ftrQuantity.Quantity += ftrQuantityZero.Quantity;  // sum it to the first feature
                    }
                    else
                    {
                        ftrQuantity.Quantity = -99;
                    }
                    foreach (var procurement in ftrQuantityZero.Procurements)
                    {
                        ftrQuantity.Procurements.Add(procurement);
                    }
                }

                featurePooledList.AddRange(pooledFeatures);
            }

            return featurePooledList;
        }

        /// <summary>
        /// Wraps each license in an RLMFeature and groups the features by RLMKeySelector. The first
        /// feature of a group stands for the group, and its procurements are replaced by those of
        /// all members. Timezone, PlatformList or Password are cleared and logged when members
        /// disagree. ComputeQuantity runs last, after these changes.
        /// </summary>
        private void DoPooling(List<RLMLicense> licenseFilesLicenses, List<RLMFeature> featurePooledList)
        {
            var fLicenses = new List<RLMFeature>();
            foreach (var license in licenseFilesLicenses)
            {
                var feature = new RLMFeature();
                feature.SetFromLicense(license);
                fLicenses.Add(feature);
            }

            var featUniqGroups = from f in fLicenses
                                 group f by RLMKeySelector(f);
            foreach (var grp in featUniqGroups)
            {
                var featureFirst = grp.First();
                // grp.First() is itself a member of grp, so its own procurements are part of the
                // merged list.
                featureFirst.Procurements = grp.SelectMany(f => f.Procurements).ToList();

                if (grp.GroupBy(f => f.Timezone).Count() > 1)
                {
                    featureFirst.Timezone = 0;
                    PluginLogger.Instance().ErrorFormat("Features {0} are pooled, but they have different Timezone values, so Timezone value is removed", grp.Key);
                }
                if (grp.GroupBy(f => f.PlatformList).Count() > 1)
                {
                    featureFirst.PlatformList = RLMAnalyzer.PlatformNames.None;
                    PluginLogger.Instance().ErrorFormat("Features {0} are pooled, but they have different PlatformList values, so PlatformList value is removed", grp.Key);
                }
                if (grp.GroupBy(f => f.Password).Count() > 1)
                {
                    featureFirst.Password = "";
                    PluginLogger.Instance().ErrorFormat("Features {0} are pooled, but they have different Password values, so Password value is removed", grp.Key);
                }

                featureFirst.ComputeQuantity();
                featurePooledList.Add(featureFirst);
            }
        }

        /// <summary>
        /// Null share settings map to None and 0, so features without a share option still get
        /// comparable keys and can group together.
        /// </summary>
        private RLMFeatureKey RLMKeySelector(RLMFeature feature)
        {
            return new RLMFeatureKey(feature.FeatureName, feature.Vendor, feature.Version, feature.DupGroup ?? FLEXlmDupGroup.None, feature.DupQuantity ?? 0, feature.LicenseType);
        }

        #endregion

        /// <summary>
        /// Prefixes of option tokens, matched case-insensitively in ParseLicenseBlock. host_based,
        /// user_based and replace carry no '=' because their value is read separately or may be
        /// absent. _user_str is searched for inside the host ID value instead.
        /// </summary>
        private readonly string _sig_str = "sig=";
        private readonly string _host_based_str = "host_based";
        private readonly string _hostid_str = "hostid=";
        private readonly string _id_str = "_id=";
        private readonly string _issued_str = "issued=";
        private readonly string _share_str = "share=";
        private readonly string _start_str = "start=";
        private readonly string _token_str = "token=";
        private readonly string _user_based_str = "user_based";
        private readonly string _user_str = "user=";
        private readonly string _customer_str = "customer=";
        private readonly string _issuer_str = "issuer=";
        private readonly string _password_str = "_password=";
        private readonly string _platforms_str = "platforms=";
        private readonly string _replace_str = "replace";
        private readonly string _timezone_str = "timezone=";
        private readonly string _contract_str = "contract=";
        private readonly string _options_str = "options=";
    }
}
