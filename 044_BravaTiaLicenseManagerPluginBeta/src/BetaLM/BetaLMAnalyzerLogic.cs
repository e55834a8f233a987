/*
 * Turns the text report of a BetaLM license server into an ILicenseManagerAnalysis, and turns
 * '|'-separated BetaLM log lines into OUT, IN and DENIED log actions. Analyze reads the stream
 * once, front to back. AnalyzeHeader finds the users header and sets the status, and then come the
 * user rows, the package expiration rows and the PACKAGE:FEATURE rows, each section ending where
 * the next section's marker line appears. Package rows live only in a local list and are matched
 * by name to the later PACKAGE:FEATURE rows, which link each feature to its parent package and
 * pass its user rows up to that package. ConvertTimeTo_UTC, FetchTimeFromString and
 * ComputeActionTime read the zone stored by the latest Analyze or AnalyzeLogActions call, and the
 * first two also share a culture field. ValidateIsFromMaster returns the master flag that
 * AnalyzeHeader set, unless its node checks clear it.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.BetaLM.BetaLM
{
    public class BetaLMAnalyzerLogic

    {
        /// <summary>
        /// Zone in which the server's local times are read. Analyze and AnalyzeLogActions overwrite
        /// it on each call before any date is converted. A null zone makes ConvertTimeToUtc throw,
        /// and the date methods catch and log that.
        /// </summary>
        private TimeZoneInfo _timezone;
        /// <summary>
        /// Culture tried first when parsing dates. It starts as the invariant culture and is
        /// replaced by whichever culture matched in a fallback. It is never reset, so a date read
        /// in one culture makes that culture the first try for all later dates on this instance, in
        /// both date methods.
        /// </summary>
        private CultureInfo _provider = CultureInfo.InvariantCulture;


        /// <summary>
        /// Always returns an analysis. With no users header it returns only the status
        /// AnalyzeHeader set and no features. An exception anywhere in the reading marks the server
        /// Down but keeps the features already added.
        /// </summary>
        public ILicenseManagerAnalysis Analyze(StreamReader sr, TimeZoneInfo timezone)
        {
            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            _timezone = timezone;
            retval.Features = new List<ILicenseManagerFeature>();

            string responseLine;
            string header;
            string[] lines;
            string[] packageFeatureOutput;
            string[] serverUserOutput;

            // Reused across rows: in the users section it points at the feature the current row
            // belongs to, and in the last section it holds each newly created feature.
            ILicenseManagerFeature feature = null;
            // Rows of the expiration section, kept only for matching by package name in the
            // PACKAGE:FEATURE section; they never reach the result directly.
            List<BetaLMPackage> packages = new List<BetaLMPackage>();

            try
            {
                PluginLogger.Instance().Info("Start reading BetaLM license output");
                if (!sr.EndOfStream)
                {
                    // Consumes every line up to and including the users header, so the reader then
                    // stands at the first user row.
                    header = AnalyzeHeader(sr, retval);

                    if (string.IsNullOrEmpty(header))
                    {
                        return retval;
                    }

                    //iterate until we see the gap between Features used and Expirations
                    string featuresGap = "";
                    // AnalyzeHeader returns either an empty string, handled above, or a line
                    // holding this marker, so this check holds whenever it is reached.
                    if (header.Contains("USER NAME@HOST"))
                    {
                        //Check if we need to retrieve Features that are being used by Users
                        PluginLogger.Instance().Info("Start reading features information...");

                        while (!sr.EndOfStream)
                        {
                            featuresGap = sr.ReadLine();
                            // Blank rows are skipped without ending the section; only a STATUS
                            // REPORT line or the end of the stream ends it, and that line is
                            // consumed.
                            if (string.IsNullOrEmpty(featuresGap.Trim()))
                            {
                                continue;
                            }
                            if (featuresGap.Contains("STATUS REPORT"))
                            {
                                break;
                            }
                            lines = featuresGap.Split(Convert.ToChar("|"));
                            // At least four columns are needed because user@host, feature name and
                            // start time are read from columns 0, 1 and 3. Shorter rows are only
                            // logged at debug level.
                            if (lines.Count() > 3)
                            {
                                /*Example outputs:
                                 *user@host(:0)              | MODELCHECK       |                   | Mon Aug 15 17:22:29 2016
                                 *user@host(:0)              | betaspice^        1 | PACKAGE:MODELBUILD | Mon Aug 15 17:19:58 2016
                                 *user@host(:0)              | MODELCHECK       | MODELBUILD        | Mon Aug 15 17:19:58 2016
                                 */

                                bool isFeatureAvailable = false;

                                //Look if we have created this feature already
                                foreach (var existingFeature in retval.Features)
                                {
                                    // Lookup is by the trimmed name in column 1, so a second user
                                    // of the same feature adds a row to that feature instead of
                                    // creating a duplicate. The loop does not break, so the last
                                    // match wins.
                                    if (existingFeature.Name == lines[1].Trim())
                                    {
                                        isFeatureAvailable = true;
                                        feature = existingFeature;
                                    }
                                }

                                if (!isFeatureAvailable) //Create new feature and Add to features collection
                                {
                                    // A feature made here carries only its name, vendor and user
                                    // rows. Quantity, in-use count, expiration dates and parent
                                    // package are filled in only if the PACKAGE:FEATURE section
                                    // names it later.
                                    feature = new LicenseManagerFeature();
                                    feature.ActiveLicenses = new List<ILicenseInUse>();
                                    feature.Vendor = "BetaLM";
                                    feature.Name = lines[1].Trim();  //Add Feature name
                                    feature.Version = "";
                                    retval.Features.Add(feature);
                                }

                                ILicenseInUse info = new LicenseUsage();

                                //Add License information
                                serverUserOutput = lines[0].Split(Convert.ToChar("@"));
                                // A first column with no '@' drops the row silently. With more
                                // than one '@', only the text between the first and second '@' is
                                // used as the host.
                                if (serverUserOutput.Count() > 1)
                                {
                                    //Add License user
                                    info.LicenseUser = new Common.User(serverUserOutput[0].Trim());

                                    //Add License password
                                    info.Password = "";

                                    //Add License start time
                                    info.LmStartTime = ConvertTimeTo_UTC(lines[3].Trim());

                                    //Add Workstation name
                                    int index = serverUserOutput[1].IndexOf('(');
                                    // IndexOf returns -1 when there is no "(", and the host part
                                    // is then taken whole.
                                    info.WorkstationName = index >= 0 ? serverUserOutput[1].Substring(0, index) : serverUserOutput[1].Trim(); //Remove port number in workstation name
                                    // Copied from the feature now, and overwritten with the parent
                                    // package's type when the PACKAGE:FEATURE section matches this
                                    // feature.
                                    info.LicenseType = feature.LicenseType;

                                    feature.ActiveLicenses.Add(info);


                                }
                            }
                            else
                            {
                                PluginLogger.Instance().Debug("BetaLM->Analyze: could not process feature line");
                            }
                        }
                        PluginLogger.Instance().Info("Finished reading features information...");
                    }

                    //Start reading expiration dates

                    while (!sr.EndOfStream)
                    {
                        // Lines between the users section and the expiration header are discarded.
                        // If the header never comes, this loop runs to the end of the stream.
                        header = sr.ReadLine();
                        if (header.Contains("ISSUED") && header.Contains("EXPIRE") && header.Contains("CREDIT")) //Found header, break
                        {
                            break;
                        }
                    }

                    // False when the expiration header was missing or was the last line. Both
                    // remaining sections are then skipped, and the features from the users section
                    // are returned as they stand.
                    if (!sr.EndOfStream)
                    {
                        PluginLogger.Instance().Info("Start reading expiration information...");
                        string[] packageInfo;

                        int credit = 0;
                        while (!sr.EndOfStream)
                        {
                            /*
                                PACKAGE               ISSUED     | EXPIRE         | CREDIT       |
                                ------------------------------------+----------------+--------------+------------
                                MATLAB                Apr 10 2012 | permanent      |        50000 |
                                SIMULINK              Apr 10 2012 | permanent      |            0 |
                                HDL_CODEGEN_PRODUCTS  Apr 10 2012 | permanent      |            0 |
                                SIMSCAPE              Apr 10 2012 | permanent      |            0 |
                                SIMULINK_COMPILER     Apr 10 2012 | permanent      |            0 |
                                MATLAB_DISTRIB_COMPUT Apr 10 2012 | permanent      |            0 |
                                PACKAGE:FEATURE | LIC_LIS_PK | USED | AVAIL |

                            
                             */

                            responseLine = sr.ReadLine();
                            // The PACKAGE:FEATURE header ends this section and is consumed here,
                            // so the next section starts at its first data row.
                            if (responseLine.Contains("PACKAGE:FEATURE")) //Found header, break
                            {
                                break;
                            }

                            packageInfo = responseLine.Split(Convert.ToChar("|"));
                            // The dashed separator row has no '|' and splits into a single part,
                            // so it fails this check, as do blank rows.
                            if (packageInfo.Count() > 3)
                            {
                                BetaLMPackage item = new BetaLMPackage();
                                // The issue date has a column of its own, or follows the package name
                                // in the first column, as in the example above; the later columns then
                                // move one to the left.
                                int issued = packageInfo.Count() > 4 ? 1 : 0;
                                // With four columns, the first column is trimmed and split at its
                                // first space only: 'MATLAB' followed by spaces and the issue text
                                // gives 'MATLAB' and the space-led issue text, which is trimmed
                                // below. A first column without a space yields one part and an
                                // empty issue text.
                                string[] nameAndIssued = issued == 1 ? new[] { packageInfo[0], packageInfo[1] } : packageInfo[0].Trim().Split(new[] { ' ' }, 2);
                                item.PackageName = nameAndIssued[0].Trim();
                                // An empty or unreadable issue text goes through the full culture
                                // search in ConvertTimeTo_UTC and ends as SqlDateTime.MinValue.
                                item.IssueDate = ConvertTimeTo_UTC(nameAndIssued.Length > 1 ? nameAndIssued[1].Trim() : "");
                                // Text that matches none of the formats, such as 'permanent',
                                // comes back as DateTime.MinValue. Unlike the issue date, this
                                // value is not converted to UTC before it is passed to the
                                // PluginTools helper.
                                item.ExpirationDate = FetchTimeFromString(packageInfo[issued + 1].Trim());
                                item.ExpirationDate = PluginTools.FixExpirationDate(item.ExpirationDate);
                                // A credit column such as '   50000 ' is trimmed and parsed to
                                // 50000. Anything non-numeric, including an empty column, gives 0
                                // and a debug entry.
                                if (int.TryParse(packageInfo[issued + 2].Trim(), out credit))
                                {
                                    item.Credit = credit;
                                }
                                else
                                {
                                    PluginLogger.Instance().Debug(string.Format("Could not process credit for package {0}. Credit value {1} is not numeric.", item.PackageName, packageInfo[issued + 2]));
                                    item.Credit = 0;
                                }

                                // Package names are not made unique: two rows with the same name
                                // are both kept, and both supply expiration entries to the
                                // matching rows below.
                                packages.Add(item);
                            }
                        }

                        PluginLogger.Instance().Info("Finished reading expiration information...");
                    }

                    //Start reading Features
                    if (!sr.EndOfStream)
                    {
                        PluginLogger.Instance().Info("Start reading Package:Features information...");

                        // This section has no end marker; rows are read until the stream ends.
                        while (!sr.EndOfStream)
                        {
                            {
                                responseLine = sr.ReadLine();
                                if (string.IsNullOrEmpty(responseLine.Trim()))
                                {
                                    continue;
                                }

                                // Column 0 holds 'PACKAGE:FEATURE', column 1 the quantity and
                                // column 2 the count in use, and column 4 is read by
                                // CalcLicenseInUse. A row with fewer columns than an index read
                                // throws IndexOutOfRangeException, which ends the whole parse in
                                // the catch below.
                                lines = responseLine.Split(Convert.ToChar("|"));
                                packageFeatureOutput = lines[0].Split(Convert.ToChar(":"));
                                // Holds one entry for each package row whose name equals the
                                // package part, so a package with no row gives an empty list. The
                                // same list object is given both to a package created on this row
                                // and to the feature, so the two share it.
                                List<IExpirationDate> expirationDates = new List<IExpirationDate>();
                                //Add All Fetaures of the Selected Package
                                foreach (var p in packages.Where(p => p.PackageName == packageFeatureOutput[0].Trim()))
                                {
                                    IExpirationDate ed = new FeatureExpirationDate();
                                    ed.ExpirationDate = p.ExpirationDate;
                                    ed.IssuingDate = p.IssueDate;
                                    ed.Quantity = p.Credit;
                                    expirationDates.Add(ed);
                                }
                                string packageName = packageFeatureOutput[0].Trim();
                                string featureName;
                                // 'MODELBUILD:MODELCHECK' gives package MODELBUILD and feature
                                // MODELCHECK. 'MATLAB' alone names both the package and the
                                // feature. Two or more ':' give an empty feature name.
                                if (packageFeatureOutput.Length == 2)
                                {
                                    featureName = packageFeatureOutput[1].Trim();
                                }
                                else
                                {
                                    if (packageFeatureOutput.Length == 1)
                                    {
                                        //Features are the same as Package Name
                                        featureName = packageFeatureOutput[0].Trim();
                                    }
                                    else
                                    {
                                        featureName = "";
                                    }
                                }
                                int quantity = 0;
                                int numberOfLicensesInUse = 0;

                                // SingleOrDefault throws InvalidOperationException if more than
                                // one feature already carries the package name, and the catch
                                // below turns that into a Down status.
                                ILicenseManagerFeature featurePackage = retval.Features.Where(f => f.Name == packageName).SingleOrDefault();
                                int licenseInUse = 0;
                                //Parse String to Int
                                if (Int32.TryParse(lines[2], out numberOfLicensesInUse))
                                {
                                    licenseInUse = numberOfLicensesInUse;
                                }

                                // The first row naming a package creates it with that row's
                                // quantity and in-use count; later rows of the same package only
                                // add their in-use count. For example, rows 'MODELBUILD:MODELCHECK
                                // | 10 | 2' and 'MODELBUILD:DESIGN | 10 | 3' leave MODELBUILD with
                                // quantity 10 and 5 in use.
                                if (featurePackage == null)
                                {
                                    //This is a package -> Create Package feature (Parent) and add expiration dates
                                    featurePackage = new LicenseManagerFeature();
                                    featurePackage.Name = packageName;
                                    featurePackage.Vendor = "BetaLM";
                                    featurePackage.Version = "";

                                    //Parse String to Int
                                    if (Int32.TryParse(lines[1], out quantity))
                                    {
                                        featurePackage.Quantity = quantity;
                                    }
                                    else
                                    {
                                        featurePackage.Quantity = 0;
                                    }
                                    // Only a row with a feature part marks a newly created package
                                    // Floating. A one-part row leaves FeatureKind as the
                                    // constructor set it.
                                    if (packageFeatureOutput.Length == 2) //Consider it as a floating license
                                    {
                                        featurePackage.FeatureKind = FeatureKind.Floating;
                                    }
                                    //Parse String to Int
                                    featurePackage.NumberOfLicensesInUse = licenseInUse;
                                    featurePackage.ExpirationDates = expirationDates;
                                    retval.Features.Add(featurePackage);
                                }
                                else
                                {
                                    featurePackage.NumberOfLicensesInUse += licenseInUse;
                                }

                                //Add Single feature
                                bool isFeatureAvailable = false;
                                // The search covers every feature, packages included. For a
                                // one-part row it finds the package just created and updates it in
                                // place instead of adding a duplicate.
                                foreach (var existingFeature in retval.Features)
                                {

                                    if (existingFeature.Name == featureName)
                                    {
                                        isFeatureAvailable = true;

                                        // A feature points to its package only when the names
                                        // differ, so a package never becomes its own parent.
                                        existingFeature.ParentPackage = (existingFeature.Name != packageName) ? featurePackage : null;

                                        // Replaces, rather than merges with, any dates set by an
                                        // earlier row that named the same feature.
                                        existingFeature.ExpirationDates = expirationDates;
                                        // Computed once per matching feature and given to every
                                        // one of its user rows.
                                        int numOfLicenses = CalcLicenseInUse(lines);
                                        if (existingFeature.ActiveLicenses != null)
                                        {
                                            // Features first seen in this section have no user
                                            // rows here. Each user row found takes the package's
                                            // license type and is also added to the package's own
                                            // list, so the package lists the users of all its
                                            // features.
                                            foreach (var usageInfo in existingFeature.ActiveLicenses)
                                            {
                                                usageInfo.LicenseType = featurePackage.LicenseType;
                                                usageInfo.NumOfLicenses = numOfLicenses;

                                                //Add workstation to Package

                                                if ((featurePackage != null) && (existingFeature.Name != packageName))
                                                {
                                                    if (featurePackage.ActiveLicenses == null)
                                                    {
                                                        featurePackage.ActiveLicenses = new List<ILicenseInUse>();
                                                    }

                                                    featurePackage.ActiveLicenses.Add(usageInfo);
                                                }
                                            }
                                        }
                                        //Parse String to Int
                                        if (Int32.TryParse(lines[1], out quantity))
                                        {
                                            existingFeature.Quantity = quantity;
                                        }
                                        else
                                        {
                                            existingFeature.Quantity = 0;
                                        }
                                        //Parse String to Int
                                        if (Int32.TryParse(lines[2], out numberOfLicensesInUse))
                                        {
                                            existingFeature.NumberOfLicensesInUse = numberOfLicensesInUse;
                                        }
                                        else
                                        {
                                            existingFeature.NumberOfLicensesInUse = 0;
                                        }

                                    }
                                }

                                // Features named neither in the users section nor by an earlier
                                // row are created here, without user rows.
                                if (!isFeatureAvailable)   //This is a new Feature -> Create feature and add expiration dates
                                {
                                    feature = new LicenseManagerFeature();
                                    feature.Vendor = "BetaLM";
                                    feature.Name = featureName;
                                    feature.Version = "";
                                    feature.ParentPackage = (feature.Name != packageName) ? featurePackage : null;
                                    //Parse String to Int
                                    if (Int32.TryParse(lines[1], out quantity))
                                    {
                                        feature.Quantity = quantity;
                                    }
                                    else
                                    {
                                        feature.Quantity = 0;
                                    }
                                    //Parse String to Int
                                    if (Int32.TryParse(lines[2], out numberOfLicensesInUse))
                                    {
                                        feature.NumberOfLicensesInUse = numberOfLicensesInUse;
                                    }
                                    else
                                    {
                                        feature.NumberOfLicensesInUse = 0;
                                    }
                                    feature.ExpirationDates = expirationDates;
                                    retval.Features.Add(feature);
                                }

                            }
                        }

                        PluginLogger.Instance().Info("Finished reading Package:Features information...");
                    }
                }

                PluginLogger.Instance().Info("Finished reading BetaLM license file");
                return retval;
            }
            catch (Exception ex)
            {
                // Reached on any exception while reading or parsing. The status becomes Down with
                // 'No features found', but the features and header fields already set stay in the
                // result.
                retval.Header.Status = LicenseManagerStatus.Down;
                retval.Header.StatusDescription = new OutputState()
                {
                    Message = "No features found"
                };
                PluginLogger.Instance().Error(string.Format("Error reading Beta LM server. No features found"), ex);
                return retval;
            }
        }


        //Thu Sep 13 14:59:57 2012.
        protected DateTime ConvertTimeTo_UTC(string time)
        {
            // Stays SqlDateTime.MinValue unless a parse succeeds, because parse results go to a
            // separate variable. Callers get that minimum for empty or unreadable text.
            DateTime result = (DateTime)SqlDateTime.MinValue;

            try
            {
                // Runs of whitespace become one space, so a single-digit day padded with two
                // spaces still matches the 'ddd MMM d' pattern.
                time = Regex.Replace(time, @"\s+", " ");
                // Weekday-led forms as in the user rows, month-led forms with a clock time, and a
                // weekday-led form without time. The 'hh' form accepts only twelve-hour values.
                string[] formatStrings = { "ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy", "ddd MMM dd hh:mm:ss yyyy", "MMM dd yyyy HH:mm:ss", "MMM dd yyyy H:mm:ss", "ddd MMM dd yyyy" };
                DateTime resultAsTime;
                if (DateTime.TryParseExact(time.Trim(), formatStrings, _provider, DateTimeStyles.None, out resultAsTime))
                {
                    // The parsed time is taken as local to _timezone and moved to UTC. A time that
                    // falls in the zone's skipped hour makes ConvertTimeToUtc throw; the catch
                    // below logs it and the minimum is returned.
                    result = TimeZoneInfo.ConvertTimeToUtc(resultAsTime, _timezone);
                }
                else
                {
                    //Try to analyze the String to DateTime with CultureInfo.CurrentCulture Provider
                    if (DateTime.TryParseExact(time.Trim(), formatStrings, CultureInfo.CurrentCulture, DateTimeStyles.None, out resultAsTime))
                    {
                        // Storing the culture makes it the first try for every later date on this
                        // instance, in this method and in FetchTimeFromString.
                        _provider = CultureInfo.CurrentCulture;
                        PluginLogger.Instance().Info(string.Format("Changing culture info to: {0}", _provider.Name));
                        result = TimeZoneInfo.ConvertTimeToUtc(resultAsTime, _timezone);
                    }
                    else
                    {
                        //Try to analyze the String to DateTime with another CultureInfo
                        bool dateAnalysed = false;
                        PluginLogger.Instance().Info(string.Format("Can't parse date: {0}. Trying to locate another culture info", time));
                        DateTime startTime = DateTime.Now;
                        // Every installed culture is tried in turn until one parses, which can
                        // take a while, hence the elapsed time logged below. If none matches, an
                        // error entry is written and the minimum is returned.
                        foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures))
                        {
                            if (DateTime.TryParseExact(time.Trim(), formatStrings, culture, DateTimeStyles.None, out resultAsTime))
                            {
                                _provider = culture;
                                result = TimeZoneInfo.ConvertTimeToUtc(resultAsTime, _timezone);
                                PluginLogger.Instance().Info(string.Format("Found matching CultureInfo {0} for date: {1}. Result date is: {2}", culture.Name, time, resultAsTime.ToString("G")));
                                dateAnalysed = true;
                                break;
                            }


                        }
                        TimeSpan totalCultureInfoAnalysis = DateTime.Now.Subtract(startTime);
                        PluginLogger.Instance().Debug(string.Format("Total CultureInfo check time: {0}", totalCultureInfoAnalysis.ToString()));
                        if (!dateAnalysed)
                        {
                            PluginLogger.Instance().Error(string.Format("Can't convert String: {0} to DateTime", time));
                        }
                    }
                }

            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Can't convert String: {0} to DateTime", time), e);
            }

            return result;
        }


        protected DateTime FetchTimeFromString(string time)
        {
            // Unlike ConvertTimeTo_UTC, this returns the parsed value as read, without a zone
            // conversion. result is also the out target of every TryParseExact, and a failed
            // attempt sets it to DateTime.MinValue, so unparsable text yields DateTime.MinValue.
            // Only an exception before the first parse, such as from null text, leaves the
            // SqlDateTime minimum.
            DateTime result = (DateTime)SqlDateTime.MinValue;

            try
            {
                time = Regex.Replace(time, @"\s+", " ");
                string[] formatStrings = { "ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy", "ddd MMM dd hh:mm:ss yyyy", "MMM dd yyyy HH:mm:ss", "MMM dd yyyy H:mm:ss", "ddd MMM dd yyyy" };

                if (DateTime.TryParseExact(time.Trim(), formatStrings, _provider, DateTimeStyles.None, out result))
                {
                    return result;
                }
                //Try to analyze the String to DateTime with CultureInfo.CurrentCulture Provider
                if (DateTime.TryParseExact(time.Trim(), formatStrings, CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
                {
                    _provider = CultureInfo.CurrentCulture;
                    PluginLogger.Instance().Info(string.Format("Changing culture info to: {0}", _provider.Name));

                    return result;
                }

                //Try to analyze the String to DateTime with another CultureInfo
                PluginLogger.Instance().Info(string.Format("Can't parse date: {0}. Trying to locate another culture info", time));
                DateTime startTime = DateTime.Now;
                // Runs the same full culture search as ConvertTimeTo_UTC; the first culture that
                // parses is stored and its value is returned at once.
                foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures))
                {
                    if (DateTime.TryParseExact(time.Trim(), formatStrings, culture, DateTimeStyles.None, out result))
                    {
                        _provider = culture;
                        PluginLogger.Instance().Info(string.Format("Found matching CultureInfo {0} for date: {1}. Result date is: {2}", culture.Name, time, result.ToString("G")));

                        return result;
                    }
                }

                TimeSpan totalCultureInfoAnalysis = DateTime.Now.Subtract(startTime);
                PluginLogger.Instance().Debug(string.Format("Total CultureInfo check time: {0}", totalCultureInfoAnalysis.ToString()));
                PluginLogger.Instance().Error(string.Format("Can't convert String: {0} to DateTime", time));

            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Can't convert String: {0} to DateTime", time), e);
            }
            return result;
        }

        /// <summary>
        /// Calculates how many Licenses are being used by each user of the given feature:
        /// Num of Licenses Used / value of the fifth column (if both are positive)
        /// </summary>
        /// <param name="output">Columns of the feature line</param>
        /// <returns>The Number of Licenses Used</returns>
        private int CalcLicenseInUse(string[] output)
        {
            int intResult;
            // With 6 in column 2 and 4 in column 4, the result is 6 / 4 = 1, because integer
            // division drops the remainder. A zero, negative or non-numeric value in either column
            // gives 0. The array needs at least five elements, or the read of output[4] throws.
            if (Int32.TryParse(output[4].Trim(), out intResult))
            {
                int used;
                if (Int32.TryParse(output[2].Trim(), out used))
                {
                    if (used > 0 && intResult > 0)
                    {

                        return used / intResult;
                    }
                    return 0;
                }

                return 0;

            }
            return 0;
        }

        /// <summary>
        /// Ignores the status output and always reports Unknown.
        /// </summary>
        internal LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.Unknown;
        }

        public bool ValidateIsFromMaster(LicenseOutput licenseOutput, ILicenseManagerAnalysis analysis, Char isTriad)
        {
            // Only a three-node setup, marked by '1', on a local execution is checked. Any other
            // call returns true without touching the header.
            if (isTriad != '1') return true;
            // do quick return of true for remote connections 
            if (licenseOutput.ExecutionEnvironment == CommandExecutionEnvironment.Remote)
            {
                return true;
            }

            // Exactly three nodes are required; a missing list or any other count clears
            // IsFromMaster and returns false.
            if (null == analysis.LicenseServerNodes || analysis.LicenseServerNodes.Count != 3)
            {
                PluginLogger.Instance().WarnFormat("Request with unexpected server nodes from host: {0}@{1}", licenseOutput.Port, licenseOutput.Host);
                analysis.Header.IsFromMaster = false;
                return false ;
            }
                

            // Exactly one node may be flagged as master; none or several clear the flag and return
            // false.
            List<ILicenseManagerNode> masterNodes = analysis.LicenseServerNodes.ToList().FindAll(lm => lm.IsMaster);
            if (null == masterNodes || masterNodes.Count != 1)
            {
                PluginLogger.Instance().WarnFormat("Request with unspecified Master from host: {0}@{1}", licenseOutput.Port, licenseOutput.Host);
                analysis.Header.IsFromMaster = false;
                return false;
            }
            
            // now all verification is done
            ILicenseManagerNode master = masterNodes[0];

            // The port is compared as text, so node port 1234 matches only the exact string
            // '1234'. A mismatch in either host or port clears the flag.
            if (!master.SameHost(licenseOutput.HostSynonyms) || 
                master.Port.ToString() != licenseOutput.Port)
            {
                analysis.Header.IsFromMaster = false;
                PluginLogger.Instance().DebugFormat("Request from non Master host: {0}@{1}", licenseOutput.Port, licenseOutput.Host);
            }
            // When every check passes, this is the flag already in the header, which AnalyzeHeader
            // set to true on the users header or to false on the not-master message. The checks
            // above can only clear it, never set it.
            return analysis.Header.IsFromMaster;
        }

        /// <summary>
        ///  Reads lines until the header of the users section (containing "USER NAME@HOST")
        ///  or a "Not a Master instance of License daemon" message is found.
        /// </summary>
        /// <param name="sr"></param>
        /// <param name="retval"></param>
        /// <returns>header line for getting users or an empty string if not found</returns>
        public string AnalyzeHeader(StreamReader sr, ILicenseManagerAnalysis retval)
        {
            /*
Not a Master instance of License
daemon.  Please contact your LAG Administrator for details.
*/

            {
                string headerLine = "";
                // Output with neither marker (the tool's own error, e.g. no connection) means the
                // server is down; the last line read is kept as the reason.
                retval.Header.Status = LicenseManagerStatus.Down;
                while (!sr.EndOfStream)
                {
                    string responseLine = sr.ReadLine();
                    // Each line read replaces the description, so when no marker appears the last
                    // line read remains as the reason. An empty stream leaves the description as
                    // it was.
                    retval.Header.StatusDescription = new OutputState() { Message = responseLine };


                    // This message ends the scan with an empty return, so Analyze stops with no
                    // features and status Unknown rather than Down.
                    if (responseLine.Contains("Not a Master instance of License daemon"))
                    {
                        retval.Header.Status = LicenseManagerStatus.Unknown;
                        retval.Header.IsFromMaster = false;
                        retval.Header.StatusDescription = new OutputState() { Message = "Not a Master instance of License daemon" };
                        break;
                    }

                    
                    if (responseLine.Contains("USER NAME@HOST"))
                    {

                        headerLine = responseLine; // Take the header line of the users section.
                        // The report carries no request time, so it is cleared; the master's
                        // report means the server is up.
                        retval.Header.RequestTimeUtc = null;
                        retval.Header.Status = LicenseManagerStatus.Up;
                        retval.Header.IsFromMaster = true;
                        retval.Header.StatusDescription = new OutputState() { Message = "ok" };
                        break;
                    }
                }
                return headerLine;
            }
        }


        //Beta LM Log Actions

        /*
        INOUT#MASTER2IN#<user>@<host>#1.0#Sat Aug 13 17:15:59 2016#Sat Aug 13 17:15:59 2016

        INOUT#MASTER2IN#<user>@<host>#1.0#Sat Aug 13 17:31 2016#Sat Aug 13 17:53 2016

DENY#EDAADV#<user>@<host>#Sat Jul 23 17:40:15 2016#:The maximum number of <EDAADV> licenses have already been checked out

NOTE#<LICENSE>#<user>@<host>#<version>#<license date and time>,<request date and time>Type

ABORT#<LICENSE>#<user>@<host>#<version>#<license date and time>,<request date and time>,<abort date and time>#

CROSSGROUPDENY#<LICENSE>#<user>@<host>#<version>#<date and time>,#:NOT AVAILABLE IN THIS PROJECT GROUP

CROSSGROUPDENY#<LICENSE>#<user>@<host>#<date and time>#:NOT AVAILABLE IN THIS PROJECT GROUP
         */
        public IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor, TimeZoneInfo timezone)
        {

            IList<ILogAction> logActions = new List<ILogAction>();

            // Stored for ComputeActionTime, which converts every action time from this zone.
            _timezone = timezone;

            // Lines are handled in order, one at a time. Blank lines, and lines with any part
            // count other than four or five, are skipped without a log entry.
            foreach (string logaction in logActionData)
            {
                if (string.IsNullOrWhiteSpace(logaction))
                {
                    continue;
                }
                string[] lineParts = logaction.Split("|".ToCharArray());

                // Four "|" parts are a denial line, five an in/out line (feature, user@host,
                // version, out time, in time).
                if (lineParts.Count() == 4)
                {
                    //Analyze Denial Log Action
                    analyzeDenyLine(lmServerTimestamp, lineParts, logActions);
                }
                else if (lineParts.Count() == 5)
                {
                    analyzeInOutLogLine(lmServerTimestamp, lineParts, logActions);
                }

            }
            return logActions;
        }

        /// <summary>
        /// Each in/out line yields two actions, OUT then IN, with the same feature, user,
        /// workstation and vendor. The version in column 2 is not read.
        /// </summary>
        private void analyzeInOutLogLine(DateTime lmServerTimestamp, string[] lineParts, IList<ILogAction> res)
        {
            LogAction action = new LogAction();
            LogAction inAction = null;

            //1. Parsing FeatureName
            action.FeatureName = lineParts[0].Trim();

            //2. Split UserName and Workstation name from parts[1] -> Format: username@machine
            string[] userInfo = lineParts[1].Trim().Split("@".ToCharArray());

            // The user column must contain '@'; without it, reading userInfo[1] throws, and
            // nothing in this call chain catches that, so the whole AnalyzeLogActions call fails.
            action.UserName = userInfo[0];
            // A trailing '(:0)' is cut by its four characters, so 'host(:0)' becomes 'host'; any
            // other suffix stays in the name.
            if (userInfo[1].EndsWith("(:0)"))
            {
                action.WorkstationName = userInfo[1].Substring(0, userInfo[1].Length - 4);
            }
            else
            {
                action.WorkstationName = userInfo[1];
            }

            action.Vendor = "BetaLM";


            // The IN action is made from the OUT action only after the shared fields are filled
            // in; type, time text and value are then set on each one separately.
            inAction = new LogAction(action);
            action.ActionType = LogAction.OUT;
            inAction.ActionType = LogAction.IN;

            // The time columns are used untrimmed, and ComputeActionTime parses them with
            // DateTimeStyles.None, so they must carry no surrounding spaces to yield a UTC time.
            action.ActionTimeStr = lineParts[3];
            inAction.ActionTimeStr = lineParts[4];
            action.Value = OutInValue.OUT;
            inAction.Value = OutInValue.IN;


            // Each time is converted on its own; a failed parse of one does not stop the other,
            // and both actions are still added.
            ComputeActionTime(lmServerTimestamp, action);
            ComputeActionTime(lmServerTimestamp, inAction);
            // Adding the log out action
            res.Add(action);
            // Adding the log in action
            res.Add(inAction);
        }

        private void analyzeDenyLine(DateTime lmServerTimestamp, string[] lineParts, IList<ILogAction> res)
        {
            LogAction action = new LogAction();

            //1. Parsing FeatureName
            action.FeatureName = lineParts[0].Trim();

            //2. Split UserName and Workstation name from parts[1] -> Format: username@machine
            string[] userInfo = lineParts[1].Trim().Split("@".ToCharArray());

            action.UserName = userInfo[0];
            if (userInfo[1].EndsWith("(:0)"))
            {
                action.WorkstationName = userInfo[1].Substring(0, userInfo[1].Length - 4);
            }
            else
            {
                action.WorkstationName = userInfo[1];
            }

            action.Vendor = "BetaLM";

            action.ActionType = LogAction.DENIED;

            // The fourth column holds the time and the message joined by ':', and splitting at the
            // last ':' keeps the colons of the clock in the time. For '<weekday> <month> <day>
            // 17:40:15 <year>:No licenses', the time is everything before the final ':' and the
            // message is 'No licenses'. A ':' inside the message would move the split into the
            // message, and a column with no ':' makes Substring throw.
            string lastPart = lineParts[3].Trim();
            int separatorIndex = lastPart.LastIndexOf(':');
            string timeStr = lastPart.Substring(0, separatorIndex);
            string error = lastPart.Substring(separatorIndex + 1, lastPart.Length - separatorIndex - 1);

            action.ActionTimeStr = timeStr.Trim();
            action.Value = OutInValue.DENIED;
            action.DenialCategory = DenialCategory.Licensing;
            action.DenialType = DenialType.LicenseUnavailable;
            action.DenialErrorMsg = error.Trim();
            action.IsFalseDenial = '0';

            ComputeActionTime(lmServerTimestamp, action);


            res.Add(action);

        }

        /// <summary>
        /// Fills ActionTimeUtc from ActionTimeStr. Null text leaves the action untouched, including
        /// LicsrvTimestamp.
        /// </summary>
        private void ComputeActionTime(DateTime lmServerTimestamp, ILogAction action)
        {
            try
            {
                if (action.ActionTimeStr != null)
                {
                    DateTimeFormatInfo dateTimeFormat = new DateTimeFormatInfo();
                    dateTimeFormat.FullDateTimePattern = "ddd MMM dd HH:mm:ss yyyy";

                    // Set before parsing, so the server timestamp is recorded even when the time
                    // text fails to parse.
                    action.LicsrvTimestamp = lmServerTimestamp;

                    DateTime actionTime;
                    // Only this one pattern is accepted, with none of the culture fallbacks of
                    // ConvertTimeTo_UTC. A new DateTimeFormatInfo is culture-independent, so
                    // English day and month abbreviations are expected.
                    if (!DateTime.TryParseExact(action.ActionTimeStr, "ddd MMM dd HH:mm:ss yyyy", dateTimeFormat,
                        DateTimeStyles.None, out actionTime))
                    {
                        PluginLogger.Instance().ErrorFormat(
                            "Error ComputeActionTime for action time :{0} ",
                            action.ActionTimeStr);
                        // On a mismatch, ActionTimeUtc keeps whatever value it had, and only an
                        // error entry is written.
                        return;
                    }
                        


                    // Read as local time in the zone most recently stored by AnalyzeLogActions or
                    // Analyze.
                    action.ActionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(actionTime, _timezone);


                }

            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Error ComputeActionTime for action time :{0} ", action.ActionTimeStr), e);
            }
        }

    }

    #region Private Classes

    /// <summary>
    /// One row of the expiration section. IssueDate is already UTC from ConvertTimeTo_UTC, while
    /// ExpirationDate holds the value as parsed and then passed to the PluginTools helper. Credit
    /// becomes the Quantity of each expiration entry built from the row.
    /// </summary>
    internal class BetaLMPackage
    {
        public string PackageName { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int Credit { get; set; }
    }
    #endregion Private Classes
}
