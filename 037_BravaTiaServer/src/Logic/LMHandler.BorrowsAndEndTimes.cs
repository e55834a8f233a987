/*
 * Reconciles license usage read from a license manager's output with the usage rows stored in the
 * database for one server. Unnamed sessions get a user from the workstation's agent, FLEXlm
 * activated-license sessions get a borrow record, and each output usage is matched to a stored row
 * by user, workstation, start time or handle, borrow flag, count and pool. Open rows that lack an
 * end-time candidate are either stamped with the server's last successful query time or deleted,
 * and then the customer statistics cache is refreshed. Options files are parsed to find a user's
 * feature pools and allow-list membership, and in triad setups a port handler is picked by status
 * rank. The methods share the handler's _configServer, _customerName and _lmLogger.
 */
using log4net;
using log4net.Appender;
using log4net.Layout;
using Newtonsoft.Json;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Broker;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using static BravaTia.Server.BravaTia_Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BravaTia.Server;
using User = BravaTia.LicenseManager.Plugin.Common.User;

namespace BravaTia.Server.Logic
{
    public partial class LMHandler
    {
        public delegate void OnHandlerStateReady();

        private static Dictionary<int, string> _lmLogLevelsDictionary = new Dictionary<int, string>();
        private static log4net.Appender.RollingFileAppender _lmAppenderTemplate = null;
        private static string _lmDefaultLogLevel = "OFF";

        private static readonly string ALL_FEATURES = "AllFeatures";

        private static NamedLocker Locker { get; } = new NamedLocker(false);

        /// <summary>
        /// Ranks statuses from 1 for UP to 6 for ERROR_3. SelectBestMaster replaces the master only
        /// with a handler whose rank here is strictly greater. A status missing from this table
        /// makes that lookup throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<LicenseManagerStatus, int> StatusRate = new Dictionary<LicenseManagerStatus, int>
        {
            { LicenseManagerStatus.UP, 1 },
            { LicenseManagerStatus.WARN_2, 2 },
            { LicenseManagerStatus.WARN_3, 3 },
            { LicenseManagerStatus.ERROR_2, 4 },
            { LicenseManagerStatus.NOT_RUNNING, 5 },
            { LicenseManagerStatus.ERROR_3, 6 }
        };

        /// <summary>
        /// Fills in a user for an output usage that has none or has a blank user name, by looking
        /// up active agent users on its workstation. When a usage already has a name, the customer
        /// flag support_spacious_usernames turns each '&amp;' into a space, so "first&amp;last"
        /// becomes "first last".
        /// </summary>
        private void HandleEmptyUser(ILicenseInUse licInUseInOutput)
        {
            if (licInUseInOutput.LicenseUser == null || string.IsNullOrEmpty(licInUseInOutput.LicenseUser.UserName))
            {
                _lmLogger.Debug($"LicenseUser is null, try to get user by workstation [{licInUseInOutput.WorkstationName}]");

                var computerUserRepository = new ActiveAgentUsersRepository(_customerName, null);
                var computers = computerUserRepository.GetAll(new[] { licInUseInOutput.WorkstationName }, true, true);

                // Only a single match is trusted. Zero matches or several matches on the same
                // workstation both fall back to the shared "GeneralUser".
                if (computers.Count == 1)
                {
                    var agentUser = computers[0];
                    _lmLogger.DebugFormat("Found computer [{0},{1}] for licInUse - set user to [{2}] ", agentUser.Computer.ID, licInUseInOutput.WorkstationName, agentUser.User.UserName);
                    licInUseInOutput.LicenseUser = agentUser.User;

                }
                else
                {
                    _lmLogger.DebugFormat("Computer [{0}] does not exist , set user to  {1} ", licInUseInOutput.WorkstationName, "GeneralUser");
                    licInUseInOutput.LicenseUser = new User("GeneralUser");
                }
            }
            else if (CustomerMapper.Map[_customerName].Config.GetBool("support_spacious_usernames", false))
            {
                if (licInUseInOutput.LicenseUser != null && licInUseInOutput.LicenseUser.UserName != null)
                {
                    licInUseInOutput.LicenseUser.UserName = licInUseInOutput.LicenseUser.UserName.Replace('&', ' ');
                }
            }
        }

