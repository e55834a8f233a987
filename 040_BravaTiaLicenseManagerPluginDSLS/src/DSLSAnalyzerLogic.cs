/*
 * Turns the text output of a license administration tool into a license-manager analysis: the
 * features, their expiration entries, and the users holding each license. Analyze reads the whole
 * stream, and SetData splits it on the "admin >" prompt into seven sections. The sections are
 * parsed in a fixed order: the tool version first, because it decides which tag spellings later
 * steps match, then the server, the fixed-width feature table, the date culture and the usage
 * lines. InitLMResult then joins the parsed users to features by name, version, license type and
 * customer id. The parse steps share the instance fields, so their order matters and each run
 * depends on state left by the steps before it.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.DSLS.DSLS;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    /// <summary>
    /// An instance carries parse state between calls. Analyze replaces Server and DslsUserList on
    /// each call, but once a culture has been chosen, _ciInitialized stays true, so later Analyze
    /// calls on the same instance keep that culture and its conversion function.
    /// </summary>
    public class DSLSAnalyzerLogic
    {
        /// <summary>
        /// Filled by SetServerConfig; InitLMResult only reads its Name, for the error log.
        /// </summary>
        protected DslsServer Server { get; set; }

        /// <summary>
        /// Built by SetFeatureConfig. SetUserConfig then adds usage counts to the inuse field of
        /// its entries, and InitLMResult reads the list last, so CreateFeature sees the summed
        /// counts.
        /// </summary>
        protected List<DslsFeature> Features { get; set; }

        /// <summary>
        /// Filled by ConvertDslsUserList, where a borrow row and its matching lend row that come
        /// one after the other are merged into one entry.
        /// </summary>
        protected List<DslsUser> DslsUserList { get; set; }

        /// <summary>
        /// Used only when the execution environment is Client, to convert parsed local times to
        /// UTC.
        /// </summary>
        private TimeZoneInfo _timeZone;
        /// <summary>
        /// Stays null until SetToolVersion parses it. Versions below 6.212.0 switch every tag to
        /// its spaced form, such as "inuse :". Only versions strictly above 6.212.0 turn on the
        /// by-user parsing of allocation lines, so exactly 6.212.0 gets neither behavior.
        /// </summary>
        private Version _toolVersion;
        /// <summary>
        /// Set to true once a culture is fixed, either from the Analyze argument or by
        /// FindProvider. While true, FindProvider skips culture detection.
        /// </summary>
        private bool _ciInitialized = false;
        /// <summary>
        /// Chosen before any usage time is parsed. ConvertTimeToUtc is used when a culture is
        /// known, and ConvertTimeTo_UTC, which searches formats and cultures, when none was found.
        /// SetData calls FindProvider before SetUserConfig so that this delegate is already set
        /// when it is invoked.
        /// </summary>
        private TimeConversionDelegate TimeConversionFunction;

        /// <summary>
        /// DSLS output time format is system independent, but is depends of current culture info of the system
        /// CultureInfo provider is used to convert data to machine type
        /// </summary>
        private CultureInfo _provider = CultureInfo.InvariantCulture;

        /// <summary>
        /// Always returns a result object. When parsing fails, its header already carries the Error
        /// status and message that SetData wrote, and the Features and Vendors lists are not
        /// created.
        /// </summary>
        internal ILicenseManagerAnalysis Analyze(StreamReader sr, TimeZoneInfo tz, bool showAllocationsAsUsage, CommandExecutionEnvironment envr, CultureInfo licenseOutputCultureInfo)
        {
            // A culture passed by the caller skips detection. When it is null, FindProvider tries
            // to infer the culture later from the usage section.
            if (licenseOutputCultureInfo != null)
            {
                // Values came from the method args have the highest priority
                PluginLogger.Instance().InfoFormat("CultureInfo: {0} was sent in message and will be used to parse dates", licenseOutputCultureInfo.Name);
                // This culture is used directly by DateTime.Parse in ConvertTimeToUtc for every
                // usage time.
                _provider = licenseOutputCultureInfo;
                TimeConversionFunction = ConvertTimeToUtc;
                _ciInitialized = true;
            }
            _timeZone = tz;
            ILicenseManagerAnalysis retval = new LicenseManagerAnalysis();
            // The whole output is read into memory because the split on the prompt marker needs
            // the complete text.
            string inputContent = sr.ReadToEnd();
            // A fresh server and user list per call keep an earlier run's entries out of this
            // result. Features is replaced later, in SetData.
            this.Server = new DslsServer();

            DslsUserList= new List<DslsUser>();

            // InitLMResult runs only after a full successful parse. Otherwise the header keeps the
            // error status that SetData set.
            if (this.SetData(inputContent, retval, showAllocationsAsUsage, envr))
            {
                this.InitLMResult(retval);
            }
            return retval;
        }

        #region conversion to JALDEREN data

        /// <summary>
        /// Builds the result from Features and DslsUserList. For each feature it creates a result
        /// feature, adds one expiration entry per procurement, and attaches as active licenses
        /// every parsed user that matches it. Any uncaught exception stops the loop and switches
        /// the header to Error, but features added before the failure stay in the list.
        /// </summary>
        private void InitLMResult(ILicenseManagerAnalysis retval)
        {
            try
            {
                PluginLogger.Instance().Debug("Creating ILicenseManagerAnalysis result");
                retval.Features = new List<ILicenseManagerFeature>();
                retval.Vendors = new List<IVendorDetails>();
                // The status starts as OK and is overwritten only by the outer catch.
                retval.Header.Status = LicenseManagerStatus.OK;
                retval.Header.StatusDescription = new OutputState { Message = "ok" };

                PluginLogger.Instance().Debug("Looping Features");
                foreach (DslsFeature dslsfeature in this.Features)
                {
                    {
                        PluginLogger.Instance().DebugFormat("Feature: {0}", dslsfeature.FeatureName);
                        // CreateFeature maps the model and license type columns to a LicenseTypes
                        // value and builds the "customerId_country" AdditionalKey that the
                        // duplicate check and the user match below depend on.
                        ILicenseManagerFeature olmfeature = CreateFeature(dslsfeature);
                        
                        // Duplicate feature check 
                        if (retval.Features.Where(f => f.Name == olmfeature.Name && f.Version == olmfeature.Version &&
                        f.LicenseType == olmfeature.LicenseType && string.Equals(f.AdditionalKey, olmfeature.AdditionalKey))
                            .Count() > 0)
                        {
                            // Features from SetFeatureConfig differ by model, but different models
                            // can map to the same license type here. For example, a
                            // "ConcurrentUser" model and an empty model both become Floating, so
                            // the second one is reported as a duplicate. Only the first feature
                            // with a given key appears in the result.
                            PluginLogger.Instance().ErrorFormat("Duplicate feature name: {0}. Ignoring", dslsfeature.FeatureName);
                        }
                        else
                        {
                            retval.Features.Add(olmfeature);
                        }
                        

                        PluginLogger.Instance().Debug("Expiration");
                        // After the merge in SetFeatureConfig, a feature that came from several
                        // table lines has one procurement per line, so it gets one expiration
                        // entry per line.
                        if (dslsfeature.Procurements != null)
                        {
                            foreach (DslsFeatureProcurements procur in dslsfeature.Procurements)
                            {
                                PluginLogger.Instance().InfoFormat("Adding procurement for feature: {0} version: {1} - Issuing date: {2}, Expiration date: {3}, Quantity: {4}",
                                        dslsfeature.FeatureName, dslsfeature.Version,
                                        procur.StartDate, procur.ExpirationDate, procur.Quantity);

                                olmfeature.ExpirationDates.Add(new FeatureExpirationDate
                                {
                                    ExpirationDate = procur.ExpirationDate,
                                    Quantity = procur.Quantity,
                                    IssuingDate = procur.StartDate
                                }
                            );
                            }
                        }

                        // A user matches when name and license type are equal, and the version is
                        // either equal or, for a feature marked VersionIsFixed, begins with the
                        // feature version (feature "5" matches user version "5.1"). The customer
                        // test is a prefix test on AdditionalKey, so customer "123" matches the
                        // key "123_FR" whatever the country.
                        List<DslsUser> dslsUserFeatureList = DslsUserList.Where(usr => usr.feature == olmfeature.Name && //name
                            (usr.version == olmfeature.Version || (olmfeature.Version != null && usr.version != null && dslsfeature.VersionIsFixed && usr.version.StartsWith(olmfeature.Version))) && //version
                            usr.license_type == olmfeature.LicenseType && //license_type
                            olmfeature.AdditionalKey.StartsWith($"{usr.customer_id}_") ) //customer location
                            .ToList();

                        PluginLogger.Instance().DebugFormat("Looping Users, total number of users - {0}, selected by user name '{1}', version '{2}', license type '{3}'",
                            dslsUserFeatureList.Count(), olmfeature.Name, olmfeature.Version, Enum.GetName(typeof(LicenseTypes), olmfeature.LicenseType));

                        foreach (DslsUser user in dslsUserFeatureList)
                        {
                            PluginLogger.Instance().DebugFormat("User: {0}", user.name);
                            ILicenseInUse usage = new LicenseUsage();
                            usage.LicenseType = olmfeature.LicenseType;
                            IUser u = new User(user.name);

                            usage.LicenseUser = u;
                            usage.LicenseVersion = user.version;
                            // number_of_lics is "1" unless a tokens count was read from the usage
                            // line. A non-numeric value throws FormatException, which reaches the
                            // outer catch.
                            usage.NumOfLicenses = int.Parse(user.number_of_lics);
                            try
                            {
                                // The start time is stored as a UTC tick count string. A blank
                                // value (" " or "") makes long.Parse throw FormatException, which
                                // the inner catch does not take, so the whole result becomes
                                // Error. A null value throws ArgumentNullException, which the
                                // inner catch logs before skipping only this user.
                                string timestamp = user.start_time_utc_ticks;
                                usage.LmStartTime = new DateTime(long.Parse(timestamp), DateTimeKind.Utc);
                                usage.WorkstationName = user.workstation.ToLower();
                                usage.Password = user.pswd;
                                // Any value other than exactly "false" counts as borrowed.
                                usage.Borrowed = user.borrowed.Equals("false") ? 0 : 1;
                                if (usage.Borrowed == 1)
                                {
                                    // The linger time is the number of seconds from the start of
                                    // use to the hold-until time. A start of 10:00 and a
                                    // hold-until of 12:00 give 7200.
                                    DateTime lingerUntil = new DateTime(long.Parse(user.linger_time), DateTimeKind.Utc);
                                    usage.LingerTime = Convert.ToInt32(lingerUntil.Subtract(usage.LmStartTime).TotalSeconds);
                                }
                                olmfeature.ActiveLicenses.Add(usage);
                            }
                            catch (ArgumentNullException e)
                            {
                                PluginLogger.Instance().Error("Failed to add active license, one of the argument is null", e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Server.Name is already set here, because SetServerConfig runs before
                // InitLMResult can be reached.
                PluginLogger.Instance().Error($"Error reading DSLS server: {Server.Name}", e);
                retval.Header.Status = LicenseManagerStatus.Error;
                retval.Header.StatusDescription = new OutputState { Message = "Error occurred" };
            }
            PluginLogger.Instance().Debug("InitLMResult Finished");
        }

        /// <summary>
        /// Converts a DSLS feature to an ILicenseManagerFeature with empty usage and expiration lists
        /// </summary>
        /// <param name="dslsfeature">The feature read from the license output</param>
        /// <returns>The ILicenseManagerFeature based on feature info</returns>
        private static ILicenseManagerFeature CreateFeature(DslsFeature dslsfeature)
        {
            // Builds a result feature with empty usage and expiration lists. The license type
            // first comes from the LicenseType column: empty or "Floating" gives Floating, and any
            // other value gives Local.
            ILicenseManagerFeature olmfeature = new LicenseManagerFeature();
            olmfeature.Name = dslsfeature.FeatureName;
            olmfeature.Version = dslsfeature.Version;
            olmfeature.Quantity = dslsfeature.Total;
            // This is read after SetUserConfig has added every matching usage header's count into
            // inuse.
            olmfeature.NumberOfLicensesInUse = dslsfeature.inuse;
            //default value
            olmfeature.LicenseType = string.IsNullOrEmpty(dslsfeature.license_type) || dslsfeature.license_type.Equals("Floating") ? LicenseTypes.Floating : LicenseTypes.Local;

            //vendor
            olmfeature.Vendor = dslsfeature.Vendor;

            //License model
            if (!string.IsNullOrEmpty(dslsfeature.license_model))
            {
                // A known model overrides the type taken from the LicenseType column: NamedUser
                // gives NamedUser, ConcurrentUser gives Floating and Token gives Token. Any other
                // model keeps the type from the column.
                if (dslsfeature.license_model.Equals(NAMED_USER))
                {
                    olmfeature.LicenseType = LicenseTypes.NamedUser;
                }
                else if (dslsfeature.license_model.Equals(CONCURRENT_USER))
                {
                    olmfeature.LicenseType = LicenseTypes.Floating;
                }
                else if (dslsfeature.license_model.Equals(TOKEN))
                {
                    olmfeature.LicenseType = LicenseTypes.Token;
                }
            }

            //max usage
            if (!string.IsNullOrEmpty(dslsfeature.max_usage_period) && olmfeature.LicenseType == LicenseTypes.NamedUser && dslsfeature.max_usage_period == "1")
            {
                // Only a NamedUser feature whose MaxUsagePeriod is exactly "1" becomes
                // LocalByConsumption. This check runs after the model mapping, so a Token model
                // never reaches this case.
                olmfeature.LicenseType = LicenseTypes.LocalByConsumption;
            }
            // For example, customer "123" and country "FR" give "123_FR". InitLMResult matches
            // users by the part before the underscore.
            olmfeature.AdditionalKey = $"{dslsfeature.CustomerID}_{dslsfeature.CustomerCountry}";            

            IVendorDetails olmvendor = new VendorDetails();
            olmvendor.Name = olmfeature.Vendor;

            // Both lists start empty; InitLMResult fills them with procurements and matching
            // users.
            olmfeature.ActiveLicenses = new List<ILicenseInUse>();
            olmfeature.ExpirationDates = new List<IExpirationDate>();

            return olmfeature;
        }
        #endregion

        #region inputcontent analysis - just split parts and set to list

        /// <summary>
        /// Returns true only when the output splits into exactly seven sections and every parse
        /// step finishes without throwing. Sections 0, 2, 3 and 4 are read as tool header, server,
        /// feature table and usage; sections 1, 5 and 6 are not read. Every failure path writes an
        /// Error status and message into retval.
        /// </summary>
        public bool SetData(string inputContent, ILicenseManagerAnalysis retval, bool showAllocationsAsUsage, CommandExecutionEnvironment envr)
        {
            bool success = false;
            try
            {
                // The prompt is matched literally; it contains no regex metacharacters.
                Regex r = new Regex("admin >");

                string[] licenseConfigCollection = r.Split(inputContent);

                // Seven parts mean six prompts in the text. Any other count, such as output cut
                // short by a failed command, is reported as an invalid format.
                if (licenseConfigCollection.Length == 7)
                {
                    string usersConfig = licenseConfigCollection[4].Trim();

                    // The tool writes a connection error as the start of the usage section, so
                    // that section is checked before anything is parsed.
                    if (usersConfig.StartsWith("No server connection") || usersConfig.StartsWith("Connection lost"))
                    {
                        string message = "License Server reports a Connection Error";
                        retval.Header.Status = LicenseManagerStatus.Error;
                        retval.Header.StatusDescription = new OutputState { Message = message };
                        PluginLogger.Instance().ErrorFormat("{0}:\r\n{1}", message, inputContent);
                    }
                    else
                    {
                        // The order is required. The tool version picks the tags for the server
                        // and usage parsing, the features must exist before FindProvider compares
                        // them with usage, and FindProvider sets TimeConversionFunction before
                        // SetUserConfig calls it.
                        SetToolVersion(licenseConfigCollection[0].Trim());
                        SetServerConfig(licenseConfigCollection[2].Trim());
                        Features = SetFeatureConfig(licenseConfigCollection[3]);
                        FindProvider(usersConfig);
                        SetUserConfig(usersConfig, showAllocationsAsUsage, envr);
                        success = true;
                    }
                }
                else
                {
                    retval.Header.Status = LicenseManagerStatus.Error;
                    retval.Header.StatusDescription = new OutputState { Message = "Invalid License Output format" };
                    PluginLogger.Instance().ErrorFormat("Content license output can't be split to subparts properly. Will be abandoned:\r\n{0}", inputContent);
                }
            }
            catch (Exception e)
            {
                // An exception from any step, such as a malformed version string or a usage line
                // with too few fields, fails the whole analysis rather than one entry.
                var s = "Error in License Output analyzing";
                retval.Header.Status = LicenseManagerStatus.Error;
                retval.Header.StatusDescription = new OutputState { Message = s };
                PluginLogger.Instance().Error($"{s}:\r\n{inputContent}", e);
            }
            return success;
        }

        /// <summary>
        /// Runs culture detection only when no culture was given to Analyze. DSLSFeaturesAnalyzer
        /// reads the usage lines and compares them with the parsed Features and the time zone to
        /// pick a culture. When it returns null, usage times go through the format-list converter
        /// instead.
        /// </summary>
        private void FindProvider(string usagePart)
        {
            if (!_ciInitialized) // no input from server object
            {
                PluginLogger.Instance().InfoFormat("Trying to initialize culture info. Tool version: {0}", _toolVersion);
                DSLSFeaturesAnalyzer featureAnalyzer = new DSLSFeaturesAnalyzer();
                List<DSLSFeatureInUsage> featuresUsage = featureAnalyzer.ReadFeaturesFromLicenseUsagePart(usagePart);
                CultureInfo newCI = featureAnalyzer.CompareFeaturesInInfoAndUsage(featuresUsage, Features, _timeZone);
                if (newCI == null)
                {
                    PluginLogger.Instance().Info("Not able to locate culture info according to output data. Will use old date conversion method");
                    TimeConversionFunction = ConvertTimeTo_UTC;
                }
                else
                {
                    PluginLogger.Instance().InfoFormat("New culture info: [{0}] was located and will be used to parse usage times", newCI.EnglishName);
                    _provider = newCI;
                    TimeConversionFunction = ConvertTimeToUtc;
                }
                // Set on both outcomes, so detection runs at most once per instance.
                _ciInitialized = true;
            }
        }

        /// <summary>
        /// Takes the text between the version tag and "Built on" as the version. For example,
        /// "License Administration Tool Version 6.212.0 Built on ..." gives 6.212.0. A string that
        /// Version cannot parse throws to SetData's catch. A missing tag only logs, and
        /// _toolVersion keeps its earlier value.
        /// </summary>
        private void SetToolVersion(string toolConfig)
        {
            int curIndex = toolConfig.IndexOf(TOOL_VERSION);
            if (curIndex > -1)
            {
                curIndex += TOOL_VERSION.Length;
                int endIndex = toolConfig.IndexOf("Built on", curIndex);
                if (endIndex > -1)
                {
                    string strVersion = toolConfig.Substring(curIndex, endIndex - curIndex).Trim();
                    _toolVersion = new Version(strVersion);
                    PluginLogger.Instance().Info($"License Administration Tool Version: {_toolVersion.ToString()}");
                }
                else
                {
                    PluginLogger.Instance().Error($"Can't find License Administration Tool Version. text: \r\n{toolConfig}");
                }
            }
            else
            {
                PluginLogger.Instance().Error($"Can't find License Administration Tool Version. Unknown syntax text: \r\n{toolConfig}");
            }
        }

        /// <summary>
        /// The one signature shared by both converters, so SetUserConfig can call whichever
        /// FindProvider or Analyze chose.
        /// </summary>
        private delegate DateTime? TimeConversionDelegate(string time, TimeZoneInfo timezone, CultureInfo provider, CommandExecutionEnvironment envr);
        /// <summary>
        /// Parses with the single known culture and returns null, after logging, on any failure.
        /// Callers store a blank tick string when they get null.
        /// </summary>
        private static DateTime? ConvertTimeToUtc(string time, TimeZoneInfo timezone, CultureInfo provider, CommandExecutionEnvironment envr)
        {
            DateTime? retval = null;
            try
            {
                DateTime dTime = DateTime.Parse(time, provider);
                PluginLogger.Instance().DebugFormat("Success converting: [{0}] to: [{1}] using provider: {2}", time, dTime, provider.EnglishName);
                retval = ConvertTimeToUtcByExecutionEnvironment(dTime, envr, timezone);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error($"Can't convert String: [{time}] to DateTime using provider: {provider.EnglishName}", e);
            }
            return retval;
        }

        /// <summary>
        /// Converts usage time to UTC
        /// </summary>
        /// <param name="time">Usage time (without time zone, supposing that this is UTC)</param>
        /// <param name="timezone">Timezone to convert to</param>
        /// <param name="provider">CultureData used to retrieve datetime. DSLS write date according to operating system culture</param>
        /// <returns>DateTime indicating the time given in UTC timezone</returns>
        public static DateTime? ConvertTimeTo_UTC(string time, TimeZoneInfo timezone, CultureInfo provider, CommandExecutionEnvironment envr)
        {
            DateTime? retval = null;
            try
            {
                DateTime dTime;
                // Each time is tried against this list in four stages: the given culture, then the
                // current culture, then every installed Win32 culture, then a free-form
                // DateTime.TryParse. The first stage that succeeds wins.
                string[] formats = new string[] {
                    "MMM d yyyy HH:mm:ss",
                    "MMM dd yyyy HH:mm:ss",
                    "MMM d, yyyy HH:mm:ss tt",
                    "MMM dd, yyyy HH:mm:ss tt",
                    "MMM d, yyyy H:mm:ss tt",
                    "MMM dd, yyyy H:mm:ss tt",
                    "MMM dd, yyyy h:mm:ss tt",
                    "MMM dd, yyyy hh:mm:ss tt",
                    "MMM d, yyyy h:mm:ss tt",
                    "dd.MM.yyyy HH:mm:ss",
                    "dd.MM.yyyy HH:mm:ss tt",
                    "dd.mm.yyyy h:mm:ss tt",
                    "dd.mm.yyyy hh:mm:ss tt",
                    "dd MMM, yyyy HH:mm:ss tt",
                    "d MMM, yyyy H:mm:ss tt",
                    "dd MMM, yyyy H:mm:ss tt",
                    "dd MMM, yyyy h:mm:ss tt",
                    "dd MMM, yyyy hh:mm:ss tt",
                    "d MMM, yyyy h:mm:ss tt",
                    "d.mm.yyyy hh:mm:ss",
                    "dd.m.yyyy h:mm:ss tt",
                    "dd.mm.yyyy hh:mm:ss tt",
                    "d-MMM-yyyy h:mm:ss tt",
                    "dd-MMM-yyyy HH:mm:ss",
                    "dd-MMM-yyyy H:mm:ss",
                    "dd MMM yyyy H:mm:ss",
                    "d MMM yyyy H:mm:ss",
                    "yyyy.MM.dd. H:mm:ss",
                    "yyyy.M.d tt H:mm:ss",
                    "d.M.yy H:mm:ss",
                    "d/MM/yy H:mm:ss",
                    "dd/MM/yy HH:mm:ss",
                    "dd/MM/yyyy HH:mm:ss",
                    "M/dd/yy h:mm:ss tt",
                    "M/d/yy h:mm:ss tt",
                    "dd/MM/yy hh:mm:ss tt"
                 };
                // AllowWhiteSpaces lets padding around the parts match. The input is also trimmed
                // first.
                if (DateTime.TryParseExact(time.Trim(), formats, provider, DateTimeStyles.AllowWhiteSpaces, out dTime))
                {
                    retval = ConvertTimeToUtcByExecutionEnvironment(dTime, envr, timezone);
                }
                else if (DateTime.TryParseExact(time.Trim(), formats, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dTime))
                {
                    // provider is a by-value parameter, so this change only shows in the log line.
                    // The caller's _provider stays as it was, and the next call searches again.
                    provider = CultureInfo.CurrentCulture;
                    PluginLogger.Instance().Info($"Changing culture info to: {provider.Name}");
                    retval = ConvertTimeToUtcByExecutionEnvironment(dTime, envr, timezone);
                }
                else
                {
                    bool culture_found = false;
                    PluginLogger.Instance().Info($"Can't parse date: {time}. Trying to locate another culture info");
                    DateTime start = DateTime.Now;
                    // Tries each installed culture in enumeration order and stops at the first one
                    // that parses the string. This can be slow, so the elapsed time is logged.
                    foreach (CultureInfo cInfo in CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures))
                    {
                        if (DateTime.TryParseExact(time.Trim(), formats, cInfo, DateTimeStyles.AllowWhiteSpaces, out dTime))
                        {
                            provider = cInfo;
                            retval = ConvertTimeToUtcByExecutionEnvironment(dTime, envr, timezone);
                            PluginLogger.Instance().Info($"Found matching CultureInfo {cInfo.Name} for date: {time}. Result date is: {dTime.ToString("G")}");
                            culture_found = true;
                            break;
                        }
                    }
                    TimeSpan ts = DateTime.Now.Subtract(start);
                    PluginLogger.Instance().Debug($"Total CultureInfo check time: {ts.ToString()}");
                    if (!culture_found)
                    {
                        // and last try
                        PluginLogger.Instance().DebugFormat("Trying to convert [{0}] to machine familiar format", time);
                        // The last attempt uses the current culture's default parsing, without the
                        // format list.
                        if (DateTime.TryParse(time.Trim(), out dTime))
                        {
                            PluginLogger.Instance().DebugFormat("Success converting: [{0}] to: [{1}]", time, dTime);
                            retval = ConvertTimeToUtcByExecutionEnvironment(dTime, envr, timezone);
                        }
                        else
                        {
                            PluginLogger.Instance().Error($"Can't convert String: {time} to DateTime");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error($"Can't convert String: {time} to DateTime", e);
            }
            return retval;
        }

        /// <summary>
        /// Server treats the parsed time as the local time of the machine running the code and
        /// converts it with ToUniversalTime. Client treats it as time in the given zone; for
        /// example, 10:00 in a UTC+2 zone becomes 08:00 UTC. Any other environment value returns
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ConvertTimeToUtcByExecutionEnvironment(DateTime dTime, CommandExecutionEnvironment envr, TimeZoneInfo timeZone)
        {
            DateTime retval = DateTime.MinValue;
            if (envr == CommandExecutionEnvironment.Server)
            {
                retval = dTime.ToUniversalTime();
            }
            else if (envr == CommandExecutionEnvironment.Client)
            {
                retval = TimeZoneInfo.ConvertTimeToUtc(dTime, timeZone);
            }
            return retval;
        }

        /// <summary>
        /// Reads the usage section line by line as a small state machine. A line with the release
        /// tag starts a feature context. A line with the internal-id tag starts a user that
        /// inherits that context. A line with the granted-since tag fills in user details and
        /// completes the user. Completed users are kept as dictionaries and converted and merged by
        /// ConvertDslsUserList.
        /// </summary>
        private void SetUserConfig(string usersConfig, bool showAllocations, CommandExecutionEnvironment envr)
        {
            PluginLogger.Instance().Debug("SetUserConfig STARTED");
            Match m;
            // Splitting on '\n' and trimming each line also removes the '\r' of CRLF output.
            String[] usersConfigCollection = usersConfig.Split('\n');            
            for (int i = 0; i < usersConfigCollection.Length; i++)
            {
                usersConfigCollection[i] = usersConfigCollection[i].Trim();
            }

            // Convert to the list for easy line management
            List<string> usersConfigList = new List<string>();
            usersConfigList = usersConfigCollection.ToList<string>();

            // Ignore first line
            if (usersConfigList[0].StartsWith("getLicenseUsage -all"))
            {
                // Drops the echoed command line. The line after it is then removed unconditionally
                // as the blank line that follows.
                usersConfigList.RemoveAt(0);
            }
            // Ignore empty line
            usersConfigList.RemoveAt(0);

            // Last element might be empty - remove it
            if (usersConfigList.Count > 0 && usersConfigList[usersConfigList.Count - 1].Length == 0)
            {
                // A trailing newline leaves one empty entry at the end.
                usersConfigList.RemoveAt(usersConfigList.Count - 1);
            }
            // Assing as an array
            usersConfigCollection = usersConfigList.ToArray();
            usersConfigList = null;

            PluginLogger.Instance().Debug("User section of output file is normalized");

            // Context from the latest feature header, copied into every user created until the
            // next header. userWorkstation holds the word after the release tag and is stored in
            // releaseNO_field.
            DslsFeature actual_feature = null;
            string feature = string.Empty, version = null, userWorkstation = string.Empty, licenseModel = string.Empty;
            string customerId = string.Empty;

            // A null name_field means the dictionary holds no user yet; every flush checks this
            // before adding it to userLists.
            Dictionary<string, string> user = CreateUserList();
            List<Dictionary<string, string>> userLists = new List<Dictionary<string, string>>();

            PluginLogger.Instance().Debug("Lists created");

            // Tag spellings for tool version 6.212.0 and later. They are used as regex patterns;
            // targetIdTag captures the text between "targetId:" and "licenseId:".
            string releaseNoTag = "maxReleaseNumber:",
                   internalIdTag = "internal Id:",
                   inuseTag = "inuse:",
                   licenseTypeTag = "type:",
                   targetIdTag = "targetId: (.*) licenseId:",
                   tokensTag = "tokens:",
                   customerIdTag = "customerId:";

            // Older tools put a space before each colon.
            if (_toolVersion < new Version("6.212.0"))
            {
                releaseNoTag = "release :";
                internalIdTag = "consolidation :";
                inuseTag = "inuse :";
            }

            string grantedSinceTag = "granted since:";

            if (_toolVersion < new Version("6.212.0"))
            {
                grantedSinceTag = "granted since :";
            }

            PluginLogger.Instance().Debug("Looping usersConfigCollection");
            for (int loopCount = 0; loopCount < usersConfigCollection.Length; loopCount++)
            {
                //'maxReleaseNumber:' is the part of 'CustomVersion:' string that we search for a new licencse
                if (new Regex(releaseNoTag).IsMatch(usersConfigCollection[loopCount]))
                {// new feature section
                    PluginLogger.Instance().InfoFormat("Reading usage for feature: {0}", usersConfigCollection[loopCount]);
                    // The first space-separated token carries feature and version together;
                    // DSLSTools.GetFeatureAndVersion splits them.
                    feature = usersConfigCollection[loopCount].Split(' ')[0].Trim();
                    Tuple<string, string> featureAndVersion = DSLSTools.GetFeatureAndVersion(usersConfigCollection[loopCount].Split(' ')[0].Trim());
                    feature = featureAndVersion.Item1;
                    version = featureAndVersion.Item2;

                    // Captures a whitespace character and the word after the release tag. When
                    // there is no match, the value is empty.
                    m = new Regex(releaseNoTag + "(?<GroupToCapture>\\s\\w*)").Match(usersConfigCollection[loopCount]);
                    userWorkstation = m.Groups["GroupToCapture"].Value.Trim();

                    // The count must be followed by whitespace to match. When there is no match,
                    // TryParse leaves actual_in_use at 0.
                    m = new Regex(inuseTag + "(?<GroupToCapture>\\s*\\d+\\s)").Match(usersConfigCollection[loopCount]);
                    int actual_in_use = 0;
                    int.TryParse(m.Groups["GroupToCapture"].Value.Trim(), out actual_in_use);

                    // Also needs trailing whitespace. An empty model then fails both the feature
                    // lookup below and the Token check for granted lines.
                    m = new Regex(licenseTypeTag + "(?<GroupToCapture>\\s*\\w*\\s)").Match(usersConfigCollection[loopCount]);
                    licenseModel = m.Groups["GroupToCapture"].Value.Trim();

                    m = new Regex(customerIdTag + "(?<GroupToCapture>\\s*\\w*\\s*)").Match(usersConfigCollection[loopCount]);
                    customerId = m.Groups["GroupToCapture"].Value.Trim();

                    PluginLogger.Instance().DebugFormat("Feature: {0} Version: [{1}], releaseNO: {2}, inuse: {3}, licenseModel: {4}, customerId: {5}", feature, version, userWorkstation, actual_in_use, licenseModel, customerId);

                    // A feature that was dropped as superseded or expired, or never parsed, gives
                    // null. Its in-use count is then not summed, and no start time is set for its
                    // granted lines.
                    actual_feature = Features.Where(f => f.FeatureName == feature && f.Version == version && f.license_model == licenseModel && f.CustomerID == customerId).FirstOrDefault();

                    // sum up the number of license in use (will be need in case of showAllocation is false)
                    if (actual_feature != null)
                    {
                        // Several header lines can refer to the same parsed feature, so their
                        // counts add up. For example, 2 and 3 give inuse 5.
                        actual_feature.inuse += actual_in_use;
                    }

                    //check if the new line is newly created or update
                    if (user[DslsUser.name_field] != null)
                    {
                        // A new header completes any user still pending from the previous feature.
                        userLists.Add(user);
                        user = CreateUserList();
                    }
                }
                //'internal Id:' is when we parse the new user
                else if (new Regex(internalIdTag).IsMatch(usersConfigCollection[loopCount]))
                {
                    // section of new user begins  - create it in poolDictionary
                    if (user[DslsUser.name_field] != null) // user was previously used
                    {
                        // The pending user is saved before the dictionary is replaced for the new
                        // one.
                        userLists.Add(user);
                    }
                    string usageLine = usersConfigCollection[loopCount];
                    user = CreateUserList();
                    user[DslsUser.feature_field] = feature;
                    user[DslsUser.version_field] = version;
                    user[DslsUser.releaseNO_field] = userWorkstation;
                    user[DslsUser.type_field] = licenseModel;
                    user[DslsUser.customer_id_field] = customerId;

                    // In case of showAllocation option is true in configuration - extract information from current usage line (if it exist)
                    if (_toolVersion > new Version("6.212.0") & showAllocations == true)
                    {
                        PluginLogger.Instance().DebugFormat("Try matching user data from line: {0}", usageLine);
                        // For example, "by user: u1 on host: ws-01 (x7)" gives name "u1",
                        // workstation "ws-01" and unique_id "(x7)", with the parentheses kept.
                        // Groups.Count is 4 because group 0 is the whole match.
                        m = new Regex("by user:\\s+(?<name>.*\\S.*)\\s+on host:\\s+(?<workstation>[\\w\\.-]+)\\s+(?<unique_id>\\([\\w\\.-]+\\))").Match(usageLine);
                        if (m.Success && m.Groups.Count == 4)
                        {
                            string n = m.Groups["name"].Value;
                            string u = m.Groups["workstation"].Value;
                            string unique = m.Groups["unique_id"].Value;
                            PluginLogger.Instance().DebugFormat("Matches found: name<{0}>, workstation<{1}>, unique_id<{2}>", n, u, unique);
                            user[DslsUser.workstation_field] = u;
                            user[DslsUser.user_unique_id_field] = unique;
                            user[DslsUser.name_field] = n;
                            user[DslsUser.borrowed_field] = "false";
                            user[DslsUser.borrowed_type_field] = "";
                            user[DslsUser.number_of_lics_field] = "1";
                        }
                    }

                    // get other user-related info
                    m = new Regex(grantedSinceTag + "(?<GroupToCapture>(.\\w*)*)").Match(usersConfigCollection[loopCount]);
                    if (m.Success)
                    {
                        string strTime = m.Groups["GroupToCapture"].Value.Trim();
                        int pos = strTime.IndexOf("  last used at", StringComparison.InvariantCultureIgnoreCase);
                        if (pos > 0)
                        {
                            strTime = strTime.Remove(pos);
                        }
                        // A failed conversion stores " ", which later makes long.Parse throw
                        // FormatException in ConvertDslsUserList or InitLMResult.
                        DateTime? dt = TimeConversionFunction(strTime, _timeZone, _provider, envr);
                        if (dt != null)
                            user[DslsUser.start_time_utc_ticks_field] = dt.Value.Ticks.ToString();
                        else
                            user[DslsUser.start_time_utc_ticks_field] = " ";
                    }

                }
                //'granted since:' is for borrowed licenses
                else if (usersConfigCollection[loopCount].IndexOf(grantedSinceTag, StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    // The first three whitespace-separated tokens are read as workstation, unique
                    // id and user name. A line with fewer than three tokens throws, and SetData
                    // turns that into an error for the whole analysis.
                    string[] split = usersConfigCollection[loopCount].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    user[DslsUser.workstation_field] = split[0];
                    user[DslsUser.user_unique_id_field] = split[1];
                    user[DslsUser.name_field] = split[2];
                    user[DslsUser.number_of_lics_field] = "1";

                    // Token usage lines are not preceded by an internal-id line, so the header
                    // context is copied here instead.
                    if (licenseModel.Equals(TOKEN))
                    {
                        user[DslsUser.feature_field] = feature;
                        user[DslsUser.version_field] = version;
                        user[DslsUser.releaseNO_field] = userWorkstation;
                        user[DslsUser.type_field] = licenseModel;
                        user[DslsUser.customer_id_field] = customerId;
                    }
                    
                    bool isBorrowed = false;

                    // target id part exist - that mean that the usage is borrowed
                    m = new Regex(targetIdTag).Match(usersConfigCollection[loopCount]);
                    if (m.Success)
                    {
                        isBorrowed = true;
                        user[DslsUser.borrowed_field] = "true";
                        user[DslsUser.borrowed_type_field] = m.Groups[1].Value;
                    }
                    else
                    {
                        user[DslsUser.borrowed_field] = "false";
                        user[DslsUser.borrowed_type_field] = "";
                    }

                    m = new Regex(grantedSinceTag + "(?<GroupToCapture>(.\\w*)*)").Match(usersConfigCollection[loopCount]);
                    if (m.Success)
                    {
                        String strTime = m.Groups["GroupToCapture"].Value.Trim();
                        string holdUntil = "";

                        // A borrowed line reads "<granted> hold until: <linger>". It is cut into
                        // the grant time and the hold-until time, which are parsed separately.
                        if (isBorrowed && strTime.Contains("hold until:"))
                        {
                            // borrowed license linger time exist
                            int holdUntilpos = strTime.IndexOf("hold until:");
                            holdUntil = strTime;
                            strTime = strTime.Substring(0, holdUntilpos).Trim(); // keep only granted since
                            holdUntil = holdUntil.Substring(holdUntilpos + "hold until:".Length).Trim(); // keep only hold until                            
                        }

                        // "<granted> tokens: 3" leaves "<granted>" as the time and sets
                        // number_of_lics to "3". If no digits follow, the count stays "1".
                        if (strTime.Contains(tokensTag)) //translation to the tool language does not affect text "tokens"
                        {
                            // tokens are reported as part of granted since date of the line, separate number of token from granted since string
                            int tokensPos_start = strTime.IndexOf(tokensTag);
                            string holdTokens = strTime.Substring(tokensPos_start + tokensTag.Length).Trim();

                            strTime = strTime.Substring(0, tokensPos_start).Trim(); // keep only granted since
                            
                            m = new Regex("(?<GroupToCapture>\\d+)").Match(holdTokens);  //grab the number of tokens in use
                            if (m.Success)
                            {
                                user[DslsUser.number_of_lics_field] = m.Groups[1].Value;
                            }
                        }

                        if (actual_feature != null)
                        {
                            // && binds tighter than ||. The start time is set for NamedUser
                            // without showAllocations, and for every Token feature. In other cases
                            // the value from the internal-id line stays, or "" when there was
                            // none.
                            if (actual_feature.license_model.Equals(NAMED_USER) && (showAllocations == false) || actual_feature.license_model.Equals(TOKEN))
                            {// ignore - allocation case is not aggregated
                                DateTime? dt = TimeConversionFunction(strTime, _timeZone, _provider, envr);
                                if (dt != null)
                                    user[DslsUser.start_time_utc_ticks_field] = dt.Value.Ticks.ToString();
                                else
                                    PluginLogger.Instance().Error($"Can't parse date: {m.Groups["GroupToCapture"].Value}");
                            }
                        }
                        // A linger time is stored only for borrowed usage with a hold-until part.
                        // Everything else gets " ", which InitLMResult never parses because it
                        // reads linger only for borrowed users.
                        if (isBorrowed && !string.IsNullOrEmpty(holdUntil))
                        {
                            DateTime? dt = TimeConversionFunction(holdUntil, _timeZone, _provider, envr);
                            if (dt != null)
                                user[DslsUser.linger_time_field] = dt.Value.Ticks.ToString();
                            else
                                user[DslsUser.linger_time_field] = " ";
                        }
                        else
                        {
                            user[DslsUser.linger_time_field] = " ";
                        }
                    }
                    //check if the new line is newly created or update
                    if (user[DslsUser.name_field] != null)
                    {
                        // Each granted line completes one user, so the next granted line starts a
                        // fresh dictionary with a null name.
                        userLists.Add(user);
                        user = CreateUserList();
                    }

                }
            }
            // add last user
            if (user[DslsUser.name_field] != null)
            {
                // The last user has no following header or internal-id line to flush it.
                userLists.Add(user);
            }

            ConvertDslsUserList(userLists);

            PluginLogger.Instance().Debug("SetUserConfig FINISHED");
        }
        
        /// <summary>
        /// Converts each dictionary into a DslsUser and appends it to DslsUserList. A borrow row
        /// and a lend row are merged when they come one after the other and IsSameUsage says they
        /// describe the same usage. Only ArgumentOutOfRangeException is caught per row; other
        /// exceptions, such as FormatException from a blank tick string, leave through
        /// SetUserConfig into SetData's catch.
        /// </summary>
        private void ConvertDslsUserList(List<Dictionary<string, string>> userLists)
        {
            foreach (Dictionary<string, string> user in userLists)
            {
                DslsUser dslsUser = new DslsUser();
                try
                {
                    // Every key exists because each dictionary comes from CreateUserList, so these
                    // lookups do not throw KeyNotFoundException.
                    PluginLogger.Instance().InfoFormat("Usage for: {0} workstation: {1}", user[DslsUser.name_field], user[DslsUser.workstation_field]);

                    dslsUser.feature = user[DslsUser.feature_field];
                    dslsUser.version = user[DslsUser.version_field];
                    // Only the NamedUser and Token models are kept; every other model, including
                    // ConcurrentUser and an empty one, becomes Floating.
                    dslsUser.license_type = user[DslsUser.type_field].Equals(NAMED_USER) ? LicenseTypes.NamedUser : user[DslsUser.type_field].Equals(TOKEN) ? LicenseTypes.Token : LicenseTypes.Floating;
                    dslsUser.workstation = user[DslsUser.workstation_field];
                    dslsUser.user_unique_id = user[DslsUser.user_unique_id_field];
                    dslsUser.name = user[DslsUser.name_field];
                    dslsUser.borrowed = user[DslsUser.borrowed_field];
                    dslsUser.start_time_utc_ticks = user[DslsUser.start_time_utc_ticks_field];
                    dslsUser.linger_time = user[DslsUser.linger_time_field];
                    dslsUser.number_of_lics = user[DslsUser.number_of_lics_field];
                    dslsUser.customer_id = user[DslsUser.customer_id_field];
                    if (user[DslsUser.borrowed_type_field].Trim() != "")
                    {
                        // user is borrowed from the workstation
                        dslsUser.borrowed_type = DSLSBorrowType.Workstation;
                        // For a workstation borrow, a name that contains the workstation text is
                        // cleared so that the merge below can take the name from the lend row.
                        if (dslsUser.name.Contains(dslsUser.workstation))
                        {
                            dslsUser.name = "";
                        }
                    }

                    // group usage lines to one one workstation
                    if (DslsUserList.Count >= 1)
                    {
                        // Only the last entry is compared, so a borrow row and its lend row must
                        // be adjacent in the usage output to merge.
                        DslsUser lastUser = DslsUserList[DslsUserList.Count - 1];
                        DslsUser borrowRow = null;
                        DslsUser lendRow = null;

                        if (dslsUser.borrowed.Equals("true") && lastUser.borrowed.Equals("false"))
                        {
                            borrowRow = dslsUser;
                            lendRow = lastUser;
                        }
                        else if (dslsUser.borrowed.Equals("false") && DslsUserList[DslsUserList.Count - 1].borrowed == "true")
                        {
                            borrowRow = lastUser;
                            lendRow = dslsUser;
                        }
                        if (borrowRow != null && lendRow != null && borrowRow.IsSameUsage(lendRow))
                        {
                            if (borrowRow.borrowed_type == DSLSBorrowType.Workstation)
                            {
                                borrowRow.name = lendRow.name; // in case of borrow from workstation - name will be filled based on original request
                            }
                            // The merged row keeps the earlier start. For example, ticks 500 and
                            // 300 give 300. A blank tick string throws FormatException here.
                            borrowRow.start_time_utc_ticks = Math.Min(long.Parse(borrowRow.start_time_utc_ticks), long.Parse(lendRow.start_time_utc_ticks)).ToString();
                            // The borrow row replaces the last entry, so the pair counts once.
                            DslsUserList.Remove(lastUser); // replace last user with the merged borrow row
                            DslsUserList.Add(borrowRow);
                        }
                        else
                        {
                            // An unmatched row, or two rows with the same borrowed value, is added
                            // without merging.
                            DslsUserList.Add(dslsUser); //add new user to the end of list
                        }
                    }
                    else
                    {
                        DslsUserList.Add(dslsUser); //if this is the first user - just add
                    }
                }
                catch (ArgumentOutOfRangeException e)
                {
                    PluginLogger.Instance().Error($"Failed to parse user usage for row [{string.Join(",", user)}]", e);
                }
            }
        }
        

        /// <summary>
        /// Template for one usage row. Identity fields start as null and the rest as "". A null
        /// name_field is the marker every flush in SetUserConfig checks.
        /// </summary>
        private static Dictionary<string, string> CreateUserList()
        {
            return new Dictionary<string, string>
            {
                { DslsUser.feature_field, "" },
                { DslsUser.version_field, "" },
                { DslsUser.releaseNO_field, "" },
                { DslsUser.type_field, "" },
                { DslsUser.workstation_field, null },
                { DslsUser.user_unique_id_field, null },
                { DslsUser.name_field, null },
                { DslsUser.borrowed_field, "" },
                { DslsUser.borrowed_type_field, "" },
                { DslsUser.start_time_utc_ticks_field, "" },
                { DslsUser.linger_time_field, "" },
                { DslsUser.number_of_lics_field, "" },
                { DslsUser.customer_id_field, "" },
            };
        }

        /// <summary>
        /// set features into list
        /// </summary>
        /// <param name="licensesConfig"></param>
        public List<DslsFeature> SetFeatureConfig(string licensesConfig)
        {
            // Parses the fixed-width feature table. Column widths come from the header line. Each
            // valid line becomes a DslsFeature, superseded and expired lines are dropped, and
            // lines sharing name, version, model, country and customer id are merged into one
            // feature.
            List<DslsFeature> retval = new List<DslsFeature>();
            // Splitting on both characters turns CRLF into an extra empty entry, which the
            // blank-line check skips.
            string[] licensesConfigCollection = licensesConfig.Split("\n\r".ToCharArray());

            string licensesListHeader = licensesConfigCollection[0];
            int licensesListHeaderLength = licensesConfigCollection[0].Length;
            // Splits the header just before each non-space run that follows whitespace, so each
            // piece is a column title plus its trailing spaces, and its length is the column
            // width. For example, "Status  Feature   Editor" gives "Status  " (8), "Feature   "
            // (10) and "Editor" (6).
            string[] sizePatternsRow = Regex.Split(licensesListHeader, @"(?=(?<=[^\S])\S+)");

            for (int i = 1; i < licensesConfigCollection.Length; i++)
            {
                string featureLicenseLine = licensesConfigCollection[i];
                try
                {
                    bool FIXED = false;
                    // Skip empty line
                    if (featureLicenseLine.Trim() == "")
                        continue;
                    PluginLogger.Instance().InfoFormat("Analyzing feature line: {0} license", featureLicenseLine);
                    // Slicing by width needs each line to have exactly the header length. Lines
                    // that cannot be padded to that length are skipped.
                    if (featureLicenseLine.Length != licensesListHeaderLength)
                    {
                        PluginLogger.Instance().Warn("Line: [" + featureLicenseLine + "] doesn't have same length as header line. Trying to fix...");
                        string fixedLine = TryFixLicenseLine(featureLicenseLine, sizePatternsRow);
                        if (fixedLine != null && fixedLine.Length == licensesListHeaderLength)
                        {
                            featureLicenseLine = fixedLine;
                            FIXED = true;
                        }
                        else
                        {
                            PluginLogger.Instance().Error("Line: [" + featureLicenseLine + "] doesn't have same length as header line. Can't fix. Feature will be ignored");
                            continue;
                        }
                    }

                    DslsFeature feature = new DslsFeature();

                    // Iterate header and set properties accordingly with their position
                    int prevIndex = 0;
                    for (int j = 0; j < sizePatternsRow.Length; j++)
                    {
                        // The last column's width is the rest of the header, so the equal-length
                        // check above keeps this Substring in range.
                        string value = featureLicenseLine.Substring(prevIndex, sizePatternsRow[j].Length);
                        prevIndex += sizePatternsRow[j].Length;

                        //fixed - append prefix to the field name 
                        if (j == 3 & FIXED)
                        {
                            value = "JALDEREN#FIXED" + value.Trim();
                        }
                        // Setting property
                        SetFeatureProperty(sizePatternsRow[j], feature, value.Trim());
                    }

                    // Validate license line
                    if (feature.Status.ToLower() == "superseded" || feature.Status.ToLower() == "expired")
                    {
                        // Dropped lines also do not count toward Total or get expiration entries.
                        PluginLogger.Instance().Info($"{feature.Status} license. Will be ignored:\r\n {featureLicenseLine}");
                        continue;
                    }
                    // try to find existing feature in the list 
                    PluginLogger.Instance().Debug("Looking for existing feature");
                    // The merge makes the key unique in retval, so SingleOrDefault finds at most
                    // one entry.
                    DslsFeature exist = retval.Where(f => f.FeatureName == feature.FeatureName && f.Version == feature.Version && f.license_model == feature.license_model
                    && string.Equals(f.CustomerCountry, feature.CustomerCountry) && string.Equals(f.CustomerID, feature.CustomerID))
                        .SingleOrDefault();

                    if (exist != null)
                    {
                        PluginLogger.Instance().DebugFormat("Increasing total of: {0}", exist.FeatureName);
                        // For example, two lines with Quantity 5 and 3 give Total 8 and two
                        // procurements. This relies on each new DslsFeature starting with one
                        // procurement entry, which SetFeatureProperty fills.
                        exist.Total += feature.Total;
                        exist.Procurements.Add(feature.Procurements[0]);
                    }
                    else
                    {
                        PluginLogger.Instance().DebugFormat("Adding new feature: {0}", feature.FeatureName);
                        retval.Add(feature);
                    }

                }
                catch (Exception e)
                {
                    // A failing line, such as one with a non-numeric Quantity, is logged and
                    // skipped; the other lines still load.
                    PluginLogger.Instance().Error("Can't create properties list for feature in following line:\r\n" + featureLicenseLine, e);
                }

            }

            PluginLogger.Instance().Debug("SetFeatureConfig FINISHED");
            return retval;
        }

        /// <summary>
        /// Dots become spaces and " UTC" is removed before parsing with "yyyy-MM-dd HH:mm", so
        /// "yyyy-MM-dd.HH:mm UTC" text parses. With the UTC marker the result has Kind Utc; without
        /// it, Kind is Unspecified. On failure the SqlDateTime minimum is returned instead of
        /// throwing.
        /// </summary>
        private DateTime ParseUTCDateInLicensesLines(string value)
        {
            DateTime retval = (DateTime)SqlDateTime.MinValue;
            try
            {
                retval = DateTime.ParseExact(value.Replace(".", " ").Replace(" UTC", ""), "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture,
                    value.Contains("UTC") ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal : DateTimeStyles.None);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Failed parsing date [" + value + "]", e);
            }
            return retval;
        }

        /// <summary>
        /// Maps a trimmed header title to a DslsFeature field; titles not listed are ignored. The
        /// StartDate, EndDate and Quantity cases write into the first procurement entry.
        /// </summary>
        private void SetFeatureProperty(string propertyName, DslsFeature feature, string value)
        {
            switch (propertyName.Trim())
            {
                case "Status":
                    feature.Status = value;
                    break;
                case "Feature":
                    Tuple<string, string> featureAndVersion = DSLSTools.GetFeatureAndVersion(value);
                    string featName = featureAndVersion.Item1;
                    // Check if feature is fixed vrsion
                    if (featName.StartsWith("JALDEREN#FIXED"))
                    {
                        featName = featName.Substring("JALDEREN#FIXED".Length);
                        feature.VersionIsFixed = true;
                    }
                    feature.FeatureName = featName;
                    feature.Version = featureAndVersion.Item2;
                    break;
                case "Editor":
                    feature.Vendor = value;
                    break;
                case "StartDate":
                    feature.Procurements[0].StartDate = ParseUTCDateInLicensesLines(value);
                    break;
                case "EndDate":
                    feature.Procurements[0].ExpirationDate = ParseUTCDateInLicensesLines(value);
                    break;
                case "Quantity":
                    // int.Parse throws on non-numeric text, and SetFeatureConfig then skips the
                    // line.
                    feature.Total = int.Parse(value);
                    feature.Procurements[0].Quantity = feature.Total;
                    break;
                case "LicenseType":
                    feature.license_type = value;
                    break;
                case "Model":
                    feature.license_model = value;
                    break;
                case "MaxUsagePeriod":
                    feature.max_usage_period = value;
                    break;
                case "CustomerCountry":
                    feature.CustomerCountry = value;
                    break;
                case "CustomerId":
                    feature.CustomerID = value;
                    break;

            }
        }

        /// <summary>
        /// Pads the fourth column of a line that came out shorter than the header. The value runs
        /// from the end of the first three columns to the next space plus the whitespace after it.
        /// For example, with width 20 and a value of "ABC   " (6 characters), 14 spaces are added.
        /// Returns null when the value is not shorter or when no space follows the start, in which
        /// case Substring throws and is caught.
        /// </summary>
        private string TryFixLicenseLine(string licenseLine, string[] licensesListHeader)
        {
            string retval = null;
            try
            {
                int licenseModelStart = licensesListHeader[0].Length + licensesListHeader[1].Length + licensesListHeader[2].Length;
                int licenseLineNextWhitespace = licenseLine.IndexOf(" ", licenseModelStart);
                int offset = licenseLine.Substring(licenseLineNextWhitespace).TakeWhile(c => Char.IsWhiteSpace(c)).Count();

                string valueToFix = licenseLine.Substring(licenseModelStart, (licenseLineNextWhitespace + offset) - licenseModelStart);
                if (valueToFix.Length < licensesListHeader[3].Length)
                {
                    // Replace changes every occurrence of valueToFix in the line, not only the one
                    // at the column start. The caller rejects the result if the length still
                    // differs from the header.
                    retval = licenseLine.Replace(valueToFix, valueToFix.PadRight(licensesListHeader[3].Length));
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error trying to fix license line: " + licenseLine, e);
            }
            return retval;
        }


        /// <summary>
        /// Reads the first non-space token after each tag. When a tag is absent, the match fails,
        /// and the group value is "", which leaves the name or port empty.
        /// </summary>
        private void SetServerConfig(string serverConfig)
        {
            string computerNameTag = "Computer name:";
            string adminPortTag = "Administration port:";

            if (_toolVersion < new Version("6.212.0"))
            {
                computerNameTag = "Computer name :";
                adminPortTag = "Administration port :";
            }

            Match m = new Regex(computerNameTag + "(?<GroupToCapture>\\s*\\S*)").Match(serverConfig);
            this.Server.Name = m.Groups["GroupToCapture"].Value.Trim();
            m = new Regex(adminPortTag + "(?<GroupToCapture>\\s*\\S*)").Match(serverConfig);
            this.Server.Port = m.Groups["GroupToCapture"].Value.Trim();
            PluginLogger.Instance().DebugFormat("Server name: {0}   Port: {1}", this.Server.Name, this.Server.Port);
        }
        #endregion
        /// <summary>
        /// The marker that SetToolVersion searches for in the tool header section.
        /// </summary>
        private const string TOOL_VERSION = "License Administration Tool Version";
        /// <summary>
        /// These model names are compared case-sensitively with Equals everywhere they are used.
        /// </summary>
        private static string NAMED_USER = "NamedUser";
        private static string CONCURRENT_USER = "ConcurrentUser";
        private static string TOKEN = "Token";
        #region Status
        internal LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            return LicenseManagerStatus.OK;
        }
        #endregion
    }
}
