/*
 * Runs a daily set of maintenance checks for one customer on a System.Timers.Timer. Start creates
 * the timer with a one-second first tick. Each tick disables the timer, runs DoWork, switches the
 * interval to 24 hours and re-enables the timer unless Stop has set the stop flag. DoWork polls a
 * remote update manifest, purges obsolete app-shutdown requests, checks the Firebird database file
 * size and the active-agent count, removes stuck unmanaged sessions and may clear the
 * usability-report alert. Most checks end by raising or resetting a console system alert of their
 * own message type, so that alert follows the latest result.
 */
#region

using System;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Xml;
using log4net;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Properties;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;

#endregion

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// Contains timers that implements important checks for the server, including
    /// SW upgrades, monitoring SW license expiration and obsolete hardware licenses
    /// </summary>
    public class ServerChecks
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof (ServerChecks));
        private Timer _checksTimer;
        /// <summary>
        /// Set only by StopServerChecksTimer; the tick handler reads it before and after DoWork, so
        /// a tick already running when Stop is called does not re-enable the timer.
        /// </summary>
        private bool _shouldStop;
        private string _customerName;

        /// <summary>
        /// Time of the last completed update check. The constructor sets it to the SqlDateTime
        /// minimum as a "never checked" marker, and CheckForSoftwareUpdates compares against that
        /// same value.
        /// </summary>
        private DateTime _recentUpdateCheck;
                
        /// <summary>
        /// Used for the update-check switch, the e-mail switch and the e-mail server settings;
        /// other config reads in this class go through CustomerMapper.Map by customer name instead.
        /// </summary>
        ConfigService Config { get; }
       
        /// <summary>
        /// The finalizer runs the same stop path as Stop, so a tick in progress at finalization
        /// does not re-arm the timer.
        /// </summary>
        ~ServerChecks()
        {
            StopServerChecksTimer();
        }

        /// <summary>
        /// A null config is rejected at once, because the customer name and every later config
        /// lookup depend on it.
        /// </summary>
        internal ServerChecks(ConfigService config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }
            Config = config;
            _customerName = config.CustomerName;
            _recentUpdateCheck = SqlDateTime.MinValue.Value;
        }

        /// <summary>
        /// Does nothing if Start never created the timer. Otherwise it sets the stop flag before
        /// disabling and disposing the timer, so a handler running on another thread sees the flag
        /// after its DoWork.
        /// </summary>
        private void StopServerChecksTimer()
        {
            if(_checksTimer != null)
            {
                _shouldStop = true;
                _logger.Info("Stopping Server Checks Timer");
                _checksTimer.Enabled = false;
                _checksTimer.Dispose();
            }            
        }

        /// <summary>
        /// A failure while creating the timer is logged as fatal and not rethrown, so Start returns
        /// and no checks ever run.
        /// </summary>
        private void StartServerChecksTimer()
        {
            try
            {
                // The one-second first interval makes the first round of checks run about one
                // second after start. The handler then replaces it with the 24-hour interval.
                _checksTimer = new Timer(1000);
                _checksTimer.Elapsed += LMchecksTimer_Elapsed;
                _checksTimer.Enabled = true;
                _checksTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Fatal("StartServerChecksTimer failed", ex);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. The handler names that
        /// thread the first time it runs there, for logging.
        /// </summary>
        private void LMchecksTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "ServerChecksTimer Thread";

            // Disabling the timer before the work keeps a second tick from starting while DoWork
            // is still running on another thread.
            _checksTimer.Enabled = false;
            if (!_shouldStop)
            {
                DoWork();

                // 86400000 ms is 24 × 60 × 60 × 1000, one day. The interval is set only on the
                // first tick, because later ticks already have it.
                if (_checksTimer.Interval != 86400000)
                {
                    _checksTimer.Interval = 86400000;
                }

                if (!_shouldStop)
                {
                    _checksTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Each check except the update check and the usability-report step has its own try/catch,
        /// so a failure in one still lets the next run. An exception from CheckForSoftwareUpdates
        /// reaches only the outer catch, which skips every later check until the next day's tick.
        /// </summary>
        private void DoWork()
        {
            try
            {
                // The update check runs only outside SaaS mode and only when the
                // server_check_for_updates setting is true. It is also throttled to once a day by
                // CheckForSoftwareUpdates itself.
                if (!CustomerMapper.SaasMode && 
                    Config.GetBool("server_check_for_updates"))
                {                    
                    CheckForSoftwareUpdates();
                }
                try
                {
                    CleanOldShutAppRequests();                    
                }
                catch (Exception ex)
                {
                    _logger.Error("Error cleaning shut requests", ex);
                }
                
                try
                {
                    CheckDBSize();                    
                }
                catch (Exception ex)
                {
                    _logger.Error("Error checking the db size", ex);
                }
                
                try
                {
                    CheckNoOfActiveAgents();
                    
                }
                catch (Exception ex)
                {
                    _logger.Error("Error checking Active agents", ex);
                }

                try
                {
                    RemoveStuckActiveUnmanagedSessions();

                }
                catch (Exception ex)
                {
                    _logger.Error("Error removing stuck active unmanaged sessions", ex);
                }

                // Called without a wrapper here because ClearUsabilityReportAlert catches and logs
                // its own exceptions.
                ClearUsabilityReportAlert();
            }
            catch (Exception ex)
            {
                _logger.Error("Error performing server checks", ex);
            }
        }

        /// <summary>
        /// The repository is given the customer name, this class's logger and null for its third
        /// argument. The cleanup itself runs inside the repository.
        /// </summary>
        private void RemoveStuckActiveUnmanagedSessions()
        {
            AgentProcessRepository rep = new AgentProcessRepository(_customerName, _logger, null);
            rep.RemoveStuckActiveUnmanagedSessions();
        }

        /// <summary>
        /// For Firebird, the size check reads the length of the database file named in
        /// Settings.Default.firebird_database. A missing file makes FileInfo.Length throw, and
        /// DoWork catches and logs that. For any other database type, the alert is reset.
        /// </summary>
        private void CheckDBSize()
        {
            var sessionProducer = SessionProducer.Instance;
            if (sessionProducer.DBType == "Firebird")
            {
                FileInfo fileInfo = new FileInfo(Settings.Default.firebird_database);
                // 2147483648 bytes is 2^31, which is 2 × 1073741824, so the alert text and the log
                // message both report 2 GB.
                long dbCriticalSize = 2147483648; // 2147483648 = 2GB

                // The comparison is greater-or-equal, so a file of exactly 2147483648 bytes
                // already raises the alert. One byte less resets it.
                if (fileInfo.Length >= dbCriticalSize)
                {
                    _logger.WarnFormat("The DB has reached a critical size of {0} GB", dbCriticalSize / 1073741824);
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    consoleAlertRepository.AddOrUpdateSystemAlert(new ConsoleAlert
                    {
                        Description = $@"Please note that your Firebird database has exceeded {dbCriticalSize / 1073741824} Gigabytes of data. 
                                           <br>Based on our experience, Firebird databases over this threshold tends to provide slower performance, and is prone to corruption. 
                                           <br>We advise to schedule regular backups to your Firebird database and consider an upgrade to an external database.
                                           <br>
                                           <br>Here you can find documentation on database <a href=""https://docs.vendor.example/database-backup/"">backup</a> 
                                           and <a href=""https://docs.vendor.example/server-migration/"">migration</a>.",
                        Severity = AlertSeverity.System.ToString(),
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Source = AlertSource.Internal,
                        MessageType = ConsoleAlertMessageType.DBHasReachedCriticalSize
                    });
                }
                else
                {
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.DBHasReachedCriticalSize, AlertSource.Internal);
                }
            }
            else
            {
                // Non-Firebird databases never raise this alert. Resetting it here also clears one
                // left over from a period when the server used Firebird.
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.DBHasReachedCriticalSize, AlertSource.Internal);
            }
        }

        private void CheckNumberOfUsersCompliance()
        {
            if (BravaTiaLicensingManager.Instance(_customerName).BravaTiaLicenseType == BravaTiaLicenseTypes.Free)
            {
                UserRepository userRep = new UserRepository(_customerName);
                DateTime dateTimeMinusLastMonth = DateTime.Today.AddMonths(-1);
                int noActiveUsers = userRep.GetNumberOfUniqueUsers(dateTimeMinusLastMonth);

                int usersFreeLimit = BravaTiaLicensingManager.Instance(_customerName).UsageInfo[BravaTiaFeatures.BRAVATIA_USERS].Quantity;
                // * 1.1 -> additional 10% place for error
                if (noActiveUsers > Math.Floor(usersFreeLimit * 1.1))
                {
                    CustomerMapper.Map[_customerName].LmsSupervisor.StopAllLMHandlers(false);
                    string strMessage = $@"The number of monitored users is {noActiveUsers.ToString()}.
                        <br>This exceeds the free version's limit of {usersFreeLimit.ToString()} users.                                                
                        <br>BravaTia will now stop the collection of license usage data until this issue is resolved.
                        <br>Please contact <a href=""mailto:sales@vendor.example"">sales@vendor.example</a> to upgrade your BravaTia license.";
                    _logger.Warn(strMessage);
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    consoleAlertRepository.AddOrUpdateSystemAlert(new ConsoleAlert
                    {
                        Description = strMessage,
                        Severity = AlertSeverity.System.ToString(),
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Source = AlertSource.Internal,
                        MessageType = ConsoleAlertMessageType.ActiveUsersExceededLicensedNumberOfUsers
                    });
                }
                else
                {
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.ActiveUsersExceededLicensedNumberOfUsers, AlertSource.Internal);
                }
            }
            else
            {
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.ActiveUsersExceededLicensedNumberOfUsers, AlertSource.Internal);
            }
        }

        /// <summary>
        /// Check version on the remote update manifest to see if a newer version is available for download.
        /// Notify user via event viewer and e-mail.
        /// </summary>
        private void CheckForSoftwareUpdates()
        {
            //No need to keep spamming the remote server if an update is allready available
            if ((_recentUpdateCheck == SqlDateTime.MinValue.Value) || DateTime.Now.Subtract(_recentUpdateCheck).TotalDays > 1)
            {
                // The running version string goes both into the manifest request and into a
                // Version object for comparison. A string that Version cannot parse throws, and
                // DoWork's outer catch handles it.
                string jalderenVer = BravaTia_Services.JalderenVer;
                string bravatiaMsiPackageName = "server"; 
                Version JalderenVer = new Version(jalderenVer);
                var xmldoc = ReadRemoteXml(jalderenVer, bravatiaMsiPackageName);
                // When the manifest could not be fetched, the method returns before
                // _recentUpdateCheck is updated, so the next daily tick tries again.
                if (xmldoc == null)
                {
                    return;
                }
                // AnalyzeXML always returns an object. Its Version stays null unless the manifest
                // marks an update as existing and gives a parsable version.
                var updateResp = AnalyzeXML(xmldoc);
                // Only a strictly newer version raises the alert. For example, a running 5.2.0
                // against a manifest 5.3.1 raises it, while an equal or older manifest version, or
                // a null one, resets it.
                if (updateResp != null && updateResp.Version != null && updateResp.Version > JalderenVer)
                {
                    //ULM found a new version, write a message to EventViewer
                    _logger.Info("Writing update info to event viewer");
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    consoleAlertRepository.AddOrUpdateSystemAlert(new ConsoleAlert
                    {
                        Description = string.Format(
                            "A new BravaTia version {0} is available (<A id=uu9q title=download href='{1}'>download</A>), check Release Notes (<A id=uu9q1 title='release notes' href='{2}'>release notes</A>)",
                            updateResp.Version.ToString(),
                            updateResp.DownloadUrl,
                            updateResp.ReleaseNotesUrl),
                        Severity = AlertSeverity.System.ToString(),
                        DeliveryTimeUTC = DateTime.UtcNow,
                        Source = AlertSource.Internal,
                        MessageType = ConsoleAlertMessageType.NewServerVersionIsAvailable
                    });

                    try
                    {
                        const string sSource = "BravaTia";
                        const string sLog = "Application";
                        string sEvent = $"A new BravaTia version {updateResp.Version.ToString()} is available ({updateResp.DownloadUrl}), check Release Notes ({updateResp.ReleaseNotesUrl})";

                        // Creating an event source needs rights the service account may not have.
                        // Any failure here is caught below and logged, and it does not stop the
                        // e-mail step.
                        if (!EventLog.SourceExists(sSource))
                            EventLog.CreateEventSource(sSource, sLog);

                        // The entry goes to the Application log under the BravaTia source with
                        // event id 235.
                        EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information, 235);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error writing to event viewer", ex); 
                    }

                    // An e-mail is sent only when e-mail alerts are enabled and the
                    // notification-frequency rule allows another notice for this exact version.
                    if (Config.GetBool("send_email_alerts") &&
                        CheckIfNeedTosendUpdateMessage(updateResp.Version) )
                    {
                        _logger.Info("Sending registration warning by e-mail to system administrator");
                        // The notification is stored before the mail is sent, so the frequency
                        // rule on later days counts this notice even if the background send fails.
                        VersionNotificationRepository versionNotificationRepository = new VersionNotificationRepository(_customerName);
                        VersionNotification versionNotification = new VersionNotification
                        {
                            NotificationDate = DateTime.UtcNow,
                            Version = updateResp.Version.ToString()
                        };
                        versionNotificationRepository.Add(versionNotification);

                        EmailSettings set = Config.GetEmailSettings();
                        MailServerSettings settings = new MailServerSettings
                        {
                            Host = set.Server,
                            Port = set.Port,
                            UserName = set.User,
                            Password = set.Password,
                            EnableSsl = set.UseSSL
                        };

                        // The message is HTML. Its version link and its download link both use the
                        // decoded download URL from the manifest.
                        MailWorker mSender = MailWorker.GetMailWorker(settings, null);
                        string subject = string.Format($"A New Version of BravaTia {BravaTiaLicensingManager.Instance("none").BravaTiaLicenseType.ToString()} ({updateResp.Version.ToString()}) is Available");
                        StringBuilder sbBody = new StringBuilder("<h3>New Version of BravaTia ");
                        sbBody.AppendFormat("<A title='version' href='{0}'>", updateResp.DownloadUrl);
                        sbBody.Append(updateResp.Version.ToString());
                        sbBody.Append("</A> is Available</h3><br>");
                        sbBody.AppendFormat("<p>Please check <A title='release notes' href='{0}'>release notes</A></p>", updateResp.ReleaseNotesUrl);                            
                        sbBody.AppendFormat("<br><p>The new version is available for <A id=uu9q title=download href='{0}'>DOWNLOAD</A></p>", updateResp.DownloadUrl);
                        
                        // Both handlers only log, against the configured recipient. The outcome of
                        // the send is not returned to this method.
                        mSender.OnMailError += (string errorMessage) =>
                        {
                            _logger.ErrorFormat("Failed sending mail to: {0}, description: {1}", set.To, errorMessage);
                        };
                        mSender.OnMailSuccess += () =>
                        {
                            _logger.InfoFormat("Email notice was sent to: {0}", set.To);
                        };
                        // The send runs on a thread-pool task that is not awaited, so this tick
                        // continues while the mail is still being delivered.
                        Task.Run(() => mSender?.SendMailAsync(new MailParameters
                        {
                            From = set.From,
                            To = set.To,
                            Subject = subject,
                            Msg = sbBody.ToString()
                        }));
                    }
                }
                else
                {
                    // Removes a stale "new version" alert once the running version has caught up
                    // with the manifest, or when the manifest reports no update.
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.NewServerVersionIsAvailable, AlertSource.Internal);
                }
                // Reached both when an update was found and when none was, so either case holds
                // off the next request for more than a day.
                _recentUpdateCheck = DateTime.Now;
            }
        }

        /// <summary>
        /// Check if we need to send notice
        /// return true if notice need to be send 
        /// </summary>
        /// <param name="ver">The released version</param>
        /// <returns></returns>
        private bool CheckIfNeedTosendUpdateMessage(Version ver)
        {
            // Returns false unless the configured frequency matches one of the three cases below.
            // Any other NotificationFrequency value never sends mail.
            bool result = false;
            // Enum.Parse throws on a value that is not a NotificationFrequency name. That
            // exception leaves CheckForSoftwareUpdates and is caught in DoWork, skipping the later
            // checks.
            NotificationFrequency notifications = (NotificationFrequency)Enum.Parse(typeof(NotificationFrequency), CustomerMapper.Map[_customerName].Config.Get("new_version_notification_frequency"));
            VersionNotificationRepository versionNotificationRepository = new VersionNotificationRepository(_customerName);
            // Looks up the most recent notice for this version string. Notices for other versions
            // do not count, so each new version starts with no history.
            VersionNotification vn = versionNotificationRepository.GetLatest(ver.ToString().Trim());
            switch (notifications)
            {
                case NotificationFrequency.OnlyOnce:
                    if (vn == null)
                    {
                        result = true;
                    }
                    break;
                case NotificationFrequency.MonthlyReminder:
                    // TimeSpan.Days counts whole days, so a notice 30 days and 20 hours old gives
                    // 30 and no mail. At 31 days a reminder goes out.
                    if (vn == null || DateTime.UtcNow.Subtract(vn.NotificationDate).Days > 30)
                    {
                        result = true;
                    }
                    break;
                case NotificationFrequency.WeeklyReminder:
                    // Example: a last notice 8 days ago gives Days = 8 > 7, so a weekly reminder
                    // is sent. Seven days and 23 hours gives Days = 7, so none is sent.
                    if (vn == null || DateTime.UtcNow.Subtract(vn.NotificationDate).Days > 7)
                    {                       
                        result = true;
                    }
                    break;
            }
            return result;
        }
        /// <summary>
        /// Returns null when the manifest path setting is empty or when the request or XML load
        /// fails. Both cases are logged rather than thrown.
        /// </summary>
        private XmlDocument ReadRemoteXml(string jalderenVer, string bravatiaMsiPackageName)
        {
            XmlDocument result = null;
            string server_manifest_path = CustomerMapper.Map[_customerName].Config.Get("server_manifest_path");
               
            if (server_manifest_path.IsNullOrEmpty())
            {
                _logger.Warn($"server_manifest_path does not exist in configuration table");
                    return null;
                }
            // The query string sends the package name and the running version. For example, with
            // package "server" and version 5.2.0 it ends "?msi=server&version=5.2.0".
            string request = server_manifest_path + "?msi=" + bravatiaMsiPackageName + "&version=" + jalderenVer;            
            try
            {
                WebRequest webRequest = WebRequest.Create(request);
                // A 30-second timeout limits how long one manifest request can hold up the daily
                // checks.
                webRequest.Timeout = 30000;
                StreamReader responseReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                result = new XmlDocument();
                // With no XmlResolver, the document loads without resolving external DTDs or
                // entities.
                result.XmlResolver = null;
                result.Load(responseReader);
            }
            catch (Exception ex)
            {
                _logger.Warn("Can not connect " + request, ex);
            }
           
            return result;
        }

        /// <summary>
        /// Parse the file and extract version information and URLs of the release notes and install MSI files
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <returns></returns>
        private UpdateResponse AnalyzeXML(XmlDocument xmlDoc)
        {
            // The result is created before parsing, so a partial parse still returns an object
            // with whatever fields were filled before the failure.
            UpdateResponse updateResp = new UpdateResponse();

            try
            {
                // An absent update node, or one without an exists attribute, leaves exists false,
                // and an empty response is returned.
                XmlNode updateNode = xmlDoc.SelectSingleNode("//ulm/update");
                bool exists = false;
                if(updateNode != null && updateNode.Attributes["exists"] != null)
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case. Any other
                    // text throws, and the catch below handles it.
                    exists = Convert.ToBoolean(updateNode.Attributes["exists"].Value);
                }
                if (exists)
                {
                    string strAttr = "";
                    XmlNode msiNode = xmlDoc.SelectSingleNode("//ulm/msi");
                    if (msiNode != null)
                    {
                        if (msiNode.Attributes["version"] != null)
                        {
                            strAttr = msiNode.Attributes["version"].Value;
                            // A version string that Version cannot parse throws here before the
                            // URLs are read, so the response returns with all three fields null.
                            updateResp.Version = new Version(strAttr);
                        }
                        if (msiNode.Attributes["release_notes_url"] != null)
                        {
                            strAttr = msiNode.Attributes["release_notes_url"].Value;
                            // Both URLs are stored URL-decoded and are inserted into the alert,
                            // event-log and e-mail text as they are.
                            updateResp.ReleaseNotesUrl = HttpUtility.UrlDecode(strAttr);
                        }
                        if (msiNode.Attributes["download_url"] != null)
                        {
                            strAttr = msiNode.Attributes["download_url"].Value;
                            updateResp.DownloadUrl = HttpUtility.UrlDecode(strAttr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The log message includes the whole manifest text, so the failing input can be
                // seen in the log.
                _logger.Error("Can not analyze xml: " + xmlDoc.OuterXml, ex);
            }
            return updateResp;

        }

        /// <summary>
        /// Application Shutdown Requests are used by the web, to allow Admin users to force-shutdown agents
        /// (restart the service) in a way that BravaTia does not treat it as an errornous event that requires an alert.
        /// The requests need to be time-triggered as they may not have been used by the agent that reads them.
        /// </summary>
        private void CleanOldShutAppRequests()
        {
            // This method catches its own exceptions, so the try/catch around its call in DoWork
            // only sees errors raised outside this block.
            try
            {
                AppShutdownReqRepository appShutdownReqRepository = new AppShutdownReqRepository(_customerName);
                appShutdownReqRepository.DeleteObsoleteRequests();               
            }
            catch (Exception ex)
            {
                _logger.Error("Error cleanning old shutdown requests", ex);
            }
        }

        private void CheckNoOfActiveAgents()
        {
            ActiveAgentUsersRepository repository = new ActiveAgentUsersRepository(_customerName, null);
            // Counts agents active within the last day. The count is taken for every database
            // type, but only Firebird uses it.
            int noOfActiveAgents = repository.NoOfActiveAgents(TimeSpan.FromDays(1));
            var sessionProducer = SessionProducer.Instance;
            // The limit is strictly more than 1000, so exactly 1000 active agents does not raise
            // the alert.
            if (sessionProducer.DBType == "Firebird" && noOfActiveAgents > 1000)
            {
                _logger.Warn($"No. of active agents exceeds recommended limit for Firebird DB");
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                consoleAlertRepository.AddOrUpdateSystemAlert(new ConsoleAlert
                {
                    Description = $@"No. of active agents exceeds recommended limit for Firebird DB. This may have severe implication on system stability and performance.
                                        <br>Please contact <a href=""mailto:support@vendor.example"">support@vendor.example</a>",
                    Severity = AlertSeverity.System.ToString(),
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Source = AlertSource.Internal,
                    MessageType = ConsoleAlertMessageType.ActiveAgentsExceededLimitForFirebird
                });
            }
            else
            {
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.ActiveAgentsExceededLimitForFirebird, AlertSource.Internal);
            }
        }

        /// <summary>
        /// Must be called once for the checks to run. Calling it again creates a second timer, and
        /// StopServerChecksTimer then stops only the newest one.
        /// </summary>
        internal void Start()
        {
            StartServerChecksTimer();
        }

        internal void Stop()
        {
            StopServerChecksTimer();
        }
        

        /// <summary>
        /// If the number of files in the error dump folder is 0 it means that there are no usability report dump files
        /// and the Usability Report alert needs to be cleared
        /// </summary>
        private void ClearUsabilityReportAlert()
        {
            // The ErrorReportDumpAvailable alert is only reset here, never raised. It stays set
            // while ReportHandler.HasLivingFiles, given the argument 7, reports files.
            try
            {
                if (!ReportHandler.HasLivingFiles(_customerName, 7))
                {
                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);                        
                    consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.ErrorReportDumpAvailable, AlertSource.Internal);
                }                
            }
            catch (Exception ex)
            {
                _logger.Error($"Error clearing usability report alert", ex);
            }
        }
    }

    #region  class UpdateResponse
    /// <summary>
    /// Holds the fields read from the update manifest. Any property may be null when the manifest
    /// lacks the matching attribute or reports no update.
    /// </summary>
    public class UpdateResponse
    {
        public Version Version { get; set; }

        public string ReleaseNotesUrl { get; set; }

        public string DownloadUrl { get; set; }
    }
    #endregion
}