        /// <summary>
        /// Returns null unless the server is FLEXlm and the usage belongs to the activated-licenses
        /// user. UpdateLicenseInUseByBorrowDetails treats that null as "leave the row unchanged".
        /// </summary>
        private BorrowDetails GetBorrowDetails(ILicenseInUse licInUseInOutput, License license)
        {
            BorrowDetails borrowDetails = null;

            if (_configServer.LmType == "FLEXlm" && licInUseInOutput.LicenseUser.UserName == User.ActivatedLicensesUserName)
            {
                borrowDetails = GetBorrowDetailsByLicenseInUse(licInUseInOutput, license);
            }
            return borrowDetails;
        }

        /// <summary>
        /// Moves the borrow's acting user onto the row and sets LingerTime to the seconds from
        /// StartTime to the borrow's UTC expiration. For example, a start at 10:00 and an
        /// expiration at 12:00 the same day give 7200. The int cast drops fractions, and the value
        /// is negative if the expiration comes before the start.
        /// </summary>
        private void UpdateLicenseInUseByBorrowDetails(BorrowDetails borrowDetails, BravaTia.Server.DAL.Domain.LicenseInUseHS licInUse)
        {
            if (borrowDetails != null)
            {
                licInUse.LicenseUser = borrowDetails.ActingUser;
                licInUse.LingerTime = (int)(borrowDetails.ExpirationDateUTC - licInUse.StartTime).TotalSeconds;
            }
        }

        /// <summary>
        /// Finds the borrow by an audit-action lookup on the license, the workstation and the
        /// manager-reported start time.
        /// </summary>
        private BorrowDetails GetBorrowDetailsByLicenseInUse(ILicenseInUse licInUse, License license)
        {
            var repository = new LogAuditActionRepository(_customerName);
            return repository.GetByAttributes(license, licInUse.WorkstationName, licInUse.LmStartTime);
        }

        /// <summary>
        /// Groups database usage rows by lower-cased workstation, so an output usage is compared
        /// only with rows from its own workstation. Rows with a blank workstation go into no group
        /// but stay in the full list.
        /// </summary>
        class LicenceInUseDictionary
        {
            private readonly Dictionary<string, IList<BravaTia.Server.DAL.Domain.LicenseInUseHS>> _dbLicensesInUseDic;
            private readonly IList<BravaTia.Server.DAL.Domain.LicenseInUseHS> _dbLicensesInUseFullList;

            public LicenceInUseDictionary(IList<BravaTia.Server.DAL.Domain.LicenseInUseHS> licensesInUse)
            {
                _dbLicensesInUseFullList = licensesInUse;
                _dbLicensesInUseDic = Create(licensesInUse);
            }

            private Dictionary<string, IList<BravaTia.Server.DAL.Domain.LicenseInUseHS>> Create(IList<BravaTia.Server.DAL.Domain.LicenseInUseHS> dbLicensesInUse)
            {
                var licensesDic = new Dictionary<string, IList<BravaTia.Server.DAL.Domain.LicenseInUseHS>>();
                if (dbLicensesInUse == null)
                {
                    return licensesDic;
                }
                foreach (BravaTia.Server.DAL.Domain.LicenseInUseHS entity in dbLicensesInUse)
                {
                    var key = Key(entity);
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        if (!licensesDic.ContainsKey(key))
                        {
                            licensesDic.Add(key, new List<BravaTia.Server.DAL.Domain.LicenseInUseHS>());
                        }
                        licensesDic[key].Add(entity);
                    }
                }
                return licensesDic;
            }

