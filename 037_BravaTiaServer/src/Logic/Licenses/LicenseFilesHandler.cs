/*
 * Keeps the stored license files of one license server in step with the files that server reports,
 * and recomputes its licenses when they change. The local send time of an update message is turned
 * into UTC with the server's configured time zone. The reported files are then matched to stored
 * ones by path and CRC, giving same, deleted and new entries. If any entry is not same, licenses
 * are reparsed through the server's plugin analyzer and persisted, and only then are the file
 * headers written in one transaction. Recalculation reuses stored files as same entries, and
 * closing treats the report as empty.
 */
#region

using log4net;
using NHibernate;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.VO.BrokerMessages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate.Type;
using SeltaNo.Shared.LicenseServerPlugin;
using log4net.Repository.Hierarchy;
using BravaTia.Shared.Public.Enums;

#endregion

namespace BravaTia.Server.Logic.Licenses
{
    public class LicenseFilesHandler : LicensesHandler
    {
        #region Ctor

        internal LicenseFilesHandler(LMHandler lmhandler, string custName) : base(lmhandler, custName)
        {
        }

        ~LicenseFilesHandler()
        {
        }

        #endregion

        /// <summary>
        /// Only update messages are processed; any other message type gets just the debug log line.
        /// The local time is read in the server's zone, so 10:00 in a UTC+2 zone becomes 08:00 UTC.
        /// An unknown zone id throws TimeZoneNotFoundException before any file is looked at.
        /// </summary>
        public void HandleLicenseMessage(LicenseFileMessageBase licenseMessage)
        {
            _lmLogger.DebugFormat("Handling licenses files message. MsgId: [{0}]. Sending customer: {1}. Host: {2}, Port: {3}",
                                  licenseMessage.MsgId, licenseMessage.SendingCustomer, licenseMessage.SendingHost, licenseMessage.SendingPort);

            var licFileMessageTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_configServer.TimeZone);
            var licFileMessageUtcTime  = TimeZoneInfo.ConvertTimeToUtc(licenseMessage.LmServerMessageLocalTime, licFileMessageTimeZone);

            if (licenseMessage is LicenseFilesUpdateMessage)
            {
                LicenseFilesUpdateMessage licUpdateMessage = licenseMessage as LicenseFilesUpdateMessage;

                HandleLicenseMessage(licUpdateMessage.LicenseFiles, licFileMessageTimeZone, licFileMessageUtcTime, licUpdateMessage.IsLogsOnly);
            }
        }

        /// <summary>
        /// Calculation runs before the headers are written. If it throws, the exception leaves this
        /// method and the stored CRCs stay unchanged, so the next message classifies the same files
        /// as changed again. When every entry is same, neither step runs and the database is
        /// untouched.
        /// </summary>
        private void HandleLicenseMessage(List<LicenseFile> licenseFiles, TimeZoneInfo timeZone, DateTime utcTime, bool isLogsOnly = false)
        {            
            IList<LMLicenseFile> currentLicenseFiles = new List<LMLicenseFile>();
            IList<AnalyzableLicenseFile> filesToAnalyze = new List<AnalyzableLicenseFile>();
            
            var isCalcRequired = false;
            var licFileRepo = new LMLicenseFileRepository(_customerName);

            currentLicenseFiles = licFileRepo.GetByServer(_configServer);
            filesToAnalyze = GetAnalyzableLicenseFile(licenseFiles, currentLicenseFiles, timeZone);

            isCalcRequired = filesToAnalyze.Any(lf => lf.PersistStatus != LicenseFileAnalyzeStatus.Same);
            _lmLogger.Debug($"calculation Required = {isCalcRequired.ToString()}");
            if (isCalcRequired)
            {
                CalculateLicenseFiles(filesToAnalyze, utcTime, isLogsOnly);
            }

            if (filesToAnalyze.Any(lf => lf.PersistStatus != LicenseFileAnalyzeStatus.Same))
            {
                PersistLicenseFileHeaders(filesToAnalyze, currentLicenseFiles, utcTime);
            }
        }

