/*
 * Turns one license-manager query result into denial, session and feature-usage records for the
 * configured server held in _configServer. Denial lists are reduced to one entry per feature,
 * vendor, user, workstation, second and error, and completion denials that repeat a direct denial
 * are dropped. For each feature, HandleLicenseActivity resolves every active license to a database
 * license and passes it to UpdateLicenseInUseLists, which either matches a stored session or
 * builds a new one, sorting each into the new, updated or existing set. HandleFeatureError instead
 * gives the stored sessions of a failing feature a tentative end time, which SetSessionEndTime
 * later turns into an estimated end time. Feature statistics are built per feature, or as a single
 * aggregate row when the plugin lacks per-feature support, then persisted and kept in
 * _lastFeatureUsageStatisticsList.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Util;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.Utils;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Shared.Public;

namespace BravaTia.Server.Logic
{
    public partial class LMHandler
    {
        /// <summary>
        /// Rewrites both lists in place through ref: each keeps the first entry of every group that
        /// shares feature, vendor, user, workstation and action time down to the whole second, and
        /// completion denials that match a surviving direct denial are removed. Milliseconds are
        /// ignored, so denials at 10:15:30.200 and 10:15:30.900 with the same other fields collapse
        /// into one.
        /// </summary>
        private void FilterDuplicateDenials(ref IList<ILogAction> directDenial, ref List<CompletionDenial> newDenials)
        {
            // The result goes to both the ref parameter and a local, because a lambda cannot
            // capture a ref parameter and the completion filter below needs to read it. Denials
            // with DenialMajorErr of 0 are grouped by their message text, and all others by the
            // major error code. The two partial results are then joined with Union, which keeps
            // the order of first appearance.
            IList<ILogAction> localDirectDenial = directDenial = directDenial
                .Where(x => x.DenialMajorErr == 0)
                .GroupBy(x => new
                {
                    FeatureName = x.FeatureName,
                    Vendor = x.Vendor,
                    UserName = x.UserName,
                    Workstation = x.WorkstationName,
                    ActionTimeDate = x.ActionTimeUtc.Date,
                    ActionTimeHour = x.ActionTimeUtc.Hour,
                    ActionTimeMinute = x.ActionTimeUtc.Minute,
                    ActionTimeSecond = x.ActionTimeUtc.Second,
                    DenialMajorError = x.DenialErrorMsg
                })
                .Select(g => g.First())
                .Union(directDenial
                    .Where(x => x.DenialMajorErr != 0)
                    .GroupBy(x => new
                    {
                        FeatureName = x.FeatureName,
                        Vendor = x.Vendor,
                        UserName = x.UserName,
                        Workstation = x.WorkstationName,
                        ActionTimeDate = x.ActionTimeUtc.Date,
                        ActionTimeHour = x.ActionTimeUtc.Hour,
                        ActionTimeMinute = x.ActionTimeUtc.Minute,
                        ActionTimeSecond = x.ActionTimeUtc.Second,
                        DenialMajorError = x.DenialMajorErr
                    })
                    .Select(g => g.First()))
                .ToList();

            // The same two-way grouping, keyed on DenialUser, is followed by a filter that drops
            // any completion denial matching a direct denial on feature, vendor, user,
            // workstation, time to the second and DenialErrorMsg. That filter compares the message
            // text even for entries grouped by major error code.
            newDenials = newDenials
                .Where(x => x.DenialMajorErr == 0)
                .GroupBy(x => new
                {
                    FeatureName = x.FeatureName,
                    Vendor = x.Vendor,
                    UserName = x.DenialUser,
                    Workstation = x.WorkstationName,
                    ActionTimeDate = x.ActionTimeUtc.Date,
                    ActionTimeHour = x.ActionTimeUtc.Hour,
                    ActionTimeMinute = x.ActionTimeUtc.Minute,
                    ActionTimeSecond = x.ActionTimeUtc.Second,
                    DenialMajorError = x.DenialErrorMsg

                })
                .Select(g => g.First())
                .Union(newDenials
                    .Where(x => x.DenialMajorErr != 0)
                    .GroupBy(x => new
                    {
                        FeatureName = x.FeatureName,
                        Vendor = x.Vendor,
                        UserName = x.DenialUser,
                        Workstation = x.WorkstationName,
                        ActionTimeDate = x.ActionTimeUtc.Date,
                        ActionTimeHour = x.ActionTimeUtc.Hour,
                        ActionTimeMinute = x.ActionTimeUtc.Minute,
                        ActionTimeSecond = x.ActionTimeUtc.Second,
                        MajorerrDenial = x.DenialMajorErr
                    })
                    .Select(g => g.First()))
                .Where(x => !localDirectDenial.Any(y =>
                            x.FeatureName == y.FeatureName &&
                            x.Vendor == y.Vendor &&
                            x.DenialUser == y.UserName &&
                            x.WorkstationName == y.WorkstationName &&
                            x.ActionTimeUtc.Date == y.ActionTimeUtc.Date &&
                            x.ActionTimeUtc.Hour == y.ActionTimeUtc.Hour &&
                            x.ActionTimeUtc.Minute == y.ActionTimeUtc.Minute &&
                            x.ActionTimeUtc.Second == y.ActionTimeUtc.Second &&
                            x.DenialErrorMsg == y.DenialErrorMsg))
                .ToList();
        }

        /// <summary>
        /// The old list object is emptied before the field is pointed at a new copy, so anything
        /// still holding the previous list sees it empty. The copy is a separate list, so later
        /// changes to the caller's list do not reach the stored one.
        /// </summary>
        private void SetLastFeatureStatistics(IList<FeatureUsageStatistics> currentFeatureStatistics)
        {
            if (_lastFeatureUsageStatisticsList != null && _lastFeatureUsageStatisticsList.Count > 0)
            {
                _lastFeatureUsageStatisticsList.Clear();
            }

            _lastFeatureUsageStatisticsList = currentFeatureStatistics.ToList();
        }

        /// <summary>
        /// Returns an empty list for logs-only requests and when the analysis has no features. The
        /// header request time is used as the output time and falls back to the execution time when
        /// it is null.
        /// </summary>
        private IList<FeatureUsageStatistics> ParseFeatureStatistics(ILicenseManagerAnalysis serverAnalysis, DateTime outputExecutionTime)
        {
            bool isFirstFeature = true;
            IList<FeatureUsageStatistics> outputFeatureUsageStatisticsList = new List<FeatureUsageStatistics>();
            if (CurrentRequest.IsLogsOnly)
            {
                return outputFeatureUsageStatisticsList;
            }
            foreach (ILicenseManagerFeature feature in serverAnalysis.Features)
            {
                // Without per-feature support, only the first feature is turned into a row and the
                // loop stops when it reaches the second. That single row then carries the first
                // feature's in-use, reserved and total counts under the ALL_FEATURES name.
                if (!_lmPlugin.FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported)
                {
                    if (!isFirstFeature)
                        break;
                }
                // Reserved counts the entries in CurrentlyReservedLicenses and is 0 when that
                // collection is null.
                FeatureUsageStatistics outputFus = new FeatureUsageStatistics
                {
                    LicenseServer = _configServer,
                    Vendor = feature.Vendor,
                    ExecutionTimeUtc = outputExecutionTime,
                    OutputTimeUtc = serverAnalysis.Header.RequestTimeUtc ?? outputExecutionTime,
                    InUse = feature.NumberOfLicensesInUse,
                    Reserved = feature.CurrentlyReservedLicenses != null ? feature.CurrentlyReservedLicenses.Count: 0,
                    Total = feature.Quantity
                };

                if (!_lmPlugin.FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported)
                {
                    outputFus.FeatureName = ALL_FEATURES;
                }
                else
                {
                    // Only per-feature rows carry version, license type and additional key; the
                    // aggregate row leaves them unset.
                    outputFus.FeatureName = feature.Name;
                    outputFus.Version = feature.Version;
                    outputFus.LicenseType = feature.LicenseType;
                    outputFus.AdditionalKey = feature.AdditionalKey;
                }

                outputFeatureUsageStatisticsList.Add(outputFus);
                isFirstFeature = false;
            }
            return outputFeatureUsageStatisticsList;
        }

        /// <summary>
        /// The debug line reports the first row's execution time, since every row built by
        /// ParseFeatureStatistics shares the same value. The repository is called even when the
        /// list is empty.
        /// </summary>
        private void PersistFeatureStatistics(ISession dbSession, LicenseServer licenseServer, IList<FeatureUsageStatistics> featureUsageStatistics)
        {
            if (featureUsageStatistics.Count > 0)
            {
                _lmLogger.DebugFormat("Feature usage statistics - Updating execution time to {0}", featureUsageStatistics.First().ExecutionTimeUtc);
            }
            var fusRepo = new FeatureUsageStatisticsRepository(_customerName);
            fusRepo.UpdateServerFeatureUsageStatistics(dbSession, licenseServer, featureUsageStatistics);
        }

        private void HandleFeatureError(HashSet<LicenseInUseHS> candidateCloseSessions, 
                                        HashSet<LicenseInUseHS> existingOpenSessionsDetected, 
                                        IList<License> licensesInDB, 
                                        IList<LicenseInUseHS> usedLicensesInDB, 
                                        ConsoleAlertRepository caRepository, 
                                        ILicenseManagerFeature licenseInOutput)
        {
            // Each failing feature raises one console alert tied to the configured server before
            // any session is touched.
            string errorMessage = String.Format("Error in license server: {0}: {1}", _configServer.Description, licenseInOutput.ErrorMessage);
            var consoleAlert = new ConsoleAlert
            {
                AlertTitle = errorMessage,
                DeliveryTimeUTC = DateTime.UtcNow,
                Severity = "Alert",
                ParentServer = _configServer,
                Source = AlertSource.DataProcessing
            };
            caRepository.Add(consoleAlert);            
            // Matches database licenses of this server on vendor, name, version and additional key
            // together, so a failing feature can map to several stored licenses.
            var erroneousLicenses = licensesInDB.Where(l => l.ParentServer.ID == _configServer.ID &&
                                                            l.Vendor        == licenseInOutput.Vendor &&
                                                            l.Name          == licenseInOutput.Name &&
                                                            l.Version       == licenseInOutput.Version &&
                                                            l.AdditionalKey == licenseInOutput.AdditionalKey).ToList();

            if (erroneousLicenses != null && erroneousLicenses.Count > 0)
            {
                _lmLogger.ErrorFormat("We have {0} active licenses for erronouse license in output:{1}", erroneousLicenses.Count, licenseInOutput.Name);

                // Every stored session is scanned for every matching license, so the cost grows
                // with the product of the two counts.
                foreach (var erroneousLicense in erroneousLicenses)
                {
                    foreach (var usedLicense in usedLicensesInDB)
                    {
                        if (usedLicense.ParentLicense.ID == erroneousLicense.ID)
                        {
                            // On the first error a session gets a tentative end time and joins
                            // candidateCloseSessions. If it already has one from an earlier error,
                            // it goes to existingOpenSessionsDetected and keeps its first
                            // tentative time.
                            if (usedLicense.EndTimeCandidate == null)
                            {
                                //No error yet so add to error list                      
                                SetCandidateEndTime(usedLicense);
                                candidateCloseSessions.Add(usedLicense);
                            }
                            else
                            {
                                //We have problem
                                existingOpenSessionsDetected.Add(usedLicense);
                            }
                        }

                    }
                }
            }
            else
            {
                // No session is marked when no stored license matches, so the alert above is the
                // only record of the error.
                _lmLogger.InfoFormat("Could not find license in DB for erroneous license in output [{0}]", licenseInOutput.Name);
            }
        }

        /// <summary>
        /// Does nothing when the feature reports no active licenses. The finder is created once per
        /// feature and reused for each of its active licenses.
        /// </summary>
        private void HandleLicenseActivity(ILicenseManagerAnalysis serverAnalysis, 
                                           DateTime outputExecutionTime, 
                                           HashSet<LicenseInUseHS> existingOpenSessionsDetected, 
                                           HashSet<LicenseInUseHS> updatedSessionsDetected, 
                                           HashSet<LicenseInUseHS> newSessionsDetected,
                                           IList<License> licensesInDB, 
                                           LicenceInUseDictionary dbLicenseInUseLists, 
                                           ILicenseManagerFeature licenseInOutput)
        {
            if (licenseInOutput.ActiveLicenses != null)
            {
                AbstractLicenseFinder abstractLicenseFinder = AbstractLicenseFinder.Create(_lmLogger, _configServer, _customerName);
                foreach (ILicenseInUse licInUseInOutput in licenseInOutput.ActiveLicenses)
                {
                    // Item1 is the chosen database license and Item2 the candidate list, which is
                    // flattened to a string and stored on the session.
                    Tuple<License, IList<License>> potentialLicense = abstractLicenseFinder.
                        FindLicenseForActiveLicense(serverAnalysis.Features, licensesInDB, licenseInOutput, licInUseInOutput);                                            

                    if (potentialLicense != null && potentialLicense.Item1 != null)
                    {
                        // GetListFor picks the stored-session list that belongs to this active
                        // license, and UpdateLicenseInUseLists removes from it every session it
                        // matches.
                        UpdateLicenseInUseLists(dbLicenseInUseLists.GetListFor(licInUseInOutput), licInUseInOutput, potentialLicense.Item1,
                            serverAnalysis, LicenseInUseHS.GetPotentialListStr(potentialLicense.Item2), outputExecutionTime, newSessionsDetected, existingOpenSessionsDetected, updatedSessionsDetected);
                    }
                    else
                    {
                        // An active license with no database license is only logged and lands in
                        // none of the session sets.
                        _lmLogger.ErrorFormat("Can't find license in db for: {0} used by: {1}", licenseInOutput.Name, licInUseInOutput.LicenseUser.UserName);
                    }
                }
            }
        }

        /// <summary>
        /// The tentative end is the last successful query time, so a closed session is dated to the
        /// last moment it was known to be in use. RecentSuccessfulQueryDateUTC must have a value
        /// here, because reading Value on an empty nullable throws.
        /// </summary>
        private void SetCandidateEndTime(LicenseInUseHS licInUse)
        {
            licInUse.EndTimeCandidate = _configServer.RecentSuccessfulQueryDateUTC.Value;
        }

        private void CloseSessions(HashSet<LicenseInUseHS> closedSessionsDetected, DateTime? endTime, DateTime outputExecutionTime)
        {
            foreach(LicenseInUseHS licenseInUseHs in closedSessionsDetected)
            {
                SetSessionEndTime(licenseInUseHs, endTime, outputExecutionTime);
            }
        }

        /// <summary>
        /// A pending tentative end wins over the supplied end time and is marked estimated with
        /// '1'. For example, a session flagged during an error at 09:55 and closed later ends at
        /// 09:55 marked estimated. Otherwise the supplied endTime, which may be null, is stored and
        /// marked '0'.
        /// </summary>
        private void SetSessionEndTime(LicenseInUseHS licenseInUseHS, DateTime? endTime, DateTime outputExecutionTime )
        {
            //End time estimated
            if (licenseInUseHS.EndTimeCandidate != null)
            {
                licenseInUseHS.EndTime = licenseInUseHS.EndTimeCandidate;
                // The candidate is cleared so the same tentative time is not applied to the
                // session again.
                licenseInUseHS.EndTimeCandidate = null;
                licenseInUseHS.EndTimeEstimated = '1';
            }
            else
            {
                licenseInUseHS.EndTime = endTime;
                licenseInUseHS.EndTimeEstimated = '0';
            }

            // The execution time is recorded in both branches, estimated or not.
            licenseInUseHS.EndTimeExecutionDateUTC = outputExecutionTime;
        }

        // Assumption - when this method is called we assume that outputAnalyzerRawData doesn't contain null entries.
        private void UpdateLicenseInUseLists(IList<LicenseInUseHS> usedLicensesInDB, 
                                             ILicenseInUse licInUseInOutput, 
                                             License license, 
                                             ILicenseManagerAnalysis licenseManagerAnalysis, 
                                             string potentialLicenses, 
                                             DateTime outputExecutionTime, 
                                             HashSet<LicenseInUseHS> newSessionsDetected, 
                                             HashSet<LicenseInUseHS> existingSessionsDetected, 
                                             HashSet<LicenseInUseHS> updatedSessionsDetected)
        {
            try
            {
                // A null license is logged as an error, while a null output entry is skipped
                // without any log.
                if (license != null)
                {
                    if (licInUseInOutput != null)
                    {
                        // Runs before the debug line and the matching below, both of which read
                        // LicenseUser.UserName.
                        HandleEmptyUser(licInUseInOutput);

                        _lmLogger.DebugFormat("Updating license in use in DB: feature name: {0} version: {1} for user: {2} on workstation: {3} start time: {4}",
                            license.Name, license.Version, licInUseInOutput.LicenseUser.UserName, licInUseInOutput.WorkstationName, licInUseInOutput.LmStartTime.ToString("G"));

                        // With the flag false this is the first lookup. The predecessor search
                        // further down repeats it with the flag true.
                        LicenseInUseHS licInUseInDB = GetByAttributes(usedLicensesInDB, licInUseInOutput, license, false, potentialLicenses);
                        bool isDbUpdate = false;
                        DateTime?       newStartTime = null;


                        // License From lmutil (FLEXlm)
                        if (licInUseInOutput.LmStartTime == Tools.FIRST_EXECUTION_TIME)
                        {
                            // The replacement start time is applied only when a new session is
                            // created further down. The borrowed-license branch may overwrite it
                            // with the request time.
                            newStartTime = outputExecutionTime;
                        }

                        if (licInUseInDB == null)
                        {
                            // License from Borrowed from Flex (FLEXlm)
                            // We have a specific workaround here for FlexLm.
                            // if this feature uses "start time" as an offset,
                            // and we find an existing DB entry for this license
                            // session, but the number of licenses is different, 
                            // we will find the first license that occurs after this license session starts
                            // and update the start times to match that of the first one we catch
                            // this applies to start time, not end time, since we dont have an offset end time.
                            if (licInUseInOutput.GroupByValue != null)
                            {
                                // Looks for a stored session of the same license ID and name, with
                                // the same workstation and user ignoring case and the same group
                                // value. Versions count as equal when they are equal or when both
                                // are null or empty.
                                var feature = usedLicensesInDB.Where(dbUsage => dbUsage.Workstation.Equals(licInUseInOutput.WorkstationName, StringComparison.OrdinalIgnoreCase) &&
                                                                                dbUsage.LicenseUser.UserName.Equals(licInUseInOutput.LicenseUser.UserName, StringComparison.OrdinalIgnoreCase) &&  
                                                                                dbUsage.ParentLicense.Name == license.Name &&
                                                                                dbUsage.ParentLicense.ID == license.ID &&
                                                                                ((String.IsNullOrEmpty(dbUsage.ParentLicense.Version) && String.IsNullOrEmpty(license.Version)) || 
                                                                                    dbUsage.ParentLicense.Version == license.Version) && 
                                                                                dbUsage.GroupByValue == licInUseInOutput.GroupByValue).FirstOrDefault();
                                if (feature != null)
                                {
                                    // A different license count with the same group value starts a
                                    // new session dated to the request time. The matching stored
                                    // session is left in the list, so it stays unmatched in this
                                    // pass.
                                    if (feature.NumOfLicenses != licInUseInOutput.NumOfLicenses)
                                    {
                                        _lmLogger.DebugFormat("New usage in license output for feature: {0} user: {1} workstation: {2} will update start time from: {3} to {4} [Continuing earlier session with different number of licenses]"
                                                            , license.Name, licInUseInOutput.LicenseUser.UserName, licInUseInOutput.WorkstationName, licInUseInOutput.LmStartTime, licenseManagerAnalysis.Header.RequestTimeUtc.Value);
                                        newStartTime = licenseManagerAnalysis.Header.RequestTimeUtc;
                                    }
                                    else if (feature.NumOfLicenses == licInUseInOutput.NumOfLicenses)
                                    {
                                        // Subtracting the seconds part cuts the request time back
                                        // to the start of its minute while keeping its
                                        // milliseconds. For example, a request at 10:42:37.5 gives
                                        // 10:42:00.5, so an output start of 10:41:00 counts as a
                                        // continuation. A start inside the current minute does
                                        // not, and a new session is created instead.
                                        if (licInUseInOutput.LmStartTime < licenseManagerAnalysis.Header.RequestTimeUtc.Value.AddSeconds(-licenseManagerAnalysis.Header.RequestTimeUtc.Value.Second))
                                        {
                                            licInUseInDB = feature;
                                            if (feature.LmStartTime != licInUseInOutput.LmStartTime)
                                            {
                                                _lmLogger.DebugFormat("New usage in license output for feature: {0} user: {1} workstation: {2} start time: {3}, is actually continued session from: {4} and will remain as such", license.Name, licInUseInOutput.LicenseUser.UserName, licInUseInOutput.WorkstationName, licInUseInOutput.LmStartTime, licInUseInDB.StartTime);
                                                // The stored session takes the output's start time
                                                // and is marked updated, while its own StartTime
                                                // stays the same.
                                                feature.LmStartTime = licInUseInOutput.LmStartTime;
                                                isDbUpdate = true;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (_configServer.RecentSuccessfulQueryDateUTC != null && licInUseInOutput.LmStartTime <= _configServer.RecentSuccessfulQueryDateUTC.Value)
                            {
                                //Find an existing session in DB that may be a predecessor to the current session (According to the handle      
                                _lmLogger.InfoFormat("New session [feature name: {0}, user name: {1}, workstation: {2}, start time (utc): {3}] started before recent successful sampling time [{4}]. Looking an existing session in DB that may be the predecessor of this session",
                                    license.Name,
                                    licInUseInOutput.LicenseUser.UserName,
                                    licInUseInOutput.WorkstationName,
                                    licInUseInOutput.LmStartTime,
                                    _configServer.RecentSuccessfulQueryDateUTC);

                                licInUseInDB = GetByAttributes(usedLicensesInDB, licInUseInOutput, license, true, potentialLicenses);

                                if(licInUseInDB != null)
                                {
                                    _lmLogger.InfoFormat("Found an existing session [{0}] in DB. Handle will be updated from: {1} to: {2}", licInUseInDB.ToString(), licInUseInDB.Handle, licInUseInOutput.Handle);
                                    // The predecessor takes over the new start time and handle, so
                                    // the next query can match it directly.
                                    licInUseInDB.LmStartTime = licInUseInOutput.LmStartTime;
                                    licInUseInDB.Handle = licInUseInOutput.Handle;
                                    isDbUpdate = true;
                                } else
                                {
                                    _lmLogger.Info("Such a session was not found");
                                }
                            }
                        }

                        // From here on, licInUseInDB may come from the exact lookup, the
                        // group-value continuation or the predecessor search.
                        if (licInUseInDB != null)
                        {
                            _lmLogger.DebugFormat("License in use: {0} version: {1} for user: {2} on workstation: {3} was found on db", license.Name, license.Version, licInUseInOutput.LicenseUser.UserName, licInUseInOutput.WorkstationName);

                            //Handle change in non-key members
                            if (licInUseInDB.Password != licInUseInOutput.Password.Truncate(100) || licInUseInDB.Handle != licInUseInOutput.Handle || licInUseInDB.EndTimeCandidate != null)
                            {
                                // Seeing the session again clears any tentative end left by an
                                // earlier feature error. The stored password is compared against
                                // the output password cut to 100 characters.
                                licInUseInDB.Password = licInUseInOutput.Password;
                                licInUseInDB.Handle = licInUseInOutput.Handle;
                                licInUseInDB.EndTimeCandidate = null;
                                isDbUpdate = true;
                                _lmLogger.DebugFormat("License in use: {0} version: {1} for user: {2} on workstation: {3} was changed and will be updated in db", license.Name, license.Version, licInUseInOutput.LicenseUser.UserName, licInUseInOutput.WorkstationName);
                            }


                            // check if this is a borrow license feature
                            var updatedBorrowData = GetBorrowDetails(licInUseInOutput, license);

                            // Borrow details found for a stored session always mark it updated,
                            // even when the values did not change.
                            if (updatedBorrowData != null)
                            {
                                UpdateLicenseInUseByBorrowDetails(updatedBorrowData, licInUseInDB);
                                isDbUpdate = true;
                            }

                            // Update sessions lists
                            if (isDbUpdate)
                            {
                                // A session lands in exactly one of the updated and existing sets,
                                // depending on whether anything changed.
                                updatedSessionsDetected.Add(licInUseInDB);
                            }
                            else
                            {
                                existingSessionsDetected.Add(licInUseInDB);
                            }

                            // Removing the matched session keeps a later output entry in the same
                            // pass from matching it again. Whatever remains in the list afterwards
                            // was not seen in this output.
                            usedLicensesInDB.Remove(licInUseInDB);
                        }
                        else
                        {
                            // A new session is built from the output entry and stamped with this
                            // execution time.
                            licInUseInDB = new LicenseInUseHS();
                            licInUseInDB.Init(licInUseInOutput);
                            licInUseInDB.OutputExecutionTimeUtc = outputExecutionTime;

                            if (newStartTime != null)
                            {
                                // This applies the start time chosen above, either the execution
                                // time for the first-execution marker or the request time for a
                                // changed license count.
                                licInUseInDB.StartTime = (DateTime)newStartTime;
                            }                           

                            // The creation source marks the session as created from license
                            // output, and the candidate-license string from the finder is stored
                            // with it.
                            licInUseInDB.CreationSource = HistoricSessionCreationSource.LicenseOutput;
                            _lmLogger.DebugFormat("License in use: {0} version: {1} for user: {2} on workstation: {3} was not found in DB. Adding usage", license.Name, license.Version, licInUseInDB.LicenseUser.UserName, licInUseInDB.Workstation);
                            licInUseInDB.SetPotentialLicenses(potentialLicenses);

                            // check if this is a borrow license feature
                            var updatedBorrowData = GetBorrowDetails(licInUseInOutput, license);
                            if (updatedBorrowData != null)
                            {
                                UpdateLicenseInUseByBorrowDetails(updatedBorrowData, licInUseInDB);
                            }

                            // The parent license is set after Init and the borrow update, so it is
                            // the last field filled before the session joins the new set.
                            licInUseInDB.ParentLicense = license;

                            newSessionsDetected.Add(licInUseInDB);
                        }

                    }
                }
                else
                {
                    _lmLogger.Error("Can not update license in DB because license ID is NULL");
                }
            }
            catch (Exception exp)
            {
                // Any failure for one entry is logged with its identifiers and swallowed, so
                // HandleLicenseActivity goes on with the next active license.
                _lmLogger.Error(string.Format("Error updating license in db table jalderen_used_licenses. Product ID: {0},  On computer: {1} User: {2} Handle: {3}", license == null ? "NULL" : license.ID.ToString(), licInUseInOutput.WorkstationName, licInUseInOutput.LicenseUser.UserName, licInUseInOutput.Handle), exp);
            }
        }
    }
}
