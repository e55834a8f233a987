/*
 * Turns FLEXlm license file text into package and license objects. ReadPackage and ReadIncrement
 * each take the first line of an entry together with the StringReader positioned just after it.
 * They pull in continuation lines that end in a backslash, then scan the joined line for
 * keyword=value fields by plain index searching. ReadIncrement first splits the line into
 * whitespace tokens and passes them to AnalyzeFirstLine, which picks the FEATURE/INCREMENT or
 * UPGRADE layout and fills name, vendor, version, expiration and quantity; the later keyword scans
 * refine that result. Virtual hooks (GetVendor, ReadVendorInfo, ReadUserInfo, ReadVendorString,
 * AfterReadIncrement, HandleAddLicense) let subclasses add vendor-specific handling, and
 * LocatePackageforLicense pairs a parsed license with one of the parsed packages.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    /// <summary>
    /// This class contains functions for parsing a license file
    /// </summary>
    public class FLEXlmLicenseFileParser
    {
        /// <summary>
        /// Captures the shortest run after "SUPERSEDE=" up to the first whitespace character, so a
        /// single value is found only when some whitespace follows it on the line.
        /// </summary>
        private static Regex REG_SUPERSEDE_ONE = new Regex(@"SUPERSEDE=(?<supersede>.*?)\s");
        /// <summary>
        /// Captures everything between the quotes after "SUPERSEDE=", stopping lazily at the first
        /// closing quote.
        /// </summary>
        private static Regex REG_SUPERSEDE_MANY = new Regex(@"SUPERSEDE=\""(?<supersede_list>.*?)\""");
        /// <summary>
        /// Matches the bare SUPERSEDE keyword followed by whitespace, with no value attached.
        /// </summary>
        private static Regex REG_SUPERSEDE_NONE = new Regex(@"SUPERSEDE\s");

        /// <summary>
        /// Sentinel quantity for unlimited licenses: GetQuantity returns it for "uncounted", "0" or
        /// "2147483647", and ReadIncrement turns it into a NodeLocked license type.
        /// </summary>
        public const int UNLIMITED_FEATURE_QUANTITY = -99;

        /// <summary>
        /// Locate a package for a license by checking first package name, then vendor, then issuing date (if available), then version
        /// </summary>
        /// <param name="lic"></param>
        /// <param name="packagesList"></param>
        /// <returns></returns>
        public virtual ILicensePackage LocatePackageforLicense(ILicense lic, IList<ILicensePackage> packagesList)
        {
            // Holds an exact version match; because the loop never breaks, a later exact match in
            // the list overwrites an earlier one.
            ILicensePackage result = null;
            // Fallback used only when no exact version match is found; a later versionless package
            // overwrites an earlier one.
            ILicensePackage packageWithNoValidVersionSet = null;

            foreach (var package in packagesList)
            {
                // The license's feature name is compared with the package name, and the vendor
                // must match as well.
                if (lic.FeatureName == package.PackageName && lic.Vendor == package.Vendor)
                {
                    // A package that carries an issuing date matches only a license with that same
                    // date, while a package without a date accepts any license date.
                    if (package.IssuingDate != null && (lic.IssuingDate != package.IssuingDate))
                    {
                        continue;
                    }

                    if (lic.Version == package.Version)
                    {
                        result = package;
                    }
                    else if (string.IsNullOrEmpty(package.Version)) // PACKAGE test VENDOR doesn't specify Version
                    {
                        // Packages whose non-empty version differs from the license version are
                        // neither kept nor used as the fallback.
                        packageWithNoValidVersionSet = package; // the package has a wrong Version set. Save it, it could be what we want.
                        continue;
                    }
                }
            }

            // Example: a license with Version "2.0" and packages A ("1.0"), B (no version) and C
            // ("2.0") returns C; without C it returns B; with only A it returns null.
            return result ?? packageWithNoValidVersionSet;
        }
        /// <summary>
        /// FLEXlm package definition: 
        /// 
        ///		PACKAGE <package_name> <vendor_daemon> [<version>] COMPONENTS=<component list> OPTIONS=[SUITE] [ISSUED=<date> [START=<date>]]
        ///	
        /// </summary>
        /// <param name="licenseLine"></param>
        /// <param name="licenseReader"></param>
        /// <returns></returns>
        public FLEXlmPackage ReadPackage(string licenseLine, StringReader licenseReader)
        {
            // Created up front so that missing keywords simply leave their properties unset, but
            // any exception below replaces it with null.
            FLEXlmPackage result = new FLEXlmPackage();

            try
            {
                // Continuation lines are appended with no separator, so the joined text has spaces
                // only where the file itself had them.
                StringBuilder strBuilder = new StringBuilder(licenseLine);

                // INCREMENT licenseLines can span over multiple lines using the "\" backslash character like this
                /*
                INCREMENT AfterEffects adobe 12.000 31-dec-2014 7 "" ck=243 sign2="1D97 718E DF3C DE94 CCB9 BD96 7C1C\
                CC0B 4FB8 C5DD 1462 A481 BD5F CC09 05C4 53B4 1325 DD6C 001E 728E 25F9\
                6167 E323 93A3 CBC8 0247 03E7 19BC" SUPERSEDE="Adobe_AfterEffects-8.0 Adobe_AfterEffects-9.0 Adobe_AfterEffects-10.0 Adobe_AfterEffects-10.0.1 Adobe_AfterEffects-10.0.2 Adobe_AfterEffects-11.0"
                */
                // Therefore we need to combine the lines before actual parsing.
                while (licenseLine.Trim().EndsWith("\\"))
                {
                    // The loop tests the newest line, so it stops at the first line that does not
                    // end with a backslash. If the reader runs out first, ReadLine gives null, the
                    // next Trim throws, and the catch returns null.
                    licenseLine = licenseReader.ReadLine();
                    strBuilder.Append(licenseLine);
                }

                // combined string minus "\" backslash (an artifact of line breaking)
                licenseLine = strBuilder.ToString().Trim();
                // Drops every backslash in the joined line, including any inside a value, not only
                // the line-break ones.
                licenseLine = licenseLine.Replace(@"\", "");
                PluginLogger.Instance().Debug(string.Format("Package line: {0}", licenseLine));

                // Assumes the line starts with "PACKAGE ". Example: "PACKAGE suite vend 1.0
                // COMPONENTS=a b" takes "suite vend 1.0 " and splits it into [suite, vend, 1.0].
                int startOffset = @"PACKAGE ".Length;
                int endOffset = licenseLine.IndexOf("COMPONENTS=");
                // When COMPONENTS= is absent (-1) or sits right after the prefix, name, vendor and
                // version stay unset.
                if (endOffset > startOffset)
                {
                    List<string> packageDefinition =
                        licenseLine.Substring(startOffset, endOffset - startOffset).Split(new string[] {" "}, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // With fewer than two tokens nothing is set; the third token, when present, is
                    // the optional version.
                    if (packageDefinition.Count >= 2)
                    {
                        result.PackageName = packageDefinition[0];
                        result.Vendor = packageDefinition[1];

                        if (packageDefinition.Count >= 3)
                        {
                            result.Version = packageDefinition[2];
                        }
                    }
                }

                endOffset = -1;

                startOffset = licenseLine.IndexOf("COMPONENTS=");

                if (startOffset != -1)
                {
                    List<string> packageComponents = new List<string>();
                    startOffset += "COMPONENTS=".Length;

                    // A quoted list may hold several whitespace-separated entries. A missing
                    // closing quote makes IndexOf return -1, and the Substring then throws, so the
                    // whole package becomes null.
                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        string[] splitedComponents = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1))
                            .Split(new char[] { ' ', '\n', '\t', '\r', '\f', '\v' }, StringSplitOptions.RemoveEmptyEntries);

                        packageComponents.AddRange(splitedComponents);
                    }
                    else
                    {
                        // An unquoted value is a single entry that runs to the next space or to
                        // the end of the line.
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        packageComponents.Add(licenseLine.Substring(startOffset, endOffset - (startOffset)));
                    }

                    if (packageComponents != null && packageComponents.Count > 0)
                    {
                        result.PackageComponents = new List<ILicensePackageComponent>();

                        foreach (String component in packageComponents)
                        {
                            // Each entry has the form name[:version[:count]]. Example:
                            // "feat:2.0:5" gives name feat, version 2.0 and quantity 5, while
                            // "feat" gives quantity 1 and no version. A non-numeric count makes
                            // Convert.ToInt32 throw, which nulls the package.
                            String[] splitComponent = component.Split(":".ToCharArray());

                            ILicensePackageComponent licPackageComponent = new LicensePackageComponent() {ComponentName = splitComponent[0], Quantity = 1};

                            if (splitComponent.Length > 1)
                                licPackageComponent.Version = splitComponent[1];

                            if (splitComponent.Length > 2)
                                licPackageComponent.Quantity = Convert.ToInt32(splitComponent[2]);

                            // Entries are added in file order, which matters for the step after
                            // the loop: GroupBy keeps the order in which names first appear, and
                            // First keeps the earliest entry, so later duplicates with another
                            // version or count are dropped.
                            result.PackageComponents.Add(licPackageComponent);
                        }

                        // Remove duplicate components since, in some situations, multiple COMPONENT lines are read from the license files.
                        result.PackageComponents = result.PackageComponents
                            .GroupBy(x => x.ComponentName)
                            .Select(y => y.First()).ToList();
                    }
                }

                // The ISSUED value runs to the next space or to the end of the line and is
                // converted by FLEXlmTools.CalculateDate.
                startOffset = licenseLine.IndexOf("ISSUED=");

                if (startOffset != -1)
                {
                    startOffset += "ISSUED=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string dateIssuedString = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.IssuingDate = FLEXlmTools.CalculateDate(dateIssuedString, PluginLogger.Instance());
                }

                // IndexOf finds the first "START=" anywhere in the joined line.
                startOffset = licenseLine.IndexOf("START=");

                if (startOffset != -1)
                {
                    startOffset += "START=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string dateIssuedString = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.StartDate = FLEXlmTools.CalculateDate(dateIssuedString, PluginLogger.Instance());
                }

                // Passes the package name so that a bare SUPERSEDE keyword yields a list holding
                // the package's own name.
                result.SupersedingList = ComputeSupersedingList(licenseLine, result.PackageName);

                // Set whenever the text "SUPERSEDE" appears anywhere, even if
                // ComputeSupersedingList returned null.
                startOffset = licenseLine.IndexOf("SUPERSEDE");
                if (startOffset != -1)
                {
                    result.Supersedes = true;
                }

                // "OPTIONS=SUITE_RESERVED" also contains "OPTIONS=SUITE", so a reserved suite gets
                // both SuiteReserved and Suite set.
                startOffset = licenseLine.IndexOf("OPTIONS=SUITE_RESERVED");

                if (startOffset != -1)
                {
                    result.SuiteReserved = true;
                }

                startOffset = licenseLine.IndexOf("OPTIONS=SUITE");

                if (startOffset != -1)
                {
                    result.Suite = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception during parsing is logged with the joined line, and the caller
                // receives null instead of a partly filled package.
                PluginLogger.Instance().Error(string.Format("Error reading package line: {0}", licenseLine), ex);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Tries the quoted form first, because REG_SUPERSEDE_ONE would also match a quoted list
        /// and capture only its first word with the leading quote. Returns null when none of the
        /// three forms matches.
        /// </summary>
        private string[] ComputeSupersedingList(string licenseLine, string featureOrPackageName)
        {
            string[] results = null;
            Match m = REG_SUPERSEDE_MANY.Match(licenseLine.Trim());
            if (m.Success)
            {
                // Split() with no arguments splits on any whitespace and keeps empty entries.
                // Example: "A B" gives [A, B], while a double space between names adds an empty
                // string.
                results = m.Groups["supersede_list"].Value.Split();
            }
            else
            {
                m = REG_SUPERSEDE_ONE.Match(licenseLine.Trim());
                if (m.Success)
                {
                    string match = m.Groups["supersede"].Value;
                    results = new String[] { match };
                }
                else
                {
                    m = REG_SUPERSEDE_NONE.Match(licenseLine.Trim());
                    if (m.Success)
                    {
                        // A bare SUPERSEDE falls back to the entry's own name as the only list
                        // member.
                        results = new String[] { featureOrPackageName };
                    }
                }
            }
            return results;
        }
        /// <summary>
        /// FLEXlm license type definition:
        /// 
        ///     <type_of_license><sp>FEATURE<sp><feature><sp><vendor_daemon><sp><vendor_daemon_version><sp><expiration><sp><quantity><sp>[options]
        ///     <type_of_license><sp>INCREMENT<sp><feature><sp><vendor_daemon><sp><vendor_daemon_version><sp><expiration><sp><quantity><sp>[options]
        ///     <type_of_license><sp>UPGRADE<sp><upgrade_feature><sp><vendor_daemon><sp><version>@<to_version><sp><expiration><sp><quantity><sp>[options]
        ///     
        /// </summary>
        /// <param name="licenseLine"></param>
        /// <param name="licenseReader"></param>
        /// <returns></returns>
        public FLEXlmLicense ReadIncrement(string licenseLine, StringReader licenseReader)
        {
            // Stays null until AnalyzeFirstLine builds either a plain license or an upgrade.
            FLEXlmLicense result = null;

            try
            {
                // INCREMENT licenseLines can span over multiple lines using the "\" backslash character like this
                /*
                INCREMENT AfterEffects adobe 12.000 31-dec-2014 7 "" ck=243 sign2="1D97 718E DF3C DE94 CCB9 BD96 7C1C\
                CC0B 4FB8 C5DD 1462 A481 BD5F CC09 05C4 53B4 1325 DD6C 001E 728E 25F9\
                6167 E323 93A3 CBC8 0247 03E7 19BC" SUPERSEDE="Adobe_AfterEffects-8.0 Adobe_AfterEffects-9.0 Adobe_AfterEffects-10.0 Adobe_AfterEffects-10.0.1 Adobe_AfterEffects-10.0.2 Adobe_AfterEffects-11.0"
                */
                // Therefore we need to combine the lines before actual parsing.
                System.Text.StringBuilder strBuilder = new StringBuilder(licenseLine);
                // Joins continuation lines in the same way as ReadPackage, with the same null
                // result if the reader ends on a trailing backslash.
                while (licenseLine.Trim().EndsWith("\\"))
                {
                    licenseLine = licenseReader.ReadLine();
                    strBuilder.Append(licenseLine);
                }
                // Removes every backslash once the lines are joined.
                licenseLine = strBuilder.ToString().Trim(); // combined string minus "\" backslash (an artifact of line breaking)
                licenseLine = licenseLine.Replace(@"\", "");

                PluginLogger.Instance().Debug(string.Format("Increment line: {0}", licenseLine));

                // The license file uses nonstandard format and a typical split like
                // licenseLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries); will
                // not work properly, we will use a regular expression.

                // Split string using this expression: (?<=^|\s)\S+

                // Tests:

                // 1 : Split("")										Should be : {}
                // 2 : Split(" ")										Should be : {}
                // 3 : Split("aaaa")									Should be : {aaaa}
                // 4 : Split(" aaaa")									Should be : {aaaa}
                // 5 : Split(" aaaa    ")								Should be : {aaaa}
                // 6 : Split("aaaa    bbbb")							Should be  : {aaaa, bbbb}
                // 7 : Split(" aaaa    bbbb")							Should be  : {aaaa, bbbb}
                // 8 : Split("aaaa    bbbb     cccc")					Should be  : {aaaa, bbbb, cccc}
                // 9 : Split("aaaa    cccc     cccc  dddd eeee")		Should be  : {aaaa, cccc, cccc, dddd, eeee}
                // 10 :Split("INCREMENT Base_SA_for_Core cisco 1.0 10-mar-2006 uncou 09FD99FDD4B940D84569")
                //         Should be  : {INCREMENT, Base_SA_for_Core, cisco, 1.0, 10-mar-2006, uncou, 09FD99FDD4B940D84569 }

                // Can't handle that situation:

                // 1 : "  BoxIN "" r=3078  Box.vsfossprov "" \\  START=9-jul-2011 ISSUED=9-jul-2011 VENDOR_STRING=()((((5A~Special~~2~3 SUPERSEDE=\"SolidWorks-ProPforPrem-3060 SolidWorks-SimPlus-3060 SolidWorks-PlatinumSuite-3060 SolidWorks-PPforPSim-3060 SolidWorks_SimProOLD-3060  SolidWorks_SimPlusOnePro-3060 SolidWorks_SimProPremium-3060 SolidWorks_SimPlusProPrem-3060 SolidWorks_SimProProPrem-3060\" OVERDRAFT=0"

                const string licenseExpressionPattern = @"(?<=^|\s)\S+";

                // Each match is a run of non-whitespace that starts the line or follows
                // whitespace, so a quoted value containing spaces becomes several tokens; only the
                // leading tokens are read by position.
                MatchCollection Matches = Regex.Matches(licenseLine, licenseExpressionPattern);

                // Six tokens are the minimum for keyword, feature, vendor, version, expiration and
                // quantity.
                if (Matches.Count < 6)
                {
                    PluginLogger.Instance().ErrorFormat("Can't parse command line: {0}", licenseLine);
                    // This early return, like the one below, skips the AfterReadIncrement hook at
                    // the end of the method.
                    return null;
                }

                else
                {
                    // AnalyzeFirstLine returns both a success flag and the new object; on failure
                    // the method returns null without calling AfterReadIncrement.
                    bool commandLineParseResult;

                    (commandLineParseResult, result) = this.AnalyzeFirstLine(licenseLine, Matches);

                    if (!commandLineParseResult)
                    {
                        return null;
                    }
                }

                // Quantity sets the first license type: the unlimited sentinel gives NodeLocked, a
                // positive count gives Floating, and any other value leaves the type unchanged.
                // The HOSTID, USER_BASED and HOST_BASED checks below can override it, and the last
                // match wins.
                if (result.Quantity == FLEXlmLicenseFileParser.UNLIMITED_FEATURE_QUANTITY)
                {
                    result.LicenseType = LicenseTypes.NodeLocked;
                }
                else if (result.Quantity > 0)
                {
                    result.LicenseType = LicenseTypes.Floating;
                }

                int startOffset;
                int endOffset = -1;

                // ISSUED Date
                startOffset = licenseLine.IndexOf("ISSUED=");
                // Same extraction as in ReadPackage: the value runs to the next space or to the
                // end of the line.
                if (startOffset != -1)
                {
                    startOffset += "ISSUED=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string dateIssuedString = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.IssuingDate = FLEXlmTools.CalculateDate(dateIssuedString, PluginLogger.Instance());
                }

                // Start Date
                startOffset = licenseLine.IndexOf("START=");
                if (startOffset != -1)
                {
                    startOffset += "START=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string dateIssuedString = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.StartDate = FLEXlmTools.CalculateDate(dateIssuedString, PluginLogger.Instance());
                }

                // BORROW
                startOffset = licenseLine.IndexOf("BORROW=");
                // A non-numeric BORROW value makes Convert.ToInt32 throw, which turns the whole
                // license into null through the catch.
                if (startOffset != -1)
                {
                    startOffset += "BORROW=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string borrow = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.Borrow = Convert.ToInt32(borrow);
                }

                // OVERDRAFT
                startOffset = licenseLine.IndexOf("OVERDRAFT=");
                // Handled like BORROW, so a non-numeric value also nulls the license.
                if (startOffset != -1)
                {
                    startOffset += "OVERDRAFT=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string overdraft = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.Overdraft = Convert.ToInt32(overdraft);
                }

                // Uses the feature name as the fallback name for a bare SUPERSEDE.
                result.SupersedingList = ComputeSupersedingList(licenseLine, result.FeatureName);

                // Set whenever the text "SUPERSEDE" appears anywhere in the line.
                startOffset = licenseLine.IndexOf("SUPERSEDE");
                if (startOffset != -1)
                {
                    result.Supersedes = true;
                }

                // HOSTID is optional, could be specified as HOSTID="" too
                startOffset = licenseLine.IndexOf("HOSTID=");
                // The presence of HOSTID makes the license NodeLocked even if its quantity first
                // made it Floating; HOSTID="" gives an empty HostIDs string.
                if (startOffset != -1)
                {
                    startOffset += "HOSTID=".Length;

                    result.LicenseType = LicenseTypes.NodeLocked;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        string myHostID = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                        result.HostIDs = myHostID;
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.HostIDs = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }
                }

                // USER_BASED
                startOffset = licenseLine.IndexOf(@"USER_BASED", StringComparison.OrdinalIgnoreCase);
                // Searched without regard to case anywhere in the line, so it also fires when the
                // text appears inside some other value.
                if (startOffset != -1)
                {
                    result.LicenseType = LicenseTypes.UserBased;
                }

                // USER_BASED=qty
                startOffset = licenseLine.IndexOf("USER_BASED=");
                // This search is case-sensitive, unlike the type check above; BaseQuantity is
                // shared with HOST_BASED=, and the later write wins.
                if (startOffset != -1)
                {
                    startOffset += "USER_BASED=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string strBaseQuantity = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.BaseQuantity = Convert.ToInt32(strBaseQuantity);
                }

                // HOST_BASED
                startOffset = licenseLine.IndexOf(@"HOST_BASED", StringComparison.OrdinalIgnoreCase);
                // Comes after USER_BASED, so a line that carries both ends up HostBased.
                if (startOffset != -1)
                {
                    result.LicenseType = LicenseTypes.HostBased;
                }

                // HOST_BASED=qty
                startOffset = licenseLine.IndexOf("HOST_BASED=");
                if (startOffset != -1)
                {
                    startOffset += "HOST_BASED=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    string strBaseQuantity = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    result.BaseQuantity = Convert.ToInt32(strBaseQuantity);
                }

                // ASSET_INFO
                startOffset = licenseLine.IndexOf(@"ASSET_INFO", StringComparison.OrdinalIgnoreCase);
                // Found without regard to case, and the offset then skips the length of
                // "ASSET_INFO=" including the equals sign.
                if (startOffset != -1)
                {
                    startOffset += "ASSET_INFO=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    result.AssetInfo = licenseLine.Substring(startOffset, endOffset - (startOffset));

                    // Remove surrounding quotes
                    if (result.AssetInfo.StartsWith("\"") && result.AssetInfo.EndsWith("\""))
                    {
                        // TrimStart and TrimEnd remove every leading and trailing quote character,
                        // not just one on each side.
                        result.AssetInfo = result.AssetInfo.TrimStart(new char[] { '\"' });
                        result.AssetInfo = result.AssetInfo.TrimEnd(new char[] { '\"' });
                    }
                }

                // VENDOR_INFO
                startOffset = licenseLine.ToUpper().IndexOf(@"VENDOR_INFO=");
                if (startOffset != -1)
                {
                    startOffset += "VENDOR_INFO=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.VendorInfo = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.VendorInfo = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }

                    // Hands the extracted text to a hook that does nothing in this class.
                    this.ReadVendorInfo(result, result.VendorInfo);
                }

                // user_info
                startOffset = licenseLine.IndexOf(@"user_info=", StringComparison.OrdinalIgnoreCase);
                // Unquoted values run to the next space, and quoted values run to the next quote;
                // a quoted value with no closing quote throws, which nulls the license.
                if (startOffset != -1)
                {
                    startOffset += "user_info=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.UserInfo = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.UserInfo = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }

                    // Hook call that does nothing in this class.
                    this.ReadUserInfo(result, result.UserInfo);
                }

                // dist_info 
                startOffset = licenseLine.IndexOf(@"dist_info=", StringComparison.OrdinalIgnoreCase);
                // Stored as raw text, with no hook call.
                if (startOffset != -1)
                {
                    startOffset += "dist_info=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.DistInfo = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.DistInfo = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }
                }

                // DUP_GROUP
                startOffset = licenseLine.IndexOf("DUP_GROUP=", StringComparison.OrdinalIgnoreCase);
                // The extracted text is turned into flags by AnalyzeDupGroup, which throws on an
                // unknown letter and so nulls the license.
                if (startOffset != -1)
                {
                    startOffset += "DUP_GROUP=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.DupGroup = this.AnalyzeDupGroup(licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1)));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.DupGroup = this.AnalyzeDupGroup(licenseLine.Substring(startOffset, endOffset - (startOffset)));
                    }
                }

                // SUITE_DUP_GROUP
                startOffset = licenseLine.IndexOf(@"SUITE_DUP_GROUP=", StringComparison.OrdinalIgnoreCase);
                // Parsed the same way as DUP_GROUP into its own property.
                if (startOffset != -1)
                {
                    startOffset += "SUITE_DUP_GROUP=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.SuiteDupGroup = this.AnalyzeDupGroup(licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1)));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.SuiteDupGroup = this.AnalyzeDupGroup(licenseLine.Substring(startOffset, endOffset - (startOffset)));
                    }
                }

                // sort
                startOffset = licenseLine.IndexOf(@"sort=", StringComparison.OrdinalIgnoreCase);
                // TryParse failure leaves SortOrder unchanged instead of throwing, unlike BORROW
                // and OVERDRAFT.
                if (startOffset != -1)
                {
                    startOffset += "sort=".Length;
                    endOffset = licenseLine.IndexOf(" ", startOffset);

                    if (endOffset == -1)
                    {
                        endOffset = licenseLine.Length;
                    }

                    int sortOrder;
                    if (Int32.TryParse(licenseLine.Substring(startOffset, endOffset - (startOffset)), out sortOrder))
                    {
                        result.SortOrder = sortOrder;
                    }
                }

                //
                // Vendor Defined Information
                //

                // VENDOR_STRING
                startOffset = licenseLine.ToUpper().IndexOf(@"VENDOR_STRING=");
                if (startOffset != -1)
                {
                    startOffset += "VENDOR_STRING=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.VendorString = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.VendorString = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }

                    // Hook call that does nothing in this class.
                    this.ReadVendorString(result, result.VendorString);
                }

                // NOTICE
                startOffset = licenseLine.ToUpper().IndexOf(@"NOTICE=");
                if (startOffset != -1)
                {
                    startOffset += "NOTICE=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.Notice = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.Notice = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }
                }

                // SIGN
                string signHeader = new string[] { "SIGN=" }.FirstOrDefault(s => licenseLine.Contains(s));

                // The Contains test is case-sensitive, while the offset search below uses
                // uppercased text.
                if (signHeader != null)
                {
                    startOffset = licenseLine.ToUpper().IndexOf(signHeader.ToUpper());
                    if (startOffset != -1)
                    {
                        startOffset += signHeader.ToUpper().Length;

                        if (licenseLine.Substring(startOffset, 1) == "\"")
                        {
                            endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                            result.Signature = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                        }
                        else
                        {
                            endOffset = licenseLine.IndexOf(" ", startOffset);

                            if (endOffset == -1)
                            {
                                endOffset = licenseLine.Length;
                            }

                            result.Signature = licenseLine.Substring(startOffset, endOffset - (startOffset));
                        }

                        if (result.Signature != null)
                        {
                            // Joining continuation lines can leave runs of spaces or tabs, and
                            // each run is collapsed to one space. Example: "AB  CD" becomes "AB
                            // CD".
                            result.Signature = Regex.Replace(result.Signature, @"\s+", " ");
                        }
                    }
                }

                // SIGN2
                startOffset = licenseLine.ToUpper().IndexOf(@"SIGN2=");
                if (startOffset != -1)
                {
                    startOffset += "SIGN2=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.Sign2 = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.Sign2 = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }

                    if (result.Sign2 != null)
                    {
                        result.Sign2 = Regex.Replace(result.Sign2, @"\s+", " ");
                    }
                }

                // SN
                startOffset = licenseLine.ToUpper().IndexOf(@"SN=");
                if (startOffset != -1)
                {
                    startOffset += "SN=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.SN = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.SN = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }
                }

                // ISSUER
                startOffset = licenseLine.ToUpper().IndexOf(@"ISSUER=");
                if (startOffset != -1)
                {
                    startOffset += "ISSUER=".Length;

                    if (licenseLine.Substring(startOffset, 1) == "\"")
                    {
                        endOffset = licenseLine.IndexOf("\"", startOffset + 1);
                        result.Issuer = licenseLine.Substring(startOffset + 1, endOffset - (startOffset + 1));
                    }
                    else
                    {
                        endOffset = licenseLine.IndexOf(" ", startOffset);

                        if (endOffset == -1)
                        {
                            endOffset = licenseLine.Length;
                        }

                        result.Issuer = licenseLine.Substring(startOffset, endOffset - (startOffset));
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception thrown while extracting fields is logged with the joined line, and
                // the result becomes null.
                PluginLogger.Instance().Error(string.Format("Error reading increment/feature line: {0}", licenseLine), err);
                result = null;
            }

            // Runs after both success and caught exceptions, so an override may receive null; the
            // early returns above never reach it.
            this.AfterReadIncrement(result);
            return result;
        }

        /// <summary>
        /// The first token is parsed without regard to case as a FLEXlmLicensePolicy. Values other
        /// than FEATURE, INCREMENT and UPGRADE fall through the switch, leaving the flag false and
        /// the result null.
        /// </summary>
        private (bool, FLEXlmLicense) AnalyzeFirstLine(string licenseLine, MatchCollection matches)
        {
            licenseLine = licenseLine.Trim();
            bool parseResult = false;
            FLEXlmLicense result = null;

            FLEXlmLicensePolicy policy;

            if (!Enum.TryParse(matches[0].Value, true, out policy))
            {
                PluginLogger.Instance().ErrorFormat("Can't find type of license: {0}. Ignoring", licenseLine);
                return (false, null);
            }

            switch (policy)
            {
                case FLEXlmLicensePolicy.FEATURE:
                case FLEXlmLicensePolicy.INCREMENT:

                    result = new FLEXlmLicense()
                    {
                        Policy = policy
                    };

                    parseResult = AnalyzeFirstLineOfFeature(matches, result);

                    break;

                case FLEXlmLicensePolicy.UPGRADE:

                    // The upgrade object is held as a FLEXlmLicense so that ReadIncrement handles
                    // it like any other; AnalyzeFirstLineOfUpgrade casts it back to set ToVersion.
                    result = new FLEXlmUpgrade()
                    {
                        Policy = policy
                    };

                    parseResult = AnalyzeFirstLineOfUpgrade(matches, result);

                    break;
            }

            if (!parseResult)
            {
                PluginLogger.Instance().ErrorFormat("Can't analyze line: {0}", licenseLine);
            }


            return (parseResult, result);
        }

        /// <summary>
        /// Expects the tokens UPGRADE, name, vendor, from-version, to-version, expiration and
        /// quantity, one more than a feature line, so quantity is read from index 6.
        /// </summary>
        private bool AnalyzeFirstLineOfUpgrade(MatchCollection matches, FLEXlmLicense result)
        {
            result.FeatureName = matches[1].Value;
            result.Vendor = this.GetVendor(matches[2].Value);
            result.Version = matches[3].Value;
            ((result as FLEXlmUpgrade)).ToVersion = matches[4].Value;

            string expDate = matches[5].Value;
            // The date text is converted by FLEXlmTools.CalculateDate and passed through
            // PluginTools.FixExpirationDate only when the conversion produced a value.
            result.ExpirationDate = FLEXlmTools.CalculateDate(expDate, PluginLogger.Instance());

            if (result.ExpirationDate != null)
                result.ExpirationDate = BravaTia.LicenseManager.Plugin.Common.PluginTools.FixExpirationDate(result.ExpirationDate.Value);

            result.Quantity = GetQuantity(matches[6].Value);

            // A quantity of -1 rejects the whole line.
            if (result.Quantity == -1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects the tokens keyword, name, vendor, version, expiration and quantity at indexes 0
        /// to 5.
        /// </summary>
        private bool AnalyzeFirstLineOfFeature(MatchCollection matches, FLEXlmLicense result)
        {
            result.FeatureName = matches[1].Value;
            result.Vendor = this.GetVendor(matches[2].Value);
            result.Version = matches[3].Value;

            string expDate = matches[4].Value;
            result.ExpirationDate = FLEXlmTools.CalculateDate(expDate, PluginLogger.Instance());

            if (result.ExpirationDate != null)
                result.ExpirationDate = BravaTia.LicenseManager.Plugin.Common.PluginTools.FixExpirationDate(result.ExpirationDate.Value);

            result.Quantity = GetQuantity(matches[5].Value);

            if (result.Quantity == -1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// "uncounted", "0" and the int maximum "2147483647" all map to the unlimited sentinel;
        /// other text goes through Int32.TryParse, and a failure is logged with the offending
        /// token. Example: "7" returns 7.
        /// </summary>
        private int GetQuantity(string quantityString)
        {
            int result = -1;

            if (quantityString == "uncounted" || quantityString == "0" || quantityString == "2147483647")
            {
                result = FLEXlmLicenseFileParser.UNLIMITED_FEATURE_QUANTITY;
            }
            else if (!Int32.TryParse(quantityString, out result))
            {
                PluginLogger.Instance().ErrorFormat("Can't parse number of licenses: {0}", quantityString);
            }

            return result;
        }

        /// <summary>
        /// Hook for subclasses that decode user_info text; the base ignores it.
        /// </summary>
        public virtual void ReadUserInfo(FLEXlmLicense result, string userInfo)
        {
            // Nothing to read by default!
        }

        /// <summary>
        /// Called at the end of ReadIncrement with the parsed license or null.
        /// </summary>
        protected virtual void AfterReadIncrement(FLEXlmLicense result)
        {
        }

        /// <summary>
        /// Hook for subclasses that decode VENDOR_INFO text; the base ignores it.
        /// </summary>
        public virtual void ReadVendorInfo(FLEXlmLicense result, string vendorInfo)
        {
        }

        /// <summary>
        /// Hook for subclasses that decode VENDOR_STRING text; the base ignores it.
        /// </summary>
        public virtual void ReadVendorString(FLEXlmLicense result, string vendorString)
        {
        }

        /// <summary>
        /// Receives the vendor token from the first line, which the base returns unchanged.
        /// </summary>
        protected virtual string GetVendor(string vendor)
        {
            return vendor;
        }

        protected internal virtual void HandleAddLicense(IList<ILicense> licenseList, ILicense lic)
        {
            // Appends without checking for duplicates.
            licenseList.Add(lic);
        }

        /// <summary>
        /// "none" and "site" are matched without regard to case. Any other text is read one
        /// character at a time, each parsed without regard to case as a FLEXlmDupGroup name and
        /// OR-ed into the result; for example, "UH" gives the U and H flags combined.
        /// </summary>
        private FLEXlmDupGroup AnalyzeDupGroup(string dupGroup)
        {
            FLEXlmDupGroup result = FLEXlmDupGroup.NONE;

            if (dupGroup.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                result = FLEXlmDupGroup.NONE;
            }
            else if (dupGroup.Equals("site", StringComparison.OrdinalIgnoreCase))
            {
                result = FLEXlmDupGroup.SITE;
            }
            else
            {
                // the fomrat: DUP_GROUP=UHD 
                foreach (char dupChar in dupGroup.ToCharArray())
                {
                    result |= (FLEXlmDupGroup)Enum.Parse(typeof(FLEXlmDupGroup), dupChar.ToString(), true);
                }
            }

            return result;
        }
    }
}
