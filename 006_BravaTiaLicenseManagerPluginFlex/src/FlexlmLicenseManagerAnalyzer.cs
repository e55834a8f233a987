/*
 * Turns FLEXlm license server output into analysis objects, and also parses borrow audit lines,
 * usage log lines and license files. Analyze reads the header, converts the request time to UTC
 * and checks for a triad master. Only when the status is known does it run the licenses and
 * expiration analyzers and then four fix-ups in a set order: component vendors, unsupported
 * features, duplicate sessions, then totals. InitInternal fills _paramsCache, which is passed to
 * every licenses, expiration, file-reader and vendor log analyzer created here. Log lines are
 * routed by vendor to one of three log analyzers that are created lazily and reused. License files
 * are grouped into pools, and package components are expanded into separate features.
 */
#region usings

using log4net;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Flexlm.Flexlm;
using BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.MSC;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

#endregion

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    /// <summary>
    /// Analyzer for Flexlm license managers.
    /// </summary>
    public class FlexlmLicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Created once per instance and shared by reference with every helper analyzer and reader
        /// built below, so the settings copied in InitInternal reach all of them.
        /// </summary>
        private readonly IParamsCache _paramsCache = new ParamsCache();

        /// <summary>
        /// These three backing fields stay null until the matching property near GetAnalyzer first
        /// creates the analyzer. After that the same instance is reused for all later log lines.
        /// </summary>
        private FlexlmLogActionsAnalyzer _flexlmLogActionsAnalyzer;
        private RationalLogActionsAnalyzer _rationalLogActionAnalyzer;
        private MSCLogActionAnalyzer _mscLogActionAnalyzer;

        /// <summary>
        /// When additionalParams is null the cache keeps its defaults.
        /// </summary>
        protected override void InitInternal(ILicenseManagerConfig licenseManagerConfig, AdditionalParams additionalParams)
        {
            base.InitInternal(licenseManagerConfig, additionalParams);

            if (additionalParams != null)
            {
                // The main token name is replaced only by a non-blank value. The two settings
                // below are copied as they are, even when null.
                if (!string.IsNullOrWhiteSpace(additionalParams.MainTokenFeatureName))
                    _paramsCache.MainTokenName = additionalParams.MainTokenFeatureName;

                _paramsCache.BravaTiaLicensedVendorsToMultiplePools = additionalParams.BravaTiaLicensedVendorsToMultiplePools;
                _paramsCache.FeatureVendor = additionalParams.FeatureVendorMapping;
            }
        }

        /// <summary>
        /// The header must be parsed first because its status decides whether features are analyzed
        /// at all. Its request time is also needed by the unsupported-feature and totals fix-ups.
        /// The fix-ups then depend on each other: duplicates are removed only after licenses and
        /// expirations are filled in, and FixTotals is told whether that removal happened.
        /// </summary>
        protected ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();

            FLEXlmHeaderAnalyzer flexlmHeaderAnalyzer = new FLEXlmHeaderAnalyzer();
            flexlmHeaderAnalyzer.Analyze(licenseOutput.OutputStream, licenseManagerAnalysis);

            PluginLogger.Instance().Debug(string.Format("Server status: {0}", licenseManagerAnalysis.Header.StatusDescription.Message));

            // This may set Header.IsFromMaster to false. Its return value is not used here, and it
            // relies on LicenseServerNodes already being on the analysis.
            ValidateIsFromMaster(licenseOutput, ref licenseManagerAnalysis);

            if (licenseManagerAnalysis.Header.RequestTimeUtc.HasValue)
            {
                // For Local runs, DateTime.ToUniversalTime treats a Local or Unspecified value as
                // machine-local time. Any environment other than Local or RemoteCommand leaves the
                // parsed time unchanged.
                if (licenseOutput.ExecutionEnvironment == CommandExecutionEnvironment.Local)
                {
                    // LM time is in UTC
                    licenseManagerAnalysis.Header.RequestTimeUtc = licenseManagerAnalysis.Header.RequestTimeUtc.Value.ToUniversalTime();
                }
                else if (licenseOutput.ExecutionEnvironment == CommandExecutionEnvironment.RemoteCommand)
                {
                    // LM time is under license server timezone
                    licenseManagerAnalysis.Header.RequestTimeUtc =
                        DateTime.SpecifyKind(licenseManagerAnalysis.Header.RequestTimeUtc.Value, DateTimeKind.Unspecified);
                    // With the kind forced to Unspecified, ConvertTimeToUtc reads the value as
                    // clock time in the configured server timezone. A Local kind would make it
                    // throw unless that zone is the machine's own. Example: 10:00 in a UTC+2
                    // server zone becomes 08:00 UTC.
                    licenseManagerAnalysis.Header.RequestTimeUtc =
                        TimeZoneInfo.ConvertTimeToUtc(licenseManagerAnalysis.Header.RequestTimeUtc.Value, _config.Timezone);
                }
            }

            // An Unknown status returns an analysis that holds only the header, with no features
            // and no fix-ups applied.
            if (licenseManagerAnalysis.Header.Status != LicenseManagerStatus.Unknown)
            {
                FLEXlmLicensesAnalyzer flexlmLicensesAnalyzer = new FLEXlmLicensesAnalyzer(_paramsCache);
                flexlmLicensesAnalyzer.Analyze(licenseOutput, licenseManagerAnalysis, _config.Timezone, readingLicenseFile);

                FLEXlmExpirationAnalyzer flexlmExpirationAnalyzer = new FLEXlmExpirationAnalyzer(_paramsCache);
                flexlmExpirationAnalyzer.Analyze(licenseOutput.OutputStream, licenseManagerAnalysis);

                // The fix-ups below change the features in place, and their order matters: vendor,
                // then unsupported, then duplicates, then totals.
                FixComponentsVendor(licenseManagerAnalysis);

                HandleUnsupportedFeatures(licenseManagerAnalysis);

                bool wasDuplicationFixed = FixDuplicateReporting(licenseManagerAnalysis);
                // The result of the duplicate fix lets FixTotals divide a quantity that is still
                // duplicated.
                FixTotals(licenseManagerAnalysis, wasDuplicationFixed);
            }
            else
            {
                PluginLogger.Instance().Error("License Server status is UNKNOWN. Analysis stopped");
            }

            return licenseManagerAnalysis;
        }

        /// <summary>
        /// Copies the parent package's vendor onto every feature that has a parent package, but
        /// only when ShouldFixComponentsVendor allows it. Features without a parent are left as
        /// they are.
        /// </summary>
        private void FixComponentsVendor(ILicenseManagerAnalysis srv)
        {
            if (ShouldFixComponentsVendor(srv))
            {
                foreach (ILicenseManagerFeature feature in srv.Features.Where(f => f.ParentPackage != null).ToList())
                    feature.Vendor = feature.ParentPackage.Vendor;
            }
        }

        /// <summary>
        /// Some vendors have inherant bugs related to the vendor field of the components in a package when the license server version is lower than 11.9
        /// Since all packages of such a vendor should be handled by BravaTia as a group and not on their own, we will consider the package vendor to all components.
        /// </summary>
        private static bool ShouldFixComponentsVendor(ILicenseManagerAnalysis srv)
        {
            // A null version, or any version of 11.9 or higher, returns false. For example, 11.8
            // goes on to the vendor check and 11.9 does not. The vendor name must match exactly.
            if (srv.Header.Version != null && srv.Header.Version < new Version(11, 9))
                return srv.Vendors.Any(v => v.Name == "ibmratl");

            return false;
        }

        /// <summary>
        /// For FLEX servers, we want to handle in a certain way unsupported features.
        /// the relevant ones have decryption failures.
        /// we only need to override the expiration date in this case, overriding totals is performed automaticlally in the expirations analyzer.
        /// </summary>
        /// <param name="srv"></param>
        private void HandleUnsupportedFeatures(ILicenseManagerAnalysis srv)
        {
            // Without a header or a request time this does nothing. Otherwise each feature whose
            // ErrorType is Unsupported gets HandleUnsupportedError with the same request time.
            PluginLogger.Instance().DebugFormat("Handle unsupported licenses");
            if (srv != null && srv.Header != null)
            {
                if (srv.Header.RequestTimeUtc.HasValue)
                {
                    DateTime requestTime = srv.Header.RequestTimeUtc.Value;
                    IList<ILicenseManagerFeature> unsupportedFeatures = srv.Features.Where(feat => feat.ErrorType == FeatureErrorType.Unsupported).ToList();

                    if (unsupportedFeatures.Count > 0)
                    {
                        PluginLogger.Instance().DebugFormat("There are {0} features with unsupported error", unsupportedFeatures.Count);
                        foreach (ILicenseManagerFeature unsupportedFeature in unsupportedFeatures)
                        {
                            unsupportedFeature.HandleUnsupportedError(requestTime);
                        }
                    }
                    else
                    {
                        PluginLogger.Instance().DebugFormat("There are no features with unsupported error", unsupportedFeatures.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Fix featurelist duplicate reporting (1 server could have multilpe lmgrd/daemons that log the same info), by removing duplicates.
        /// This fix should take place after we compare data of feature to FLEXlmLicenseInfoAnalyzer output (license file).
        /// </summary>
        /// <param name="srv">server to fix</param>
        /// <returns>true if the fix was applied</returns>
        private bool FixDuplicateReporting(ILicenseManagerAnalysis srv)
        {
            // Worked example: 6 active sessions with 2 unique gives duplicateCount 3. If there are
            // 3 reservations with 1 unique, 1 equals 3/3, so the fix applies: sessions drop to 2,
            // in-use count 6 becomes 2, and Quantity 30 becomes 10. If the reservation ratio does
            // not match, the warning is still logged but nothing changes.
            bool wasFixApplied = false;
            try
            {

                if (srv != null && srv.Features != null && srv.Features.Count > 0)
                {
                    foreach (ILicenseManagerFeature feat in srv.Features)
                    {
                        // Only features with more than one active session are checked. That also
                        // keeps the unique count at one or more, so the division below never
                        // divides by zero.
                        if (feat.ActiveLicenses != null && feat.ActiveLicenses.Count > 1)
                        {
                            // Distinct uses the Equals and GetHashCode of the license objects, so
                            // what counts as a duplicate is decided by those types.
                            List<ILicenseInUse> uniqueActiveLicenses = feat.ActiveLicenses.Distinct().ToList();
                            List<IReservedLicense> uniqueReservedLicenses = feat.CurrentlyReservedLicenses.Distinct().ToList();

                            if (uniqueActiveLicenses.Count < feat.ActiveLicenses.Count ||
                                uniqueReservedLicenses.Count < feat.CurrentlyReservedLicenses.Count)
                            {
                                PluginLogger.Instance().WarnFormat("Encounted duplicate usage reported for feature: {0} [{1} out of {2} sessions]. Duplicated sessions will be eliminated", feat.Name, uniqueActiveLicenses.Count, feat.ActiveLicenses.Count);

                                // This is integer division, so 5 sessions with 2 unique gives 2.
                                int duplicateCount = feat.ActiveLicenses.Count / uniqueActiveLicenses.Count;
                                if (duplicateCount > 0 && uniqueReservedLicenses.Count == feat.CurrentlyReservedLicenses.Count / duplicateCount)
                                {
                                    wasFixApplied = true;
                                    feat.ActiveLicenses = uniqueActiveLicenses;
                                    feat.CurrentlyReservedLicenses = uniqueReservedLicenses;
                                    feat.NumberOfLicensesInUse = feat.NumberOfLicensesInUse / duplicateCount;
                                    feat.Quantity = feat.Quantity / duplicateCount;
                                }
                            }


                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the loop. Features already fixed keep their changes, and the
                // flag reflects them.
                PluginLogger.Instance().Error("Fixing duplicate reporting failed", e);
            }

            return wasFixApplied;
        }


        /// <summary>
        /// Sanity fix of the quantity according to malformed expiration
        /// </summary>
        /// <param name="srv">server to fix</param>
        private void FixTotals(ILicenseManagerAnalysis srv, bool duplicateExists)
        {
            // Compares each feature's Quantity with the sum of its still-valid procurements. If
            // the sum is larger, Quantity is raised to it, except that a sum of -99 is excluded.
            // If the sum is smaller and duplication was fixed, Quantity is divided back only when
            // sum times the number of valid procurements equals it. If the feature has no error,
            // any other mismatch adds a permanent expiration for the difference.
            try
            {
                if (srv != null && srv.Header.RequestTimeUtc.HasValue)
                {
                    if (srv.Features != null && srv.Features.Count > 0)
                    {
                        foreach (ILicenseManagerFeature feat in srv.Features)
                        {
                            if (feat.ExpirationDates != null)
                            {
                                var validProcs = GetValidProcurements(srv.Header.RequestTimeUtc.Value, feat);

                                // Example: valid procurements of 10 and 5 give a total of 15. A
                                // feature whose quantity is 10 is raised to 15.
                                var total = validProcs.Sum(e => e.Quantity);

                                if (total > feat.Quantity && total != -99)
                                {
                                    PluginLogger.Instance().InfoFormat("Fixing quantity of: {0} from {1} to {2} according to information from the -i section of license output (good for activated licenses in trusted storage)", feat.Name, feat.Quantity, total);
                                    feat.Quantity = total;
                                }
                                else if (total < feat.Quantity & duplicateExists)
                                {
                                    PluginLogger.Instance().InfoFormat("Duplication exists in output. we will try to fix quantity of license : {0} with {1} valid procurements (expirations) from {2} according to information from the -i section of license output (due to duplication)", feat.Name,
                                        validProcs.Count(),
                                    feat.Quantity);
                                    // Example: a total of 5 over 3 valid procurements against a
                                    // quantity of 15 gives 5 × 3 = 15, so the quantity becomes 5.
                                    // With a quantity of 14 nothing changes and an error is
                                    // logged.
                                    if (total * validProcs.Count() == feat.Quantity)
                                    {
                                        PluginLogger.Instance().InfoFormat("Fixing quantity of: {0} from {1} to {2} due to duplication", feat.Name, feat.Quantity, total);
                                        feat.Quantity = total;
                                    }
                                    else
                                    {
                                        PluginLogger.Instance().ErrorFormat("Can't fix quantity of: {0} from {1} to {2} since total:{2} * valids.Count():{3} != feature.Quantity :{1}",
                                            feat.Name, feat.Quantity, total, validProcs.Count());
                                    }
                                }
                                else if (total != feat.Quantity && feat.ErrorType == FeatureErrorType.None)
                                {
                                    // Example: quantity 12 with a valid total of 10 adds a
                                    // permanent expiration of 2, so the expirations now account
                                    // for the whole quantity.
                                    int quantityDifference = feat.Quantity - total;
                                    FLEXlmExpirationAnalyzer flexlmExpirationAnalyzer = new FLEXlmExpirationAnalyzer(_paramsCache);
                                    PluginLogger.Instance().WarnFormat("Adding dummy expiration due to mismatch between output and -i section. feature {0}, quantity {1}, -i total {2} ", feat.Name, feat.Quantity, total);
                                    flexlmExpirationAnalyzer.AddExpiration(Tools.PERMANENT_LICENSE_EXPIRATION_DATE, feat.Version, quantityDifference.ToString(), feat);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Fixing totals process failed", e);
            }
        }

        /// <summary>
        /// An expiration with no date is always valid. A dated one stays valid through its whole
        /// last day, because it is compared with the request date at midnight, not with the request
        /// time.
        /// </summary>
        private IEnumerable<IExpirationDate> GetValidProcurements(DateTime requestTime, ILicenseManagerFeature feature)
        {
            return feature.ExpirationDates.Where(e => !e.ExpirationDate.HasValue || e.ExpirationDate.Value >= requestTime.Date);
        }

        /// <summary>
        /// Parses only the header, so the caller can learn the status and where usage data begins
        /// in the stream. Unlike Analyze, every environment other than RemoteCommand is converted
        /// with ToUniversalTime here. The stream position read after header parsing is returned as
        /// the usage start, and the method always returns true.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();

            FLEXlmHeaderAnalyzer flexlmHeaderAnalyzer = new FLEXlmHeaderAnalyzer();
            flexlmHeaderAnalyzer.Analyze(licenseOutput.OutputStream, licenseManagerAnalysis);
            ValidateIsFromMaster(licenseOutput, ref licenseManagerAnalysis);
            if (licenseManagerAnalysis.Header.RequestTimeUtc.HasValue)
            {
                // LM time is under license server timezone
                if (licenseOutput.ExecutionEnvironment == CommandExecutionEnvironment.RemoteCommand)
                {
                    licenseManagerAnalysis.Header.RequestTimeUtc =
                        DateTime.SpecifyKind(licenseManagerAnalysis.Header.RequestTimeUtc.Value, DateTimeKind.Unspecified);
                    licenseManagerAnalysis.Header.RequestTimeUtc =
                        TimeZoneInfo.ConvertTimeToUtc(licenseManagerAnalysis.Header.RequestTimeUtc.Value, _config.Timezone);
                }
                // LM time is in UTC
                else
                {
                    licenseManagerAnalysis.Header.RequestTimeUtc = licenseManagerAnalysis.Header.RequestTimeUtc.Value.ToUniversalTime();
                }
            }

            header = licenseManagerAnalysis.Header;
            usageBytePosition = licenseOutput.OutputStream.GetPosition();

            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            return Analyze(licenseOutput, readingLicenseFile);
        }

        /// <summary>
        /// Any exception during header parsing is logged, and Unknown is returned instead.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            LicenseManagerStatus status = LicenseManagerStatus.Unknown;

            try
            {
                ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();
                FLEXlmHeaderAnalyzer flexlmHeaderAnalyzer = new FLEXlmHeaderAnalyzer();
                flexlmHeaderAnalyzer.Analyze(statusOutput.OutputStream, licenseManagerAnalysis);
                status = licenseManagerAnalysis.Header.Status;
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Failed to analyze status of: {0}", _config.BaseServer.Description), e);
            }
            return status;
        }

        /// <summary>
        /// Node status comes straight from the header analyzer. Any exception is logged and gives
        /// Unknown.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            LicenseManagerStatus status = LicenseManagerStatus.Unknown;
            try
            {
                FLEXlmHeaderAnalyzer flexlmHeaderAnalyzer = new FLEXlmHeaderAnalyzer();
                status = flexlmHeaderAnalyzer.AnalyzeNodeStatus(statusOutput.OutputStream, lmNode, hostSynonyms);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Failed to analyze node status. node:[{0}@{1}].", lmNode.Port, lmNode.ServerName), e);
            }
            return status;
        }

        /// <summary>
        /// Returns null, not an empty list, so callers must handle null.
        /// </summary>
        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            //ATM we are not supporting denials for flexlm servers
            return null;
        }


        /// <summary>
        /// Entries must be non-null, because each one is read with Length. Empty entries are
        /// skipped. Because of the underscore, a BORROW_RETURN line never matches the
        /// whitespace-bounded BORROW pattern, so the two branches cannot overlap. Lines matching
        /// neither pattern are ignored.
        /// </summary>
        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            IList<IAuditLogAction> result = new List<IAuditLogAction>();
            for (int i = 0; i < auditLogActionData.Length; i++)
            {
                if (auditLogActionData[i].Length > 0)
                {
                    AuditLogAction auditAction;
                    if (Regex.IsMatch(auditLogActionData[i], @"\s+BORROW\s+"))
                    {
                        auditAction = AnalyzeBorrowLine(auditLogActionData[i]);
                        result.Add(auditAction);
                    }
                    else if (Regex.IsMatch(auditLogActionData[i], @"\s+BORROW_RETURN\s+"))
                    {
                        auditAction = AnalyzeBorrowReturnLine(auditLogActionData[i]);
                        result.Add(auditAction);
                    }
                }
            }
            PluginLogger.Instance().InfoFormat("Return {0} total audit actions", result.Count);
            return result;
        }

        /// <summary>
        /// After trimming, the line is split on runs of whitespace, so a double space before a
        /// one-digit day still gives single tokens. Tokens 0–4 must form the timestamp. Token 5 is
        /// the user, 6 the workstation, 10 the feature, 11 the version and 12 the expiration date.
        /// </summary>
        private AuditLogAction AnalyzeBorrowLine(String line)
        {
            AuditLogAction borrow = new AuditLogAction();
            line = line.Trim();
            //Borrow line will look like:    
            //Borrow - Tue Sep  9 07:59:51 2014 USER_NAME  WORKSTATION MECHANICAL ANSYS-I 3.00000 22-FEB-2016     1 ISV N183B5B6F0BFA 31776 5625840 1
            PluginLogger.Instance().Debug(string.Format("Borrow line: {0}", line));
            // The case-sensitive substring check returns null when the marker is absent. Lines
            // passed from AnalyzeAuditLogActions already contain it.
            if (line.IndexOf("BORROW") == -1)
            {
                return null;
            }
            var tokens = Regex.Split(line, @"\s+");
            // On any parse or index failure the error is logged, and the object is returned with
            // only the fields set before the failure.
            try
            {
                string dtStr = string.Join(" ", tokens, 0, 5);
                DateTime dt = DateTime.ParseExact(dtStr, "ddd MMM d HH:mm:ss yyyy",
                    CultureInfo.InvariantCulture);
                dt = TimeZoneInfo.ConvertTimeToUtc(dt, _config.Timezone);
                //Tue Sep  9 07:59:51 2014
                var formats = new[] { "dd-MMM-yyyy", "d-MMM-yyyy" };
                // Expiration dates are accepted with or without a leading zero on the day, as in
                // 22-FEB-2016 or 2-FEB-2016.
                DateTime expirationDate = DateTime.ParseExact(tokens[12], formats,
                    CultureInfo.InvariantCulture, DateTimeStyles.None);
                expirationDate = expirationDate.Add(new TimeSpan(23, 59, 59)); //each license expires at the end of the day provided
                expirationDate = TimeZoneInfo.ConvertTimeToUtc(expirationDate, _config.Timezone); //lm timestamp is local time, we want to convert it into UTC
                borrow.AuditActionType = AuditLogAction.BORROW;
                // Seconds are dropped from the borrow time, so 07:59:51 is stored as 07:59:00. The
                // return line below keeps its seconds.
                borrow.ActionDateUTC = dt.AddSeconds(-dt.Second);
                borrow.ExpirationDateUTC = expirationDate;
                borrow.ActingUserName = tokens[5].Trim();
                borrow.Workstation = tokens[6].Trim();
                borrow.FeatureName = tokens[10].Trim();
                borrow.FeatureVersion = tokens[11].Trim();
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing borrow line: {0}", line), e);
            }
            return borrow;
        }

        //TIMESTAMP <stamptime> <user> <workstation> <feature> <feature version> <outdate>
        //BORROW_MODIFY <decision> <user> <workstation> <feature> <feature version> <outdate> [type dependant info] <key>
        //manual example from flexnet barrow command:
        //BORROW_MODIFY(OUT) Wed Jun 21 17:18:20 2017 foo_user foo_station foo_feature 2017.42 31-dec-2019 foo_host a7bde80e0490
        private AuditLogAction AnalyzeBorrowReturnLine(String line)
        {
            // Uses the same tokenizing and timestamp parsing as AnalyzeBorrowLine. Here the
            // feature is token 9 and the version is token 10, and there is no expiration date. On
            // failure the partly filled object is still returned.
            AuditLogAction auditLogAction = new AuditLogAction();
            line = line.Trim();
            //Borrow return line will look like:
            //Borrow_return - Mon Sep 29 12:23:48 2014 USER_NAME ssh-4  mechanical_preppost_acccess 2014.0600 8746B814 incorrected/corrupted
            PluginLogger.Instance().Debug(string.Format("Borrow return line: {0}", line));
            if (line.IndexOf("BORROW_RETURN") == -1)
            {
                return null;
            }
            var tokens = Regex.Split(line, @"\s+");
            try
            {
                // Mon Sep 29 12:23:48 2014 USER_NAME ssh 4 mechanical_preppost_acccess 2014.0600 8746B814 incorrected/corrupted
                string dtStr = string.Join(" ", tokens, 0, 5);
                DateTime dt = DateTime.ParseExact(dtStr, "ddd MMM d HH:mm:ss yyyy",
                    CultureInfo.InvariantCulture);
                dt = TimeZoneInfo.ConvertTimeToUtc(dt, _config.Timezone);
                auditLogAction.AuditActionType = AuditLogAction.BORROW_RETURN;
                auditLogAction.ActionDateUTC = dt;
                auditLogAction.ActingUserName = tokens[5].Trim();
                auditLogAction.Workstation = tokens[6].Trim();
                auditLogAction.FeatureName = tokens[9].Trim();
                auditLogAction.FeatureVersion = tokens[10].Trim();
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing borrow return line: {0}", line), e);
            }
            return auditLogAction;
        }

        /// <summary>
        /// Lines are classified in this order: " OUT: ", then " IN: ", then "DENIED: ". Blank lines
        /// and lines without any of these markers are skipped. Each line is parsed by the analyzer
        /// that GetAnalyzer picks for its vendor, and every produced action gets its time computed
        /// before being appended. resultLogActions is passed by ref, so HandleAfterAnalyze may
        /// change the list itself.
        /// </summary>
        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            IList<ILogAction> resultLogActions = new List<ILogAction>();

            for (int i = 0; i < logActionData.Length; i++)
            {
                string line = logActionData[i];

                if (!string.IsNullOrWhiteSpace(line))
                {
                    if (line.IndexOf(" OUT: ") > -1)
                    {
                        FlexlmLogActionsAnalyzer flexlmLogActionAnalyzer = GetAnalyzer(line);

                        // An OUT line gets the following raw line as lookahead, or null at the end
                        // of the array. An IN line below gets no lookahead.
                        ILogAction action = flexlmLogActionAnalyzer.AnalyzeInOutLine(LogAction.OUT, line);

                        if (action != null)
                        {
                            // Analyze next line
                            IList<ILogAction> outLogActions =
                                flexlmLogActionAnalyzer.HandleAfterAnalyze(ref resultLogActions, action, i + 1 < logActionData.Length ? logActionData[i + 1] : null);

                            // The last earlier action for the same feature, vendor, user and
                            // workstation is looked up before the new OUT actions are appended. If
                            // it is a DENIED that is coupled with any of them, that denial is
                            // marked false. Every returned OUT is checked because the denial may
                            // be logged before its matching OUT.
                            if (resultLogActions.Count > 0)
                            {
                                //update previous denied actions as false denials identified by using making sure there was a following out action. fixes RLLSI-291
                                var similarDeniedLastOrDefault = GetLastSimilarAction(resultLogActions, action);
                                if (similarDeniedLastOrDefault != null && similarDeniedLastOrDefault.ActionType.Equals("DENIED"))
                                {
                                    foreach (var outAction in outLogActions) //check against all out actions since as of v12 a denial appear bfore similar out
                                    {
                                        if (flexlmLogActionAnalyzer.CheckIfActionsAreCoupled(outAction, similarDeniedLastOrDefault))
                                        {
                                            PluginLogger.Instance().DebugFormat("previous DENIED action was a false denied since there is a following OUT: {0}, denied error was:{1} ", line, similarDeniedLastOrDefault.DenialErrorMsg);
                                            // The denial and the OUT share one series number,
                                            // created now if the denial has none. Every earlier
                                            // action already carrying that number is also marked a
                                            // false denial.
                                            similarDeniedLastOrDefault.IsFalseDenial = '1';
                                            outAction.IsFalseDenial = '1';
                                            if (String.IsNullOrEmpty(similarDeniedLastOrDefault.SeriesNo))
                                            {
                                                similarDeniedLastOrDefault.SeriesNo = LogAction.CreateSeriesNo();
                                            }
                                            outAction.SeriesNo = similarDeniedLastOrDefault.SeriesNo;
                                            //update the similar denied actions regarding the false denial where there is a match between seriesNo
                                            foreach (LogAction action2 in resultLogActions.Where(a => a.SeriesNo == outAction.SeriesNo))
                                            {
                                                action2.IsFalseDenial = '1';
                                            }
                                        }
                                    }
                                }
                            }

                            foreach (ILogAction outAction in outLogActions)
                            {
                                ComputeActionTime(lmServerTimestamp, outAction);	//Statistics			
                                resultLogActions.Add(outAction);
                            }
                        }
                    }
                    else if (line.IndexOf(" IN: ") > -1)
                    {
                        FlexlmLogActionsAnalyzer flexlmLogActionAnalyzer = GetAnalyzer(line);

                        ILogAction action = flexlmLogActionAnalyzer.AnalyzeInOutLine(LogAction.IN, line);

                        if (action != null)
                        {
                            // Analyze next line
                            IList<ILogAction> inLogActions =
                                flexlmLogActionAnalyzer.HandleAfterAnalyze(ref resultLogActions, action, null);
                            foreach (ILogAction inAction in inLogActions)
                            {
                                ComputeActionTime(lmServerTimestamp, inAction);	//Statistics			
                                resultLogActions.Add(inAction);
                            }
                        }
                    }
                    else if (line.IndexOf("DENIED: ") > -1)
                    {
                        FlexlmLogActionsAnalyzer flexlmLogActionAnalyzer = GetAnalyzer(line);

                        ILogAction action = flexlmLogActionAnalyzer.AnalyzeDeniedLine(line);

                        if (action != null)
                        {
                            // Consecutive coupled denials for the same feature, vendor, user and
                            // workstation are chained into one series. The earlier denial gets a
                            // new series number if it has none, and the new one copies it.
                            if (resultLogActions.Count > 0)
                            {
                                var similarDeniedLastOrDefault = GetLastSimilarAction(resultLogActions, action);
                                if (similarDeniedLastOrDefault != null && similarDeniedLastOrDefault.ActionType.Equals("DENIED"))
                                {
                                    if (flexlmLogActionAnalyzer.CheckIfActionsAreCoupled(action, similarDeniedLastOrDefault))
                                    {
                                        if (String.IsNullOrEmpty(similarDeniedLastOrDefault.SeriesNo))
                                        {
                                            similarDeniedLastOrDefault.SeriesNo = LogAction.CreateSeriesNo();
                                        }
                                        action.SeriesNo = similarDeniedLastOrDefault.SeriesNo;
                                    }
                                }
                            }

                            ComputeActionTime(lmServerTimestamp, action);	//Statistics				
                            resultLogActions.Add(action);
                        }
                    }
                }
            }
            PluginLogger.Instance().InfoFormat("Return {0} total actions", resultLogActions.Count);
            return resultLogActions;
        }

        private ILogAction GetLastSimilarAction(IList<ILogAction> resultLogActions, ILogAction newAction)
        {
            return resultLogActions.Where(a => a.FeatureName == newAction.FeatureName && a.Vendor == newAction.Vendor && a.UserName == newAction.UserName && a.WorkstationName == newAction.WorkstationName).LastOrDefault();
        }

        /// <summary>
        /// Actions without ActionTimeStr get neither LicsrvTimestamp nor ActionTimeUtc. The string
        /// must have three colon-separated integer parts. A bad format is logged, and the caller
        /// still adds the action.
        /// </summary>
        private void ComputeActionTime(DateTime lmServerTimestamp, ILogAction action)
        {
            try
            {
                if (action.ActionTimeStr != null)
                {
                    action.LicsrvTimestamp = lmServerTimestamp;
                    DateTime timestampUTC = action.LicsrvTimestamp;
                    String[] parts = action.ActionTimeStr.Split(":".ToCharArray());
                    // The date comes from the server timestamp and only the clock time from the
                    // line; an action time later than the server time was logged before
                    // midnight, so it gets the previous day's date.
                    DateTime dt = new DateTime(timestampUTC.Year, timestampUTC.Month, timestampUTC.Day,
                        Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]), Convert.ToInt32(parts[2]));
                    // Example: server timestamp 00:05 on the 10th and an action at 23:58 gives
                    // 23:58 on the 9th. The combined value is then read as clock time in the
                    // configured server timezone.
                    if (dt > timestampUTC)
                    {
                        dt = dt.AddDays(-1);
                    }
                    action.ActionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(dt, _config.Timezone);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Error ComputeActionTime for action time :{0} ", action.ActionTimeStr), e);
            }
        }


        /// <summary>
        /// A new reader is created on each call, and it shares the parameter cache.
        /// </summary>
        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            FLEXlmLicenseFileReader reader = new FLEXlmLicenseFileReader(_paramsCache);
            return reader.ReadMultiple(fileContents);
        }

        /// <summary>
        /// When isLogsOnly is false, this delegates to the one-argument overload. Otherwise the
        /// licenses are grouped into logs-only pools. Both paths then append package component
        /// features to the returned list.
        /// </summary>
        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents, bool isLogsOnly)
        {
            if (!isLogsOnly)
            {
                return AnalyzeLicenseFiles2Pools(fileContents);
            }
            IList<ILicense> licensesRead = AnalyzeLicenseFiles(fileContents);
            FLEXlmLicenseFileReader reader = new FLEXlmLicenseFileReader(_paramsCache);

            IList<IFeature> mergedLicenses = reader.GroupLicensesToLicenseLogsOnlyPools(licensesRead);
            CreateIFeaturesForPackageComponents(mergedLicenses);
            return mergedLicenses;
        }

        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            IList<ILicense> licensesRead = AnalyzeLicenseFiles(fileContents);
            FLEXlmLicenseFileReader reader = new FLEXlmLicenseFileReader(_paramsCache);

            // CreateIFeaturesForPackageComponents casts this list to List<IFeature>, so the
            // grouping must return that concrete type.
            IList<IFeature> mergedLicenses = reader.GroupLicensesToLicensePools(licensesRead);
            CreateIFeaturesForPackageComponents(mergedLicenses);
            return mergedLicenses;
        }

        /// <summary>
        /// Each vendor analyzer is created on first use with the plugin logger and kept for the
        /// life of this instance. The Rational and MSC ones also get the parameter cache.
        /// </summary>
        private FlexlmLogActionsAnalyzer FlexlmLogActionsAnalyzer => _flexlmLogActionsAnalyzer ?? (_flexlmLogActionsAnalyzer = new FlexlmLogActionsAnalyzer(PluginLogger.Instance()));

        private RationalLogActionsAnalyzer RationalLogActionsAnalyzer =>
            _rationalLogActionAnalyzer ?? (_rationalLogActionAnalyzer = new RationalLogActionsAnalyzer(_paramsCache, PluginLogger.Instance()));
        private MSCLogActionAnalyzer MSCLogActionsAnalyzer =>
            _mscLogActionAnalyzer ?? (_mscLogActionAnalyzer = new MSCLogActionAnalyzer(_paramsCache, PluginLogger.Instance()));

        /// <summary>
        /// The Rational marker is checked first, so a line carrying both markers goes to the
        /// Rational analyzer. Lines with neither marker use the generic analyzer.
        /// </summary>
        private FlexlmLogActionsAnalyzer GetAnalyzer(string line)
        {
            if (line.Contains("(ibmratl)"))
            {
                return RationalLogActionsAnalyzer;
            }
            if (line.Contains(MSCLogActionAnalyzer.MSCVendorInDebugLog))
            {
                return MSCLogActionsAnalyzer;
            }
            return FlexlmLogActionsAnalyzer;
        }

        /// <summary>
        /// check whether connection was established with the master license server of the hla triad
        /// also works on non-triad license servers
        /// </summary>
        /// <param name="licenseOutput"></param>
        /// <param name="analysis"></param>
        /// <returns></returns>
        private bool ValidateIsFromMaster(LicenseOutput licenseOutput, ref ILicenseManagerAnalysis analysis)
        {
            // Servers that are not triads, and commands run locally, return true without touching
            // IsFromMaster.
            if (_config.BaseServer.IsTriad != '1')
            {
                return true;
            }

            if (licenseOutput.ExecutionEnvironment == CommandExecutionEnvironment.Local)
            {
                return true;
            }

            // A triad must report exactly three nodes with exactly one master. Otherwise
            // IsFromMaster is set to false.
            if (analysis.LicenseServerNodes != null && analysis.LicenseServerNodes.Count == 3)
            {
                List<ILicenseManagerNode> masterNodes = analysis.LicenseServerNodes.ToList().FindAll(lm => lm.IsMaster);
                //well if there are no 1 master we are in big trouble... and better not change the status
                if (masterNodes != null && masterNodes.Count == 1)
                {
                    ILicenseManagerNode masterNode = masterNodes[0];
                    // The master must match one of the output's host synonyms, and its port text
                    // must equal the output's port string. For example, 27000 matches "27000".
                    // When they match, IsFromMaster is left as the header analyzer set it, and
                    // that value is returned.
                    if (!masterNode.SameHost(licenseOutput.HostSynonyms) || masterNode.Port.ToString() != licenseOutput.Port)
                    {
                        analysis.Header.IsFromMaster = false;
                        PluginLogger.Instance().DebugFormat("Request from non Master host: {0}@{1}", licenseOutput.Port,
                            licenseOutput.Host);
                    }
                }
                else
                {
                    PluginLogger.Instance().WarnFormat("Request with unspecified Master from host: {0}@{1}", licenseOutput.Port,
                        licenseOutput.Host);
                    analysis.Header.IsFromMaster = false;
                }
            }
            else
            {
                PluginLogger.Instance().WarnFormat("Request with unexpected server nodes from host: {0}@{1}", licenseOutput.Port,
                    licenseOutput.Host);
                analysis.Header.IsFromMaster = false;
            }

            return analysis.Header.IsFromMaster;
        }

        protected override void ValidateProcurements(IList<IFeature> features, DateTime utcTime)
        {
            base.ValidateProcurements(features, utcTime);
            // After the base validation, each feature that has procurements gets an AdditionalKey
            // made of the distinct non-blank AssetInfo values of its Valid procurements, joined by
            // ", " (for example "A1, B2"). Features without procurements keep their current key.
            // Each parallel iteration writes only to its own feature.
            Parallel.ForEach(features, feature =>
             {
                 if (feature.Procurements != null && feature.Procurements.Count > 0)
                 {
                     feature.AdditionalKey = string.Join(", ", feature.Procurements.Where(lg => lg.AssetInfo != null && lg.AssetInfo.Trim() != "" && lg.Status == Common.Enums.ProcurementStatus.Valid).Select(lg => lg.AssetInfo).Distinct());
                 }
             });
        }

        /// <summary>
        /// New component features are collected in a separate list and appended at the end, so the
        /// input list is not changed while it is being enumerated. Every procurement of a package
        /// must be a FLEXlmProcurement, or the casts throw.
        /// </summary>
        private void CreateIFeaturesForPackageComponents(IList<IFeature> features)
        {
            List<IFeature> components = new List<IFeature>();
            FeatureKeyComparer keyComparer = new FeatureKeyComparer();

            foreach (IFeature feature in features.Where(f => f.FeatureKind == FeatureKind.Package))
            {
                foreach (IProcurement procurement in feature.Procurements.Where(pr => ((FLEXlmProcurement)pr).PackageComponents != null && ((FLEXlmProcurement)pr).PackageComponents.Count > 0))
                {
                    string packageComponentsInfo = "";

                    foreach (LicensePackageComponent packageComponent in ((FLEXlmProcurement)procurement).PackageComponents)
                    {
                        packageComponentsInfo += $"{packageComponent}{Environment.NewLine}";

                        // Each component inherits the package's quantity basis, groups, host IDs,
                        // licensing and vendor fields. It takes its own name, token count and
                        // version, and it links back to the package.
                        IFeature componentFeature = new Feature
                        {
                            BaseQuantity = feature.BaseQuantity,
                            DupGroup = feature.DupGroup,
                            FeatureName = packageComponent.ComponentName,
                            HostIDs = feature.HostIDs,
                            IsTokenBased = feature.IsTokenBased,
                            LicenseType = feature.LicenseType,
                            NumOfTokens = packageComponent.NumOfTokens,
                            SortOrder = feature.SortOrder,
                            Vendor = feature.Vendor,
                            VendorString = feature.VendorString,
                            Version = packageComponent.Version,
                            FeatureKind = FeatureKind.PackageComponenet,
                            ParentPackageFeature = feature
                        };

                        // Components are merged across all packages using FeatureKeyComparer.
                        // Because a match is never added twice, at most one entry is found.
                        // Example: two package procurements that both list component X at quantity
                        // 5 produce one X feature with two procurements of 5.
                        IFeature existingFeatureComponent = components.Where(item => keyComparer.Equals(item, componentFeature)).SingleOrDefault();

                        if (existingFeatureComponent == null)
                        {
                            existingFeatureComponent = componentFeature;
                            components.Add(existingFeatureComponent);
                        }

                        // The package procurement is cloned, and the clone gets the component's
                        // quantity and no ComponentsInfo. The package procurement itself keeps its
                        // own quantity.
                        IProcurement procurementComponent = (Procurement)procurement.Clone();
                        procurementComponent.ComponentsInfo = null;
                        procurementComponent.Quantity = packageComponent.Quantity;

                        existingFeatureComponent.Procurements.Add(procurementComponent);
                    }

                    // The package procurement records all its components as text, one per line.
                    procurement.ComponentsInfo = packageComponentsInfo;
                }

                // A package's DupGroup is replaced by its SuiteDupGroup when that is not null. The
                // component features above have already copied the earlier DupGroup.
                feature.DupGroup = feature.SuiteDupGroup ?? feature.DupGroup;
            }

            ((List<IFeature>)features).AddRange(components);
        }
    }
}