        /// <summary>
        /// Validates empty files, parses only the entries whose IsRelevantToAnalyze is set, loads
        /// the current license data and persists the parsed features against it. It then resets the
        /// plugin's pre-analysis state. Any failure raises an Alert-severity console alert and a
        /// log entry and is rethrown, so the caller stops before persisting headers.
        /// </summary>
        private void CalculateLicenseFiles(IList<AnalyzableLicenseFile> filesToAnalyze, DateTime utcTime, bool logsOnlyMode)
        {
            try
            {
                using (new LogStageNamer("CalculateLicenseFiles"))
                {
                    ValidateAnalyzedFiles(filesToAnalyze);

                    IList<IFeature>                   lics         = AnalyzeLicenseFiles(filesToAnalyze.Where(lf => lf.IsRelevantToAnalyze).ToList(), logsOnlyMode, utcTime);
                    LicenseData licData = LoadLicenseData();
                    PersistLicenses(licData, lics, utcTime);

                    // The reset happens only after a successful persist; when an earlier step
                    // throws, this line is skipped.
                    _parentLmHandler.Plugin.Analyzer.ResetPreAnalyze();

                    _lmLogger.Debug($"Calculate LicenseFiles Finished ");
                }
            }
            catch (Exception e)
            {
                var err = $"Analyzing or computing license file for server:{_configServer.Description} from time:{utcTime} failed !";
                Alert("Read License File Failed", err);
                _lmLogger.Error(err, e);
                throw;
            }
        }

       /// <summary>
       /// Only reports and never removes entries from the list. Empty text with any CRC other than
       /// "0" sends a reset_license_file request to every host of the server. Empty files that all
       /// carry CRC "0" instead produce one warning alert listing their paths.
       /// </summary>
       private void ValidateAnalyzedFiles(IList<AnalyzableLicenseFile> filesToAnalyze)
        {
            var emptyFiles = filesToAnalyze.Where(fl => string.IsNullOrEmpty(fl.Data)).ToList();
            if (emptyFiles != null && emptyFiles.Count > 0)
            {
                if (emptyFiles.Any(ef => ef.Crc != "0"))
                {
                    _lmLogger.Warn(string.Format(
                        "Need to inform the broker to reset the license file, since LicenseText is empty for a missing license file"));
                    foreach (var host in _configServer.LMHosts)
                        AskBrokerForLicenseFile(host);
                }
                else
                {
                    var title = "Empty License File";
                    var msg = "The following license files are empty. [" + String.Join(",", emptyFiles.Select(f => f.Path)) + "]";
                    ConsoleAlertHelper.AddConsoleAlert(_configServer, title, msg, AlertSeverity.Warning, AlertSource.DataProcessing, _customerName);
                }
            }

        }


