/*
 * Wraps the per-server AnalyzeX hooks with logging, error handling and post-processing, and
 * exposes them through the explicit interface members and the public ParseX methods. Init has to
 * run first, because most public parsers read _config.BaseServer.Description for log messages
 * before their try block. PreAnalyze hashes the usage part of master output and compares it with
 * the previous call's hash, so unchanged usage can be detected. Analyze stores the resulting
 * header so the next PreAnalyze can carry its status over. Licence-file features have their
 * expiration dates converted to UTC first and are then checked for expiry.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BravaTia.LicenseManager.Plugin.Analyze
{
    /// <summary>
    /// Base for analyzers of one licence server type. The AnalyzeX methods are the parsers (those a
    /// type does not support return UNKNOWN or an empty list);
    /// ParseStatus, ParseNodeStatus and Analyze wrap their failures in AnalyzeException, while the
    /// other ParseX methods only log failures and return null.
    /// </summary>
    public abstract class LicenseManagerAnalyzer : ILicenseManagerAnalyzer
    {
        /// <summary>
        /// Set by InitInternal; supplies the server description for log messages and the timezone
        /// for expiration conversion.
        /// </summary>
        protected ILicenseManagerConfig _config;
        /// <summary>
        /// Hex SHA1 of the usage section from the previous master output. It starts as null, and
        /// ResetPreAnalyze replaces it with a GUID string, which contains dashes and so can never
        /// equal a dash-free hash.
        /// </summary>
        string _lastHash;
        /// <summary>
        /// Header of the last non-null analysis; PreAnalyze copies its Status and StatusDescription
        /// into each new header.
        /// </summary>
        protected ILicenseManagerHeader _lastHeader;

        protected virtual LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms) => LicenseManagerStatus.UNKNOWN;
        protected abstract ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile);
        protected virtual LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput) => LicenseManagerStatus.UNKNOWN;
        public virtual IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData) => new List<ILogAction>();
        public virtual IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor) => new List<ILogAction>();
        public virtual IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData) => new List<IAuditLogAction>();

        protected virtual IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents) => new List<ILicense>();
        protected virtual IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents) => new List<IFeature>();
        /// <summary>
        /// An override fills the header and sets usageBytePosition to the byte offset in
        /// OutputStream where usage data starts. Returning false skips the hash comparison.
        /// </summary>
        protected abstract bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition);

        /// <summary>
        /// Delegates to the virtual InitInternal so a server type can extend setup. An override
        /// that skips the base call leaves _config null.
        /// </summary>
        void ILicenseManagerAnalyzer.Init(ILicenseManagerConfig licenseManagerConfig, AdditionalParams additionalParams)
        {
            InitInternal(licenseManagerConfig, additionalParams);
        }
        protected virtual void InitInternal(ILicenseManagerConfig licenseManagerConfig, AdditionalParams additionalParams)
        {
            _config = licenseManagerConfig;
        }

        /// <summary>
        /// Forces the next PreAnalyze on master output to report changed usage.
        /// </summary>
        public void ResetPreAnalyze()
        {
            _lastHash = Guid.NewGuid().ToString();
        }
        /// <summary>
        /// IsSameUsage is true, and Header is set, only when the header comes from the master and
        /// the bytes from the usage position to the end hash to the same value as last time. In
        /// every other case Header stays unset.
        /// </summary>
        public PreAnalysis PreAnalyze(LicenseOutput licenseOutput)
        {
            PreAnalysis preAnalysis = new PreAnalysis();
            // Exit if output is empty
            if (licenseOutput.OutputStream.EndOfStream)
            {
                ResetPreAnalyze();
                return preAnalysis;
            }
            // ReadTo normal stream for LmStat / LmUtil outputs
            if (!licenseOutput.OutputStream.BaseStream.CanSeek)
            {
                PluginLogger.Instance().DebugFormat("OutputStream<{0}> is not seekable, recreate as MemoryStream", licenseOutput.OutputStream.BaseStream);
                var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(licenseOutput.OutputStream.ReadToEnd()));
                licenseOutput.OutputStream.Dispose();
                licenseOutput.OutputStream = new StreamReader(memoryStream, Encoding.UTF8);
            }

            try
            {
                ILicenseManagerHeader newHeader = new LicenseManagerHeader();

                // Copy fields that are not specified (i.e licence files parse doesn't specify status)
                if (_lastHeader != null)
                {
                    newHeader.Status = _lastHeader.Status;
                    newHeader.StatusDescription = _lastHeader.StatusDescription;
                }

                long usageBytePosition = 0;

                // Returning false leaves IsSameUsage false and leaves the stored hash untouched.
                if (PreAnalyzeGetUsagePosition(licenseOutput, ref newHeader, ref usageBytePosition))
                {
                    // Output from a non-master node neither compares against nor updates the
                    // stored hash.
                    if (newHeader.IsFromMaster)
                    {
                        // Only the bytes from usageBytePosition to the end are hashed, so changes
                        // in the header part before that position do not count as a change in
                        // usage.
                        licenseOutput.OutputStream.SetPosition(usageBytePosition);

                        using (SHA1 sha1 = SHA1.Create())
                        {
                            // 20 SHA1 bytes become 40 uppercase hex characters once the dashes
                            // that BitConverter inserts are removed.
                            var currentUsageHash = BitConverter.ToString(sha1.ComputeHash(licenseOutput.OutputStream.BaseStream)).Replace("-", "");
                            if (currentUsageHash != null && currentUsageHash.Equals(_lastHash))
                            {
                                preAnalysis.IsSameUsage = true;
                                preAnalysis.Header = newHeader;
                            }
                            PluginLogger.Instance().DebugFormat("Previous hash: {0}, current hash: {1}, hash start position: {2}", _lastHash, currentUsageHash, usageBytePosition);
                            // The hash is stored even when it differs, so each call compares with
                            // the immediately preceding master output.
                            _lastHash = currentUsageHash;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed pre-analysis is logged and not rethrown; the returned PreAnalysis keeps
                // whatever had been set before the failure.
                PluginLogger.Instance().Error($"Exception in PreAnalyze of LicenseManager:{_config.BaseServer.Description} ", exception);
            }
            finally
            {

                // Runs on both paths, so the full Analyze that follows reads the stream from the
                // start.
                licenseOutput.OutputStream.SetPosition(0);
            }

            return preAnalysis;
        }
  
        /// <summary>
        /// A null result from AnalyzeOutput becomes an ERROR analysis with ANALYZE_ERROR rather
        /// than an exception. Any exception thrown is logged and rethrown as AnalyzeException,
        /// which LicenseManagerAnalyzerTemplate turns into an ERROR header.
        /// </summary>
        ILicenseManagerAnalysis ILicenseManagerAnalyzer.Analyze(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            if (_config != null)
                PluginLogger.Instance().Debug($"Start analyzing license output of LicenseManager:{_config.BaseServer.Description} ");

            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();
            try
            {
                licenseManagerAnalysis = AnalyzeOutput(licenseOutput, readingLicenseFile);

                if (licenseManagerAnalysis != null)
                {
                    // Expiration dates are converted to UTC using _config and the execution
                    // environment before the header is remembered.
                    licenseManagerAnalysis.ExpirationDateToUTC(_config, licenseOutput.ExecutionEnvironment);
                    // Only non-null results update _lastHeader; the fallback error analysis below
                    // does not.
                    _lastHeader = licenseManagerAnalysis.Header;
                }
                else
                {
                    PluginLogger.Instance().Error("server result is null");
                    licenseManagerAnalysis = new LicenseManagerAnalysis();
                    licenseManagerAnalysis.Header.Status = LicenseManagerStatus.ERROR;
                    licenseManagerAnalysis.Header.StatusDescription = new OutputState()
                    {
                        Key = OutputStateKey.ANALYZE_ERROR,
                        Message = "Analyzing license output failed."
                    };
                }
            }
            catch (Exception exception)
            {
                PluginLogger.Instance().Error($"Failed to analyze license output of LicenseManager:{_config.BaseServer.Description} ", exception);
                throw new AnalyzeException(exception);
            }
            return licenseManagerAnalysis;
        }


        /// <summary>
        /// The initial OK is replaced by whatever AnalyzeStatus returns, which is UNKNOWN for a
        /// type that does not override it. Failures become AnalyzeException.
        /// </summary>
        LicenseManagerStatus ILicenseManagerAnalyzer.ParseStatus(StatusCommandOutput statusOutput)
        {
            LicenseManagerStatus status = LicenseManagerStatus.OK;
            try
            {
                status = AnalyzeStatus(statusOutput);
            }
            catch (Exception exception)
            {
                throw new AnalyzeException(exception);
            }
            return status;
        }


        /// <summary>
        /// Guarantees AnalyzeNodeStatus at least one name to match. A null list is replaced with a
        /// new one holding the node's ServerName. An empty list passed by the caller gets
        /// ServerName added in place. A non-empty list is used as given.
        /// </summary>
        public LicenseManagerStatus ParseNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            try
            {
                if (hostSynonyms == null)
                    hostSynonyms = new List<string>();
                if (hostSynonyms.Count == 0)
                    hostSynonyms.Add(lmNode.ServerName);
                PluginLogger.Instance().DebugFormat("Host synonyms: {0}", string.Join(", ", hostSynonyms));

                return AnalyzeNodeStatus(statusOutput, lmNode, hostSynonyms);
            }

            catch (Exception exception)
            {

                throw new AnalyzeException(exception);
            }
        }

        /// <summary>
        /// In logs-only mode licence files are not parsed and an empty list is returned; otherwise
        /// the one-argument overload does the parsing.
        /// </summary>
        protected virtual IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents, bool isLogsOnly)
        {
            IList<IFeature> features = new List<IFeature>();
            if (!isLogsOnly)
            {
                features = AnalyzeLicenseFiles2Pools(fileContents);
            }
            return features;
        }


        /// <summary>
        /// Returns null when AnalyzeDenials throws, and otherwise whatever the override returns,
        /// which may be an empty list.
        /// </summary>
        public IList<ILogAction> ParseDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            PluginLogger.Instance().Debug($"Start analyzing denials of LicenseManager:{_config.BaseServer.Description} ");

            IList<ILogAction> actions = null;
            try
            {
                actions = AnalyzeDenials(queryDateTime, licSrvTimezone, denialsData);
            }
            catch (Exception exception)
            {

                PluginLogger.Instance().Error($"Failed to analyze denials of LicenseManager:{_config.BaseServer.Description} ", exception);
            }
            return actions;
        }


        /// <summary>
        /// Returns null when IsNullOrEmpty reports no data, and also on failure.
        /// </summary>
        public IList<ILogAction> ParseLogActions(DateTime lmServerTimestamp, string[] logActionsData, string vendor, DateTime prevSuccessfulTimeUTC)
        {
            PluginLogger.Instance().DebugFormat("Start analyzing logActions of LicenseManager:{0} ", _config.BaseServer.Description);

            IList<ILogAction> actions = null;
            try
            {
                if (logActionsData.IsNullOrEmpty())
                    return null;

                actions = AnalyzeLogActions(lmServerTimestamp, logActionsData, vendor);
                //check only if there are some actions, otherwise pointless
                if (actions.Count > 0)
                {
                    var totalCount = actions.Count; //save for debug usage
                    //remove all actions that are before PrevSuccessfulTimeUTC and will cause to stat duplications. PST should be the last time till when logu was imported
                    actions = actions.Where(x => x.ActionTimeUtc >= prevSuccessfulTimeUTC).ToList();
                    var removedCount = totalCount - actions.Count();
                    if (removedCount > 0)
                        PluginLogger.Instance().InfoFormat("Number of denials occurred after previous Successful time(PST, {0}) is {1}, {2} is removed because occured before PST ", prevSuccessfulTimeUTC.ToString(), actions.Count(), removedCount);
                    else
                        PluginLogger.Instance().InfoFormat("ALL denials occurred after previous Successful time({0}), total is {1}", prevSuccessfulTimeUTC.ToString(), actions.Count());
                }
            }
            catch (Exception exception)
            {
                PluginLogger.Instance().Error($"Failed to analyze logActions of LicenseManager:{_config.BaseServer.Description} ", exception);
            }
            return actions;
        }

        /// <summary>
        /// Returns null if AnalyzeAuditLogActions throws.
        /// </summary>
        public IList<IAuditLogAction> ParseAuditLogData(string[] auditLogLines)
        {
            PluginLogger.Instance().Debug($"Start analyzing auditLogActions of LicenseManager:{_config.BaseServer.Description} ");

            IList<IAuditLogAction> auditLogActions = null;
            try
            {
                auditLogActions = AnalyzeAuditLogActions(auditLogLines);
            }
            catch (Exception exception)
            {

                PluginLogger.Instance().Error($"Failed to analyze auditLogActions of LicenseManager:{_config.BaseServer.Description} ", exception);
            }
            return auditLogActions;
        }


        /// <summary>
        /// Called directly through the interface without a wrapper, so an exception from an
        /// override reaches the caller.
        /// </summary>
        public virtual IList<ILicenseDenial> AnalyzeDebugLog(DateTime dateTime, IList<string> logLines) => new List<ILicenseDenial>();
        
        /// <summary>
        /// Marks each procurement whose expiration is strictly before utcTime: Superseded becomes
        /// SupersededAndExpired, and any other status becomes Expired. A date equal to utcTime is
        /// not expired. Iterations run in parallel, each touching one procurement. A feature with
        /// null Procurements makes SelectMany throw, and the public callers catch that.
        /// </summary>
        protected virtual void ValidateProcurements(IList<IFeature> features, DateTime utcTime)
        {
            // mark procurements as "Expired" (if expired)
            Parallel.ForEach(features.SelectMany(f => f.Procurements).Where(p => p.ExpirationDate.HasValue && p.ExpirationDate.Value < utcTime), 
                expiredProcurement =>
                {
                    if (expiredProcurement.Status == ProcurementStatus.Superseded)
                        expiredProcurement.Status = ProcurementStatus.SupersededAndExpired;
                    else
                        expiredProcurement.Status = ProcurementStatus.Expired;
                });


        }
        
        /// <summary>
        /// Order matters: parse, then convert expiration dates to UTC, then mark expired ones. Only
        /// a parse failure leaves the result null; if a later step throws, the parsed list is still
        /// returned in whatever state it reached.
        /// </summary>
        public IList<IFeature> ParseLicenseFiles2Pools(List<string> fileContents, bool isLogsOnly, DateTime utcTime)
        {
            PluginLogger.Instance().Debug($"Start analyzing License Files of LicenseManager:{_config.BaseServer.Description} ");

            IList<IFeature> features = null;
            try
            {
                features = AnalyzeLicenseFiles2Pools(fileContents, isLogsOnly);
                // Must come before ValidateProcurements, which compares the dates against a UTC
                // time.
                ExpirationDateToUTC(_config, features);

                ValidateProcurements(features, utcTime);

            }
            catch (Exception exception)
            {
                PluginLogger.Instance().Error($"Failed to analyze License Files of LicenseManager:{_config.BaseServer.Description} ", exception);
            }

            return features;
        }
        
        /// <summary>
        /// Unlike ParseLicenseFiles2Pools, this does no UTC conversion, so dates are used as
        /// stored. Each item is cast to Feature and cloned before validation, so an item that is
        /// not a Feature fails the whole call.
        /// </summary>
        public IList<IFeature> ValidateLicenseProcurements(IList<IFeature> features, DateTime utcTime)
        {
            PluginLogger.Instance().Debug($"Start validating Licenses (procurement expiration & quantities) of LicenseManager:{_config.BaseServer.Description} ");

            var result = new List<IFeature>();
            try
            {
                // revalidate copy of the collection (cloning features)
                features.ToList().ForEach(item => result.Add((IFeature)(Feature)item.Clone()));

                ValidateProcurements(result, utcTime);
            }
            catch (Exception exception)
            {
                PluginLogger.Instance().Error($"Failed to validate Licenses of LicenseManager:{_config.BaseServer.Description} ", exception);
                // Callers get null rather than a partial list on any failure.
                result = null;
            }

            return result;
        }


        /// <summary>
        /// Converts each non-UTC, non-permanent expiration date from the configured server timezone
        /// to UTC, in place. For example, with config.Timezone at UTC+2, an Unspecified 12:00
        /// becomes 10:00 UTC.
        /// </summary>
        private void ExpirationDateToUTC(ILicenseManagerConfig config, IList<IFeature> features)
        {
            if (features != null && features.Count > 0)
            {
                foreach (var f in features)
                    if (f.Procurements != null)
                        foreach (var p in f.Procurements)
                            if (p.ExpirationDate.HasValue && p.ExpirationDate != Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                                if (p.ExpirationDate.Value.Kind != DateTimeKind.Utc)
                                {
                                    try
                                    {
                                        // Throws for a time inside a daylight-saving gap, or for a
                                        // Local-kind value when the zone is not the local one.
                                        p.ExpirationDate = TimeZoneInfo.ConvertTimeToUtc(p.ExpirationDate.Value, config.Timezone);
                                    }
                                    catch (Exception exception)
                                    {
                                        PluginLogger.Instance().Error($"Failed to Convert Expiration Time ({p.ExpirationDate.Value.ToString()}) To Utc License Server is {config.BaseServer.Description}", exception);
                                        // DateTime.MinValue is earlier than any realistic utcTime,
                                        // so ValidateProcurements then marks that procurement as
                                        // expired.
                                        p.ExpirationDate = DateTime.MinValue;
                                    }
                                }
            }
        }
    }
}