            /// <summary>
            /// A usage with a blank workstation gets the full list, which also holds the ungrouped
            /// rows. An unknown workstation gets a new empty list. Otherwise the caller gets the
            /// group's own list instance, not a copy.
            /// </summary>
            public IList<BravaTia.Server.DAL.Domain.LicenseInUseHS> GetListFor(ILicenseInUse pluginLicenseInUse)
            {
                string key = Key(pluginLicenseInUse);
                if (string.IsNullOrWhiteSpace(key))
                {
                    return _dbLicensesInUseFullList;
                }
                if (!_dbLicensesInUseDic.ContainsKey(key))
                {
                    return new List<BravaTia.Server.DAL.Domain.LicenseInUseHS>();
                }
                return _dbLicensesInUseDic[key];
            }

            /// <summary>
            /// Keys are lower-cased with the current culture, so "PC-01" and "pc-01" land in the
            /// same group.
            /// </summary>
            private string Key(BravaTia.Server.DAL.Domain.LicenseInUseHS dbLicensesInUse)
            {
                if (dbLicensesInUse == null || string.IsNullOrWhiteSpace(dbLicensesInUse.Workstation))
                {
                    return string.Empty;
                }
                return dbLicensesInUse.Workstation.ToLower();
            }

            private string Key(ILicenseInUse pluginlicensesInUse)
            {
                if (pluginlicensesInUse == null || string.IsNullOrWhiteSpace(pluginlicensesInUse.WorkstationName))
                {
                    return string.Empty;
                }
                return pluginlicensesInUse.WorkstationName.ToLower();
            }
        }