        /// <summary>
        /// Writes all header changes in one session and transaction, committing only after every
        /// entry succeeds. The first failure is logged with its path and status, rethrown and
        /// turned into an alert, and the transaction is disposed without commit. Entries with
        /// status Same match no case and are left alone.
        /// </summary>
        private void PersistLicenseFileHeaders(IList<AnalyzableLicenseFile> filesToAnalyze, IList<LMLicenseFile> dbLicFiles, DateTime date)
        {
            _lmLogger.InfoFormat("Persist {0} license files headers (include closed files)", filesToAnalyze.Count());

            try
            {
                using (var session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    using (var tran = session.BeginTransaction())
                    {
                        LMLicenseFile    lic;
                        LMLicenseFileRepository licFileRepo = new LMLicenseFileRepository(_customerName);

                        foreach (var licFile in filesToAnalyze)
                        {
                            try
                            {
                                switch (licFile.PersistStatus)
                                {

                                    case LicenseFileAnalyzeStatus.Delete:
                                        // A deleted entry is found among the stored rows by ID and
                                        // marked obsolete at the given time rather than removed.
                                        lic = dbLicFiles.Where(dbFile => dbFile.ID == licFile.ID).Single();
                                        //Since array count should be 1 it is better to use single.
                                        //With single, more than one file with the same name path and time is found easier this way.
                                        licFileRepo.SetObsolete(session, lic, date);
                                        break;
                                    case LicenseFileAnalyzeStatus.New:
                                        // A new entry with empty text but a non-zero CRC is
                                        // skipped with a warning; this is the same condition that
                                        // sent a broker reset request during validation.
                                        if (string.IsNullOrEmpty(licFile.Data) && licFile.Crc != "0")
                                        {
                                            _lmLogger.Warn($"License file [{licFile.Path}] will not be persisted since its crcStatus is 'same' but it is empty and its crc is not 0");
                                        }
                                        else
                                        {                                          
                                            lic = new LMLicenseFile
                                            {
                                                CRC = licFile.Crc,
                                                LicenseFilePath = licFile.Path,
                                                LicenseText = licFile.Data,
                                                ParentServer = _configServer,
                                                ReceiveDateUTC = date,
                                            };
                                            licFileRepo.Add(lic);
                                        }
                                        break;
                                    // An update rewrites the stored row under the same ID with
                                    // fresh text, CRC and receive time.
                                    case LicenseFileAnalyzeStatus.Update:
                                        lic = new LMLicenseFile
                                        {
                                            ID = licFile.ID,
                                            CRC = licFile.Crc,
                                            LicenseFilePath = licFile.Path,
                                            LicenseText = licFile.Data,
                                            ParentServer = _configServer,
                                            ReceiveDateUTC = date,
                                        };
                                        licFileRepo.Update(session, lic);
                                        break;
                                }
                            }
                            catch (Exception e)
                            {
                                _lmLogger.Error($"Failed in persisting license file:{licFile.Path}, PersistStatus:{licFile.PersistStatus}", e);
                                throw;
                            }
                        }
                        tran.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                var errMsg = string.Format("Failed persisting license files of time:{0}", date);
                Alert("Persist License Files Failed", errMsg);
                _lmLogger.Error(errMsg, e);
                throw;
            }
        }


        /// <summary>
        /// Pairs each stored file with the first reported file of exactly the same path, compared
        /// case-sensitively. Equal CRCs give a same entry. Differing CRCs give a deleted entry for
        /// the stored row plus a new entry for the reported file. A stored path absent from the
        /// report gives a deleted entry, and reported files left unpaired become new. Example:
        /// stored a(crc1), b(crc2) against reported a(crc1), b(crc9), c(crc3) yields same a,
        /// deleted b, new b, new c.
        /// </summary>
        private IList<AnalyzableLicenseFile> GetAnalyzableLicenseFile(List<LicenseFile> licenseMessageFiles, IList<LMLicenseFile> currentLicenseFilesInDB, TimeZoneInfo timeZone)
        {
            IList<AnalyzableLicenseFile> res = new List<AnalyzableLicenseFile>();
            List<LicenseFile> currLicFilesInMessageList = new List<LicenseFile>();
            // Works on a copy, so removing paired files does not change the caller's list.
            currLicFilesInMessageList.AddRange(licenseMessageFiles);

            foreach (var dbLicFile in currentLicenseFilesInDB)
            {
                var potentialMatches = currLicFilesInMessageList.Where(file => file.Path.Equals(dbLicFile.LicenseFilePath));

                var lfInMessage = potentialMatches.FirstOrDefault();

                if (lfInMessage != null)
                {
                    _lmLogger.Debug($"License File [{dbLicFile.LicenseFilePath}] exists");
                    // Removing the pair lets each reported file be claimed only once; if a path is
                    // reported twice, the second copy ends up new.
                    currLicFilesInMessageList.Remove(lfInMessage);

                    var changed = true;
                    if (dbLicFile.CRC.Equals(lfInMessage.Crc))
                    {
                        changed = false;
                        _lmLogger.Debug($"License File [{dbLicFile.LicenseFilePath}] did not change ");
                    }

                    if (changed)
                    {
                        _lmLogger.Debug($"License File [{dbLicFile.LicenseFilePath}] changed, new CRC is [{lfInMessage.Crc}]");
                        res.Add(AnalyzableLicenseFile.CreateDeleted(dbLicFile));
                        res.Add(AnalyzableLicenseFile.CreateNew(lfInMessage));
                    }
                    else
                    {
                        res.Add(AnalyzableLicenseFile.CreateSame(dbLicFile));
                    }
                }
                else
                {
                    _lmLogger.Debug($"License File [{dbLicFile.LicenseFilePath}] was not found in new list. mark for deletion ");
                    res.Add(AnalyzableLicenseFile.CreateDeleted(dbLicFile));
                }
            }


            foreach (var lf in currLicFilesInMessageList)
            {
                _lmLogger.Debug($"License File [{lf.Path}] is new !!");
                res.Add(AnalyzableLicenseFile.CreateNew(lf));
            }
            return res;
        }


        /// <summary>
        /// Queues a reset_license_file command for the given host on the customer's broker manager,
        /// with status NEW, an empty vendor and empty command data.
        /// </summary>
        private void AskBrokerForLicenseFile(LMHost host)
        {
            _lmLogger.InfoFormat("Request license files from broker on host:{0}. sending reset_license_file command", host.Hostname);

            var bc = new BrokerLmCommands
            {
                RequestTime = DateTime.UtcNow,
                ParentHost = host,
                Command = BrokerCommands.reset_license_file,
                Vendor = "",
                ExecutionResult = BrokerCommandExecutionStatus.NEW
            };

            bc.CreateSingleCommandData("", "", "", "", 0);

            var broker = CustomerMapper.Map[_customerName];
            broker.BrokersMgr.AddBrokerCommand(bc);
        }

        #region license recalculation

        /// <summary>
        /// Treats every stored file as same, so licenses are recomputed from stored text while no
        /// headers are written. The time is the server's last successful query time, or else the
        /// current execution time with its seconds removed. Example: 12:34:56.789 becomes
        /// 12:34:00.789, since only whole seconds are subtracted.
        /// </summary>
        public override void ReCalculateLicenses(bool isLogsOnlyMode = false)
        {
            var licFileRepo = new LMLicenseFileRepository(_customerName);
            var filesToAnalyze = licFileRepo.GetByServer(_configServer).Select(dbLicFile => AnalyzableLicenseFile.CreateSame(dbLicFile)).ToList();
            CalculateLicenseFiles(filesToAnalyze, _configServer.RecentSuccessfulQueryDateUTC ?? _parentLmHandler.CurrentRequest.CurrentProcessedExecutionTimeUtc.AddSeconds(-_parentLmHandler.CurrentRequest.CurrentProcessedExecutionTimeUtc.Second), isLogsOnlyMode);

        }

        /// <summary>
        /// An empty report turns every stored file into a deleted entry. Recalculation then runs
        /// and every stored header is marked obsolete at the close time. A server with no stored
        /// files triggers neither step.
        /// </summary>
        public override void CloseAllLicenses(DateTime closeRequestTimeUtc)
        {
            _lmLogger.InfoFormat("Closing all licenses and and license files");

            var emptFiles  = new List<LicenseFile>();
            var licTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_configServer.TimeZone);
            HandleLicenseMessage(emptFiles, licTimeZone, closeRequestTimeUtc);
        }


        #endregion

        /// <summary>
        /// Passes the text of each entry, in list order, to the server plugin's parser, then marks
        /// every feature as created from a new file. Each procurement's status is set against
        /// utcTime: expired when it ended before it, not yet started when it starts after it,
        /// active otherwise. Example: a procurement ending exactly at utcTime counts as active.
        /// Errors are logged with the server description and rethrown.
        /// </summary>
        private IList<IFeature> AnalyzeLicenseFiles(IList<AnalyzableLicenseFile> licenseFiles, bool isLogsOnlyMode, DateTime utcTime)
        {
            try
            {
                _lmLogger.Info($"Analyzing license files for license server: {_configServer.Description}");
                var licList = new List<string>();
                foreach (var lf in licenseFiles)
                {
                    licList.Add(lf.Data);
                }
                var features = LMPluginsManager.Instance[_customerName].GetServerPlugin(_configServer.ID).Analyzer.ParseLicenseFiles2Pools(licList, isLogsOnlyMode, utcTime);
                features.ToList().ForEach(f =>                { f.CreationSource = LicenseCreationSource.NewFile; });
                features.ToList().ForEach(f => f.Procurements.ToList().ForEach(p => p.Status = p.ExpirationDate < utcTime ? ProcurementStatus.Expire : p.StartDate > utcTime ? ProcurementStatus.NotYetStarted : ProcurementStatus.Active));

                return features;
            }
            catch (Exception e)
            {
                _lmLogger.Error($"Error analyzing license files for server: {_configServer.Description}", e);
                throw;
            }
        }

        /// <summary>
        /// Stores an Alert-severity console alert for the parent handler's server. A failure here
        /// is only logged as a warning and swallowed, so callers that alert inside a catch still
        /// rethrow their original exception.
        /// </summary>
        private void Alert(string title, string message)
        {
            try
            {
                var consoleAlertRepo = new ConsoleAlertRepository(_customerName);
                var consoleAlert = new ConsoleAlert
                {
                    ParentServer = _parentLmHandler.ConfigServer,
                    AlertTitle = title,
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Description = message,
                    Severity = AlertSeverity.Alert.ToString(),
                    Source = AlertSource.DataProcessing
                };
                consoleAlertRepo.Add(consoleAlert);
            }
            catch (Exception e)
            {
                _lmLogger.Warn(e);
            }
        }
    }
}
