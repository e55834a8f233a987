/*
 * Checks and corrects the license sessions detected in one server output against dup groups, usage
 * levels from feature statistics, and licensed quantities. Validate first moves new sessions so
 * none starts before the previous output execution time. It then runs the dup check, the level
 * check if enabled, and the quantity check. Each check groups every session category by its own
 * key, builds a Sessions object per key, and hands it with matching limits to a
 * UsageValidationAlgorithm. Dup and quantity failures record an incident and throw; level failures
 * record one and continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class UsageValidationLogic
    {
        private ILog _lmlogger;
        private bool _levelValidationSupported;
        private readonly LicenseServer _configServer;
        private string _customerName;
        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private DateTime _currentOutputExecutionTimeUtc;
        /// <summary>
        /// Lower bound for this run: new sessions are moved to start after it, and the dup and
        /// quantity fixes receive it as their start time.
        /// </summary>
        private DateTime _previousOutputExecutionTimeUtc;
        private readonly IList<License> _licensesInDB;
        private readonly IList<ILicenseManagerFeature> _licensesInOutput;
        /// <summary>
        /// Holds the session lists every check reads. TrimNewSessionsStart changes the new sessions
        /// in it in place, so the change is visible to any caller sharing this object.
        /// </summary>
        public LicenseSessionsData _licenseSessionsData;

        private readonly IList<FeatureUsageStatistics> _statistics;
        private readonly IList<LicenseQuantity> _quantities;
        /// <summary>
        /// ValidateLevels uses the same key type for both sessions and statistics, so their groups
        /// line up.
        /// </summary>
        private FeatureLevelKeyType _featureLevelKeyType;
        private readonly PerRequestStorage _currentRequest;


        public UsageValidationLogic(string customerName, LicenseServer configServer,
            DateTime outputExecutionTime, IList<License> licensesInDB, IList<ILicenseManagerFeature> licensesInOutput, LicenseSessionsData sessionsData, bool levelValidationSupported, FeatureLevelKeyType featureLevelKeyType, ILog logger, IList<FeatureUsageStatistics> statistics, IList<LicenseQuantity> quantities, DateTime prevOutputExecutionTime, PerRequestStorage currentRequest)
        {
            _lmlogger = logger;
            _levelValidationSupported = levelValidationSupported;
            _featureLevelKeyType = featureLevelKeyType;
            _configServer = configServer;
            _customerName = customerName;
            _currentOutputExecutionTimeUtc = outputExecutionTime;
            _licensesInDB = licensesInDB;
            _licensesInOutput = licensesInOutput;
            _licenseSessionsData = sessionsData;
            _statistics = statistics;
            _quantities = quantities;
            _previousOutputExecutionTimeUtc = prevOutputExecutionTime;
            _currentRequest = currentRequest;
        }

        UsedLicenseIdComparer usedLicenseIdComparer = new UsedLicenseIdComparer();

        internal void Validate()
        {
            // Trimming runs first so that every check sees new sessions that already start after
            // the previous execution time.
            TrimNewSessionsStart();

            //historic sessions should not be used to evaluate the session status
            IList<LicenseInUseHS> historicSessions = new List<LicenseInUseHS>();
            // Because the list is empty, each check's DB-state dictionary holds no sessions, and
            // Sessions gets only what this output detected.
            _lmlogger.DebugFormat("historic sessions count:{0}", historicSessions.Count);

            _lmlogger.DebugFormat("Validate dup groups for execution time:{0} (UTC)", _currentOutputExecutionTimeUtc);
            ValidateDupGroups(historicSessions);



            _lmlogger.DebugFormat("Validate levels for execution time:{0} (UTC)", _currentOutputExecutionTimeUtc);
            // The log line above is written even when level validation is disabled.
            if (_levelValidationSupported)
            {
                ValidateLevels(historicSessions);
            }

            _lmlogger.DebugFormat("Validate quantities for execution time:{0} (UTC)", _currentOutputExecutionTimeUtc);
            ValidateQuantities(historicSessions);


        }

        private void ValidateDupGroups(IList<LicenseInUseHS> historicSessions)
        {
            // All six sources are grouped by dup key, and their keys are merged and de-duplicated.
            // Each key is then validated once, with its sessions from every category.
            var usageSessionsPerNewState = new FeatureDupGroupUsageDictionary(_licenseSessionsData.NewSessionsDetected);
            var usageSessionsPerUpdatedState = new FeatureDupGroupUsageDictionary(_licenseSessionsData.UpdatedSessionsDetected);
            var usageSessionsPerContinousState = new FeatureDupGroupUsageDictionary(_licenseSessionsData.ExistingOpenSessionsDetected);
            var usageSessionsPerHistoricState = new FeatureDupGroupUsageDictionary(_licenseSessionsData.ClosedSessionsDetected);
            var usageSessionsPerCandidateCloseState = new FeatureDupGroupUsageDictionary(_licenseSessionsData.CandidateCloseSessions);
            var usageSessionsPerDbState = new FeatureDupGroupUsageDictionary(historicSessions.ToHashSet());



            var keys = new List<UsageGroupByKey>();
            keys.AddRange(usageSessionsPerNewState.GetKeys());
            keys.AddRange(usageSessionsPerUpdatedState.GetKeys());
            keys.AddRange(usageSessionsPerContinousState.GetKeys());
            keys.AddRange(usageSessionsPerHistoricState.GetKeys());
            keys.AddRange(usageSessionsPerCandidateCloseState.GetKeys());
            keys.AddRange(usageSessionsPerDbState.GetKeys());

            var dups = keys.Distinct().ToList();
            int validationScore = 0;
            foreach (UsageGroupByKey dupGroupKey in dups)
            {
                _lmlogger.DebugFormatEx($"Dup key: {dupGroupKey}");
                // SingleOrDefault throws if two DB licenses share this ID. That lookup sits
                // outside the try, so no incident is recorded for it. Keys whose license is not in
                // the DB list are skipped.
                var license = _licensesInDB.Where(l => l.ID == dupGroupKey.LicID).SingleOrDefault();
                if (license != null)
                {
                    if (license.DupGroup == null || license.DupGroup == FLEXlmDupGroup.NONE)
                    {
                        _lmlogger.DebugFormat("No need to validate dups for:[{0},{1}]. DupGroup is {2}", license.Name, license.Version, license.DupGroup == null ? "Empty" : "NONE");
                        continue;
                    }

                    IList<UsageLimit> usageLimits = null;
                    Sessions usageSessionsDetails = null;
                    try
                    {
                        _lmlogger.DebugFormatEx($"START validate dup groups for:[{license}], Dup Key: [{dupGroupKey}]");
                        // A single limit of quantity 1 is set over a range built from the previous
                        // execution time.
                        usageLimits = new List<UsageLimit>{
                            new UsageLimit(new DateTimeRange(_previousOutputExecutionTimeUtc), 1)};
                        _lmlogger.DebugFormatEx($"Validate dup groups for:[{license},{dupGroupKey}], Earliest validation time:{_previousOutputExecutionTimeUtc}, quantity: 1");
                        // The new sessions for this key are paired with the full
                        // NewSessionsDetected list; the other five categories are passed as their
                        // groups for this key.
                        usageSessionsDetails = new Sessions(new DualRefUsageList(usageSessionsPerNewState.Get(dupGroupKey), _licenseSessionsData.NewSessionsDetected),
                            usageSessionsPerUpdatedState.Get(dupGroupKey),
                            usageSessionsPerContinousState.Get(dupGroupKey),
                            usageSessionsPerHistoricState.Get(dupGroupKey),
                            usageSessionsPerCandidateCloseState.Get(dupGroupKey),
                            usageSessionsPerDbState.Get(dupGroupKey));

                        UsageValidationAlgorithm validationAlgorithm = new UsageValidationAlgorithm(usageSessionsDetails, _lmlogger);
                        // infinityRange is false here but true in the quantity check. The score is
                        // only logged and is overwritten for each key.
                        validationScore = validationAlgorithm.FixSessionsByDup(usageLimits, false, _previousOutputExecutionTimeUtc);
                        _lmlogger.DebugFormatEx($"END validate dup groups. Validated for dup groups:[{license}], Dup Key: [{dupGroupKey}]. score:{validationScore}");
                        usageLimits.Clear();
                        usageLimits = null;
                    }
                    catch (Exception ex)
                    {
                        var incident = new Incident(ErrorType.ValidateQuantities, "DupGroup validation failed", ex);
                        incident.Add(@"License", license);
                        incident.Add(@"DupGroupKey", dupGroupKey);
                        // If the failure came before assignment, the limits and sessions are still
                        // null in the incident.
                        incident.Add(@"UsageLimits", usageLimits);
                        incident.Add(@"Sessions", usageSessionsDetails);
                        _currentRequest.ErrorDataCollector.AddIncident(incident);
                        // The throw ends the loop and Validate, so the level and quantity checks
                        // do not run for this output.
                        throw new QuantitiesValidationException($"Error in ValidateDups of license: [{license.ToString()}]. Usage dup key: [{dupGroupKey.ToString()}]", ex);
                    }

                }
            }
        }

        private void ValidateQuantities(IList<LicenseInUseHS> historicSessions)
        {
            // Here sessions are grouped by license ID, and each license in the DB list is checked
            // against its own quantity rows.
            var usageSessionsPerNewState = new FeatureUsageDictionary(_licenseSessionsData.NewSessionsDetected);
            var usageSessionsPerUpdatedState = new FeatureUsageDictionary(_licenseSessionsData.UpdatedSessionsDetected);
            var usageSessionsPerContinousState = new FeatureUsageDictionary(_licenseSessionsData.ExistingOpenSessionsDetected);
            var usageSessionsPerHistoricState = new FeatureUsageDictionary(_licenseSessionsData.ClosedSessionsDetected);
            var usageSessionsPerCandidateCloseState = new FeatureUsageDictionary(_licenseSessionsData.CandidateCloseSessions);
            var usageSessionsPerDbState = new FeatureUsageDictionary(historicSessions.ToHashSet());

            _lmlogger.DebugFormat("quantities count for server {0}:{1}", _configServer.Description, _quantities.Count);
            IList<LicenseQuantity> quantities = null;
            int validationScore = 0;
            foreach (License licenseInDb in _licensesInDB)
            {

                // Licenses with quantity -99 are skipped; the log labels that case as an unlimited
                // feature quantity.
                if (licenseInDb.Quantity == -99)
                {
                    _lmlogger.DebugFormat("No need to validate totals for:[{0},{1}]. UNLIMITED_FEATURE_QUANTITY ", licenseInDb.Name, licenseInDb.Version);
                    continue;
                }

                IList<UsageLimit> usageLimits = null;
                Sessions usageSessionsDetails = null;


                try
                {
                    _lmlogger.DebugFormat("START validate quantities for:[{0}]", licenseInDb);
                    // Quantity rows are linked to this license through ParentLicense.ID. A license
                    // with no rows gets an empty limit list, and that list is still passed to the
                    // fixer.
                    quantities = _quantities.Where(q => q.ParentLicense.ID == licenseInDb.ID).ToList();
                    // Rows are sorted by start. For example, (from T2, 8) and (from T1, 5), with
                    // T1 before T2, become the limits [T1..DateToUTC, 5] then [T2..DateToUTC, 8].
                    usageLimits = quantities.OrderBy(fq => fq.DateFromUTC).Select(fq => new UsageLimit(new DateTimeRange(fq.DateFromUTC, fq.DateToUTC), fq.Quantity)).ToList();

                    _lmlogger.DebugFormat("Validate quantities for:[{0},{1}], Earliest validation time:{2} ,quantities:{3}",
                                 licenseInDb.Name, licenseInDb.Version, _previousOutputExecutionTimeUtc, string.Join(",", quantities));

                    usageSessionsDetails = new Sessions(new DualRefUsageList(usageSessionsPerNewState.Get(licenseInDb.ID), _licenseSessionsData.NewSessionsDetected), //start time is going to be updated should be first
                                                        usageSessionsPerUpdatedState.Get(licenseInDb.ID),
                                                        usageSessionsPerContinousState.Get(licenseInDb.ID),
                                                        usageSessionsPerHistoricState.Get(licenseInDb.ID),
                                                        usageSessionsPerCandidateCloseState.Get(licenseInDb.ID),
                                                        usageSessionsPerDbState.Get(licenseInDb.ID));

                    UsageValidationAlgorithm validationAlgorithm = new UsageValidationAlgorithm(usageSessionsDetails, _lmlogger);
                    // infinityRange is true, and the fix starts from the previous execution time.
                    validationScore = validationAlgorithm.FixSessionsByTotals(usageLimits, true, _previousOutputExecutionTimeUtc);
                    _lmlogger.DebugFormat("END validate quantities. Validated totals for:[{0}]. score:{1}", licenseInDb, validationScore);
                    usageLimits.Clear();
                    usageLimits = null;
                }
                catch (Exception ex)
                {
                    var incident = new Incident(ErrorType.ValidateQuantities, "Quantities validation failed", ex);
                    incident.Add(@"License", licenseInDb);
                    incident.Add(@"UsageLimits", usageLimits);
                    incident.Add(@"Sessions", usageSessionsDetails);
                    _currentRequest.ErrorDataCollector.AddIncident(incident);
                    // As with dup groups, the throw ends Validate after the incident is recorded.
                    throw new QuantitiesValidationException("Error in ValidateQuantities of " + licenseInDb.ToString(), ex);
                }
            }
        }


        private void ValidateLevels(IList<LicenseInUseHS> historicSessions)
        {

            // This check loops over the features in the output, not over the DB licenses. Sessions
            // and statistics are both keyed by FeatureLevelKey of the configured type.
            var usageSessionsPerNewState = new FeatureLevelKeyUsageDictionary(_featureLevelKeyType, _licenseSessionsData.NewSessionsDetected);
            var usageSessionsPerUpdatedState = new FeatureLevelKeyUsageDictionary(_featureLevelKeyType, _licenseSessionsData.UpdatedSessionsDetected);
            var usageSessionsPerContinousState = new FeatureLevelKeyUsageDictionary(_featureLevelKeyType, _licenseSessionsData.ExistingOpenSessionsDetected);
            var usageSessionsPerHistoricState = new FeatureLevelKeyUsageDictionary(_featureLevelKeyType, _licenseSessionsData.ClosedSessionsDetected);
            var usageSessionsPerCandidateCloseState = new FeatureLevelKeyUsageDictionary(_featureLevelKeyType, _licenseSessionsData.CandidateCloseSessions);
            var usageSessionsPerDbState = new FeatureLevelKeyUsageDictionary(_featureLevelKeyType, historicSessions.ToHashSet());

            // Statistics are grouped once before the loop, so each feature's lookup is a
            // dictionary access.
            var statistics = _statistics.GroupBy(stat => FeatureLevelKey.Create(_featureLevelKeyType, stat)).ToDictionary(g => g.Key, g => g.ToList());

            IList<DateTimeUsageLimit> usageLimits = new List<DateTimeUsageLimit>();
            int validationScore = 0;
            foreach (var licenseInOutput in _licensesInOutput)
            {
                FeatureLevelKey key = FeatureLevelKey.Create(_featureLevelKeyType, licenseInOutput);
                Sessions usageSessionsDetails = null;
                try
                {
                    // Each statistic becomes a limit at its execution time equal to InUse minus
                    // Reserved; for example, InUse 7 with Reserved 2 gives 5. A feature with no
                    // statistics gets an empty list.
                    usageLimits = (statistics.ContainsKey(key) ? statistics[key] : new List<FeatureUsageStatistics>()).Select(s => new DateTimeUsageLimit(s.ExecutionTimeUtc, s.InUse - s.Reserved)).ToList();

                    _lmlogger.DebugFormat("Validate levels for feature:{0}. version:{1} . statistics:{2}", licenseInOutput.Name, licenseInOutput.Version ?? "",
                        string.Join(",", usageLimits));

                    usageSessionsDetails = new Sessions(new DualRefUsageList(usageSessionsPerNewState.Get(key), _licenseSessionsData.NewSessionsDetected),
                        usageSessionsPerUpdatedState.Get(key),
                                                            usageSessionsPerContinousState.Get(key),
                                                            usageSessionsPerHistoricState.Get(key),
                                                            usageSessionsPerCandidateCloseState.Get(key),
                                                            usageSessionsPerDbState.Get(key));

                    UsageValidationAlgorithm validationAlgorithm = new UsageValidationAlgorithm(usageSessionsDetails, _lmlogger);
                    // Called with infinityRange false and no start time, unlike the dup and
                    // quantity checks.
                    validationScore = validationAlgorithm.FixSessionsByLevels(usageLimits);
                    _lmlogger.InfoFormat("Validated usage levels for license:{0}. version:{1}. score:{2}", licenseInOutput.Name, licenseInOutput.Version ?? "", validationScore);
                    // Clears the list just used; the next iteration builds a new one.
                    usageLimits.Clear();
                }
                catch (Exception ex)
                {
                    // Level failures are logged and recorded, then the loop continues. The
                    // remaining features are still checked, and the quantity check still runs
                    // afterward.
                    _lmlogger.Error(string.Format("Level validation failed for license in output:{0}. ", licenseInOutput.Name), ex);
                    var incident = new Incident(ErrorType.ValidateLevels, "Level validation failed", ex);
                    incident.Add(@"FeatureLevelKey", key);
                    incident.Add(@"LicenseManagerFeature", licenseInOutput);
                    incident.Add(@"DateTimeUsageLimits", usageLimits);
                    incident.Add(@"Sessions", usageSessionsDetails);
                    _currentRequest.ErrorDataCollector.AddIncident(incident);
                    continue;
                }

            }

        }

        /// <summary>
        /// Moves each new session that starts before the previous execution time to one second
        /// after it, with whole seconds. For example, with a previous time of 10:00:00.750, a
        /// session starting at 09:58:12 becomes 10:00:01.750, then 10:00:01.000, which is still
        /// later than the previous time. Sessions starting at or after the previous time are left
        /// alone.
        /// </summary>
        private void TrimNewSessionsStart()
        {
            _lmlogger.DebugFormat("Checking if {1} new sessions need trimming. Previous Output Execution Time: {0}", _previousOutputExecutionTimeUtc, _licenseSessionsData.NewSessionsDetected.Count);
            foreach (LicenseInUseHS session in _licenseSessionsData.NewSessionsDetected)
            {
                if (session.StartTime < _previousOutputExecutionTimeUtc)
                {
                    _lmlogger.DebugFormat("Validation trim session start time from {0} to {1} for session: [{2}]", session.StartTime, _previousOutputExecutionTimeUtc, session);
                    session.StartTime = _previousOutputExecutionTimeUtc.AddSeconds(1);
                    session.StartTime = session.StartTime.AddMilliseconds(-session.StartTime.Millisecond);
                }
            }
        }
    }
}