        /// <summary>
        /// Returns the first database row that matches the output usage on every test below. It
        /// returns null when the list is null, when nothing matches, or when any exception is
        /// raised.
        /// </summary>
        public BravaTia.Server.DAL.Domain.LicenseInUseHS GetByAttributes(IList<BravaTia.Server.DAL.Domain.LicenseInUseHS> usedLicensesFromDb, ILicenseInUse licInUse, License license, 
                                                                        bool ignoreStartTime, string candidateFeaturesStr)
        {
            BravaTia.Server.DAL.Domain.LicenseInUseHS result = null;

            try
            {
                _lmLogger.DebugFormat("Looking for db usage to match output usage: license {4} from output: name:{0}, version: {5}, userName:{1}, workstation:{2}, startTime{6}:{3}", license.Name, licInUse.LicenseUser.UserName, licInUse.WorkstationName,
                    licInUse.LmStartTime, ignoreStartTime ? "(ignoring LmStartTime)" : "", license.Version, licInUse.StartTimeNotAccurate ? "(not accurate)" : "");

                //won't check version as in FLEXlm it could change.
                if (usedLicensesFromDb != null)
                {
                    foreach (BravaTia.Server.DAL.Domain.LicenseInUseHS dbLicense in usedLicensesFromDb)
                    {
                        // Truncates milliseconds on both objects in place, so callers afterwards
                        // see whole-second times. For example, 10:00:00.750 becomes 10:00:00.000.
                        // The exact comparison below depends on this.
                        licInUse.LmStartTime = licInUse.LmStartTime.AddMilliseconds(-licInUse.LmStartTime.Millisecond);
                        dbLicense.LmStartTime = dbLicense.LmStartTime.AddMilliseconds(-dbLicense.LmStartTime.Millisecond);

                        bool userEquals;

                        // For a borrowed FLEXlm usage owned by the activated-licenses user, the
                        // stored row's user is not compared at all.
                        if (_configServer.LmType == "FLEXlm" && licInUse.Borrowed == 1 && licInUse.LicenseUser.UserName == User.ActivatedLicensesUserName)
                        {
                            userEquals = true;
                        }
                        else
                        {
                            userEquals = dbLicense.LicenseUser.UserName.Equals(licInUse.LicenseUser.UserName, StringComparison.OrdinalIgnoreCase);
                        }

                        bool workstationEquals = dbLicense.Workstation.Equals(licInUse.WorkstationName, StringComparison.OrdinalIgnoreCase);

                        bool startTimeOrHandleEquals = false;

                        // With ignoreStartTime or a held usage, the flag stays false when the row
                        // already has an end-time candidate no later than the output start time.
                        // Otherwise it is set when the usage is held or when the handles differ by
                        // more than 10.
                        if (ignoreStartTime || licInUse.IsHeld)
                        {
                            if (dbLicense.EndTimeCandidate.HasValue && !(dbLicense.EndTimeCandidate > licInUse.LmStartTime))
                            {
                                //don't do that
                            }
                            else if (Math.Abs(dbLicense.Handle - licInUse.Handle) > 10 || licInUse.IsHeld)
                            {
                                startTimeOrHandleEquals = true;
                            }
                        }
                        else if (!licInUse.StartTimeNotAccurate)
                        {
                            // This exact match relies on the millisecond truncation done at the
                            // top of the loop.
                            startTimeOrHandleEquals = dbLicense.LmStartTime == licInUse.LmStartTime;
                        }
                        else //start time is not accurate; accept difference of up to one hour
                        {
                            // The difference is signed, so any stored start later than the output
                            // start passes. For an output start at 10:30, a stored 9:45 gives 0.75
                            // and matches, 9:15 gives 1.25 and fails, and 11:00 gives -0.5 and
                            // matches.
                            startTimeOrHandleEquals = (licInUse.LmStartTime.Subtract(dbLicense.LmStartTime).TotalHours < 1);
                        }

                        bool borrowedEquals = dbLicense.Borrowed == licInUse.Borrowed;
                        bool numLicensesEquals = dbLicense.NumOfLicenses == licInUse.NumOfLicenses;
                        bool parentEqual = dbLicense.ParentLicense.ID == license.ID;
                        bool candidateFeaturesEqual = dbLicense.CandidateFeatures == candidateFeaturesStr;
                        bool featureAccurate = dbLicense.FeatureIsAccurate == '1';
                        bool handleEqual = dbLicense.Handle == licInUse.Handle;

                        // Every test, including an exact handle match, must hold before the pool
                        // is checked. The pool then matches by the same parent license or, for
                        // rows whose feature is not flagged accurate, by an identical
                        // candidate-features string.
                        if (userEquals && workstationEquals && startTimeOrHandleEquals && borrowedEquals && numLicensesEquals && handleEqual)
                        {
                            //also check same pool
                            if (parentEqual || (!featureAccurate && candidateFeaturesEqual)) //it is the same pool or they don't calculate the active pool
                            {
                                _lmLogger.DebugFormat("Found licenseInUse in db. name:{0}, userName:{1}, workstation:{2}, startTime:{3}", license.Name, dbLicense.LicenseUser.UserName, dbLicense.Workstation, dbLicense.LmStartTime);
                                result = dbLicense;
                                break;
                            }
                        }
                    }

                    if (result == null)
                    {
                        _lmLogger.DebugFormat("Could not find matched license after scanning all used licenses in db for license from output: name:{0}, userName:{1}, workstation:{2}, startTime:{3}", license.Name, licInUse.LicenseUser.UserName, licInUse.WorkstationName, licInUse.LmStartTime);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions such as a row with a null user or workstation are logged and reported
                // as no match, not thrown.
                _lmLogger.Error("Error finding license license in use", e);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Sets the stop flag and disables the reader timer when one exists.
        /// </summary>
        internal void RequestStop()
        {
            _shouldStop = true;
            if (_lmReaderTimer != null)
                _lmReaderTimer.Enabled = false;
        }

        /// <summary>
        /// Takes the IDs of this server's usage rows that have no end-time candidate. With a known
        /// last successful query time, that time becomes their candidate; without one, the sessions
        /// are deleted. The statistics cache for this server is refreshed only when rows were
        /// found.
        /// </summary>
        internal void HandleEndTimeCandidate()
        {
            LicenseInUseRepository repository = new LicenseInUseRepository(_customerName);

            var allFeatures = repository.GetLicensesInUseIDsWithNoEndTimeCandidatePerServer(ConfigServer);

            if (allFeatures != null && allFeatures.Count > 0)
            {
                _lmLogger.InfoFormat("Updating Estimated End Time for features of server: {0}", _configServer.Description);

                if (_configServer.RecentSuccessfulQueryDateUTC.HasValue)
                {
                    repository.UpdateEndTimeCandidate(allFeatures, _configServer.RecentSuccessfulQueryDateUTC.Value);
                }
                else
                {
                    _lmLogger.ErrorFormat("There are licenses that are currently consumed for server: {0}. Server could not be connected so sessions should get end time candidate BUT RecentSuccessfulQueryDateUTC is null. Sessions will be deleted", _configServer.Description);

                    // Blocks the calling thread until the deletion finishes, and rethrows its
                    // exception unwrapped.
                    repository.DeleteCurrentSessions(allFeatures).GetAwaiter().GetResult();
                }

                // need to refresh the cache
                CustomerMapper.Map[_customerName].CustomerFeaturesStatisticsCache.RefreshLM(_configServer.ID);
            }

            _lmLogger.InfoFormat("Done Updating Estimated End Time for features of server: {0}", _configServer.Description);
        }

        /// <summary>
        /// Does the same as HandleEndTimeCandidate, but deletes the sessions instead of stamping
        /// them when the product license type is StandardOpenJaws, even if a query time is known.
        /// The error log is written only when the time is missing.
        /// </summary>
        internal async Task HandleEndTimeCandidateAsync()
        {
            BravaTia_Services.LoggerServiceStartup.Info(string.Format("Starting HandleEndTimeCandidateAsync @Server:@{0}", _configServer.ID));

            LicenseInUseRepository repository = new LicenseInUseRepository(_customerName);

            var allFeatures = repository.GetLicensesInUseIDsWithNoEndTimeCandidatePerServer(ConfigServer);

            if (allFeatures != null && allFeatures.Count > 0)
            {
                _lmLogger.InfoFormat("Updating Estimated End Time for features of server: {0}", _configServer.Description);

                if (_configServer.RecentSuccessfulQueryDateUTC.HasValue && BravaTiaLicensingManager.Instance(_customerName).BravaTiaLicenseType != BravaTiaLicenseTypes.StandardOpenJaws)
                {
                    await repository.UpdateEndTimeCandidateAsync(allFeatures, _configServer.RecentSuccessfulQueryDateUTC.Value);
                }
                else
                {
                    if (!_configServer.RecentSuccessfulQueryDateUTC.HasValue)
                    {
                        _lmLogger.ErrorFormat("There are licenses that are currently consumed for server: {0}. Server could not be connected so sessions should get end time candidate BUT RecentSuccessfulQueryDateUTC is null. Sessions will be deleted", _configServer.Description);
                    }

                    await repository.DeleteCurrentSessions(allFeatures);
                }

                // need to refresh the cache
                CustomerMapper.Map[_customerName].CustomerFeaturesStatisticsCache.RefreshLM(_configServer.ID);
            }

            _lmLogger.InfoFormat("Done Updating Estimated End Time for features of server: {0}", _configServer.Description);
        }

        /// <summary>
        /// Returns the user's pool IDs for the feature and whether the user is on the feature's
        /// allow list. The default is an empty list and false when the options-file lookup fails or
        /// finds nothing, when no licenses match, or when the file text is blank. The session is
        /// used only for the license lookup and is disposed on return.
        /// </summary>
        internal Tuple<List<int>, bool> GetUserFeaturePoolsFromOptionsFile(string vendor, string featureName, string userName)
        {
            Tuple<List<int>, bool> result = new Tuple<List<int>, bool>(new List<int>(), false);
            LicenseSortComparer comparer = new LicenseSortComparer();
            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(_customerName, false, 120, null))
            {
                OptionFileRepository ofRepository = new OptionFileRepository(_customerName);
                OptionFile optionFile = null;
                try
                {
                    optionFile = ofRepository.GetByServerVendor(_configServer, vendor, false);
                
                }
                catch (Exception ex)
                {
                    _lmLogger.Error("Error retrieving options to match vendor: " + vendor + ", server: " + _configServer.Description, ex);
                }

                if (optionFile == null)
                {
                    _lmLogger.ErrorFormat("No option file found to match : vendor: {0}, server: {1}", vendor, _configServer.Description);
                }
                else
                {
                    LicenseRepository lRepository = new LicenseRepository(_customerName);
                    var matchedLicensesByFeature = lRepository.GetByFeatureServerVendor(session, featureName, _configServer, vendor);

                    if (matchedLicensesByFeature != null && matchedLicensesByFeature.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(optionFile.FileText))
                        {
                            
                            // Splits on Environment.NewLine only, so on Windows a file with bare
                            // "\n" line ends stays a single line.
                            string[] optionsFileLines = optionFile.FileText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                            if (optionsFileLines != null && optionsFileLines.Length > 0)
                            {
                                
                                OptionFileHandler handler = new OptionFileHandler(_customerName, _lmLogger);

                                var parsedOptions = handler.ParseOptionFile(optionsFileLines, optionFile);
                                
                                // Both handler calls receive the matched licenses sorted by
                                // SortOrder through LicenseSortComparer. The sort is done
                                // separately for each call.
                                var userPools = handler.PrepareUserFeaturePoolsFromOptionsFile(parsedOptions, featureName, userName, matchedLicensesByFeature.OrderBy(l => l.SortOrder, comparer).ToList());
                                
                                var isUserInWhiteList = handler.IsUserInWhiteListOfFeature(parsedOptions, featureName, userName, matchedLicensesByFeature.OrderBy(l => l.SortOrder, comparer).ToList());
                                
                                result = Tuple.Create(userPools, isUserInWhiteList);
                            }
                        }
                    }
                    else
                    {
                        _lmLogger.ErrorFormat("No licenses found to match feature: {0}, vendor {1}, server: {2}", featureName, vendor, _configServer.Description);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Acts only when sampling is flagged '1'. It clears the in-memory flag before asking the
        /// repository to stop sampling for this server.
        /// </summary>
        internal void StopServerSideSampling()
        {
            if (_configServer.ServerSideSampling == '1')
            {
                LicenseServerRepository repoServers = new LicenseServerRepository(_customerName, null);
                _configServer.ServerSideSampling = '0';
                repoServers.StopServerSideSampling(_configServer.ID);
            }
        }

        internal ILog GetLMLogger()
        {
            return _lmLogger;
        }

        /// <summary>
        /// Sets the time on the in-memory server configuration only.
        /// </summary>
        internal void SetLicenseValidationTime(DateTime validationTime)
        {
            _lmLogger.InfoFormat("Updating license recalculation time to: {0}", validationTime);
            _configServer.LicensesValidUntil = validationTime;
        }

        /// <summary>
        /// Keeps the current master unless the server is a triad and the plugin does not support
        /// master analyzing. Otherwise it picks the handler with the highest StatusRate, and a tie
        /// keeps the earlier pick. For example, a current master at WARN_2 (2) with others at UP
        /// (1) and ERROR_2 (4) yields the ERROR_2 handler.
        /// </summary>
        private PortHandler SelectBestMaster(PortHandler currentMaster)
        {
            if (ConfigServer.IsTriad != '1' || Plugin.Config.SupportIsMasterAnalyzing)
            {
                return currentMaster;
            }

            PortHandler bestMaster = currentMaster;
            foreach (PortHandler handler in _portHandlers.Values)
            {
                if (StatusRate[handler.LastStatus] > StatusRate[bestMaster.LastStatus])
                {
                    bestMaster = handler;
                }
            }

            _lmLogger.DebugFormat("Master is {0} with status {1}, best master is {2} with status = {3}", currentMaster, currentMaster.LastStatus, bestMaster, bestMaster.LastStatus);
            return bestMaster;
        }
    }
}
