/*
 * Periodically evaluates one customer's alert rules and delivers alerts to each rule's
 * destinations. The constructor reads polling, mail and SMS settings from the customer's config.
 * Start first disables rules the licence does not cover, then, except under one licence type,
 * starts a timer whose callback runs one checking cycle at a time. A cycle loads the rules, checks
 * each rule whose cron frequency falls inside the coming polling window, and hands each rule whose
 * check returns true to a background task. That task sends to every destination whose own time
 * pattern also falls in the window and stores the alert with the destinations that were reached.
 * The rule-name list _alertsSent is shared by the cycle and these tasks and drives duplicate
 * suppression.
 */
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.VO;
using log4net;
using NCrontab;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.Services.DataContracts;
using AlertRule = BravaTia.Server.DAL.Domain.AlertRule;
using AlertRuleCondition = BravaTia.Server.DAL.Domain.AlertRuleCondition;
using AlertRuleDestination = BravaTia.Server.DAL.Domain.AlertRuleDestination;

namespace BravaTia.Server.Logic.Alerts
{
    /// <summary>
    /// Holds the settings, timer and duplicate-tracking state for a single customer, identified by
    /// the name passed to the constructor.
    /// </summary>
    public class AlertsHandler
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AlertsHandler));

        /// <summary>
        /// Key passed to CustomerMapper, SessionProducer, the licensing manager, the repositories
        /// and the destination helpers, so every lookup made here is scoped to one customer.
        /// </summary>
        private string _customerName;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Names of rules whose last true check was followed by a completed SendAlerts call, held
        /// at most once each. The cycle thread and the sending tasks both touch it, so every access
        /// takes a lock on the list itself.
        /// </summary>
        private List<string> _alertsSent;

        /// <summary>
        /// Serves as both the timer period and the length of the look-ahead window used for cron
        /// matching. For example, 5 gives a 300000 ms interval and a window of now to now plus five
        /// minutes. It must be positive, because System.Timers.Timer rejects an interval of zero or
        /// less.
        /// </summary>
        private int _pollingIntervalInMinutes;

        /// <summary>
        /// Settings filled by PrepareConfigValues and exposed read-only through the properties
        /// below.
        /// </summary>
        private string _smsServerUrl;
        private string _smsUsername;
        private string _smsPwd;
        private string _emailSmtpHost;
        /// <summary>
        /// Stays null when email_port is missing or blank, because that key, unlike the others, has
        /// no default.
        /// </summary>
        private int? _emailSmtpPort;
        private bool _emailEnableSSL;
        private string _emailUsername;
        private string _emailPwd;
        private string _emailSendingAddress;
        private string _smsClickatellApiId;
        private string _smsUseUnicode;

        /// <summary>
        /// Built lazily by RuleConditionDefinitions on first read and cached for the lifetime of
        /// the handler.
        /// </summary>
        private Dictionary<AlertRuleConditionType, AlertRuleConditionDefinition> _conditionDefinitions = null;
        /// <summary>
        /// Set only by Stop. The timer callback checks it before a cycle and again before
        /// re-arming.
        /// </summary>
        private bool _shouldStop = false;

        public string SmsServerUrl { get { return _smsServerUrl; } }
        public string SmsUsername { get { return _smsUsername; } }
        public string SmsPwd { get { return _smsPwd; } }
        public string EmailSmtpHost { get { return _emailSmtpHost; } }
        public int? EmailSmtpPort { get { return _emailSmtpPort; } }
        public bool EmailEnableSSL { get { return _emailEnableSSL; } }
        public string EmailUsername { get { return _emailUsername; } }
        public string EmailPwd { get { return _emailPwd; } }
        public string EmailSendingAddress { get { return _emailSendingAddress; } }
        public string SmsClickatellApiId { get { return _smsClickatellApiId; } }
        public string SmsUseUnicode { get { return _smsUseUnicode; } }

        /// <summary>
        /// Reads the config at once, so the customer must already be present in CustomerMapper.Map.
        /// A malformed numeric or boolean value throws from here. Polling does not begin until
        /// Start is called.
        /// </summary>
        public AlertsHandler(string custName)
        {
            this._customerName = custName;
            _alertsSent = new List<string>();
            PrepareConfigValues();
        }

        /// <summary>
        /// The first tick fires about one second after start. The callback then replaces the
        /// interval with the polling period. If setup fails, the error is only logged and _timer
        /// may stay null, a case Stop allows for.
        /// </summary>
        private void StartAlertsHandlerTimer()
        {
            try
            {
                _timer = new System.Timers.Timer(1000);
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(AlertsHandlerTimer_Elapsed);
                _timer.Enabled = true;
                _timer.Start();
            }
            catch (Exception x)
            {
                _logger.Error("Error initializing AlertsHandlerTimer.", x);
            }
        }

        /// <summary>
        /// Public, so it can be called again to reload the settings. For each key, a null value
        /// logs an error and uses a default; otherwise the trimmed value is stored.
        /// </summary>
        public void PrepareConfigValues()
        {
            var config = CustomerMapper.Map[this._customerName].Config;

            string val = config.Get("alerts_polling_interval_in_minutes");
            int defaultIntVal = 1;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "alerts_polling_interval_in_minutes", defaultIntVal);
                _pollingIntervalInMinutes = defaultIntVal;
            }
            else
            {
                // Convert.ToInt32 throws on non-numeric text. For example, " 5 " is trimmed to "5"
                // and becomes 5.
                _pollingIntervalInMinutes = Convert.ToInt32(val.Trim());
            }

            val = config.Get("email_server");
            string defaultStringVal = "smtp.gmail.com";
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "email_server", defaultStringVal);
                _emailSmtpHost = defaultStringVal;
            }
            else
            {
                _emailSmtpHost = val.Trim();
            }

            val = config.Get("email_port");
            // Empty or whitespace values are ignored without logging, so on a reload the previous
            // port is kept.
            if (!String.IsNullOrWhiteSpace(val))
            {
                _emailSmtpPort = Convert.ToInt32(val.Trim());
            }

            val = config.Get("email_useSSL");
            bool defaultBoolVal = false;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "email_useSSL", defaultBoolVal);
                _emailEnableSSL = defaultBoolVal;
            }
            else
            {
                // Convert.ToBoolean accepts only "true" or "false" in any letter case and throws
                // on anything else.
                _emailEnableSSL = Convert.ToBoolean(val.Trim());
            }

            val = config.Get("email_user");
            // The credential and sender-address keys that follow fall back to an empty string when
            // missing.
            defaultStringVal = string.Empty;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "email_user", defaultStringVal);
                _emailUsername = defaultStringVal;
            }
            else
            {
                _emailUsername = val.Trim();
            }

            val = config.Get("email_password");
            defaultStringVal = string.Empty;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "email_password", defaultStringVal);
                _emailPwd = defaultStringVal;
            }
            else
            {
                _emailPwd = val.Trim();
            }

            val = config.Get("email_from");

            defaultStringVal = string.Empty;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "email_from", defaultStringVal);
                _emailSendingAddress = defaultStringVal;
            }
            else
            {
                _emailSendingAddress = val.Trim();
            }

            val = config.Get("sms_server_url");
            defaultStringVal = "http://api.clickatell.com/http/sendmsg";
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "sms_server_url", defaultStringVal);
                _smsServerUrl = defaultStringVal;
            }
            else
            {
                _smsServerUrl = val.Trim();
            }

            val = config.Get("sms_username");
            defaultStringVal = string.Empty;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "sms_username", defaultStringVal);
                _smsUsername = defaultStringVal;
            }
            else
            {
                _smsUsername = val.Trim();
            }

            val = config.Get("sms_pwd");
            defaultStringVal = string.Empty;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "sms_pwd", defaultStringVal);
                _smsPwd = defaultStringVal;
            }
            else
            {
                _smsPwd = val.Trim();
            }

            val = config.Get("sms_clickatell_api_id");
            defaultStringVal = string.Empty;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "sms_clickatell_api_id", defaultStringVal);
                _smsClickatellApiId = defaultStringVal;
            }
            else
            {
                _smsClickatellApiId = val.Trim();
            }

            // Kept as text rather than parsed as a number.
            val = config.Get("sms_use_unicode");

            defaultIntVal = 0;
            if (val == null)
            {
                _logger.ErrorFormat("The config value: {0} is missing. Using default value: {1}", "sms_use_unicode", defaultIntVal);
                // defaultStringVal still holds the string.Empty assigned for the previous key, so
                // that is the value stored here.
                _smsUseUnicode = defaultStringVal;
            }
            else
            {
                _smsUseUnicode = val.Trim();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the timer elapses. One call performs at most one
        /// checking cycle.
        /// </summary>
        private void AlertsHandlerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Thread.Name can be set only once per thread, and timer callbacks run on pool threads
            // that get reused, so the name is set only on a thread that has no name yet.
            if (System.Threading.Thread.CurrentThread.Name == null)
                System.Threading.Thread.CurrentThread.Name = "AlertsHandlerTimer Thread";
            // Disabling the timer before the work keeps the next tick from firing while the rules
            // are still being checked.
            _timer.Enabled = false;
            if (_shouldStop == false)
            {
                DoWork();
                // After the first cycle this switches the one-second startup interval to the
                // polling period. For example, with 2 minutes the interval becomes 120000 ms.
                if (_timer.Interval != (_pollingIntervalInMinutes * (60 * 1000)))
                    _timer.Interval = _pollingIntervalInMinutes * (60 * 1000);
                // Stop can be called while DoWork runs. Checking the flag again keeps a stopped
                // handler from being re-armed here.
                if (_shouldStop == false)
                    _timer.Enabled = true;
            }
        }

        /// <summary>
        /// The definitions are built once, so the alerts licence state is read only on the first
        /// access and later licence changes do not show up. Each call returns a new list copied
        /// from the cached values.
        /// </summary>
        public IList<AlertRuleConditionDefinition> RuleConditionDefinitions
        {
            get
            {
                if (_conditionDefinitions == null)
                {
                    bool alertsLicensed = BravaTiaLicensingManager.Instance(_customerName).IsAlertsLicensed;

                    _conditionDefinitions = new Dictionary<AlertRuleConditionType, AlertRuleConditionDefinition>();
                    _conditionDefinitions.Add(AlertRuleConditionType.FeatureExpirationDate, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.FeatureExpirationDate, HasFilter = true, HasConditionalOperator = true, IsLicensed = alertsLicensed });
                    _conditionDefinitions.Add(AlertRuleConditionType.FeatureUsageByPercentage, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.FeatureUsageByPercentage, HasFilter = true, HasConditionalOperator = true, IsLicensed = alertsLicensed });
                    _conditionDefinitions.Add(AlertRuleConditionType.FeatureUsageByPeriod, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.FeatureUsageByPeriod, HasFilter = true, HasConditionalOperator = true, HasNotifyInvolvedUsers = true, IsLicensed = alertsLicensed });
                    _conditionDefinitions.Add(AlertRuleConditionType.LicenseDuplicateUsage, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.LicenseDuplicateUsage, HasFilter = true, HasConditionalOperator = false, HasNotifyInvolvedUsers = true, IsLicensed = alertsLicensed });
                    _conditionDefinitions.Add(AlertRuleConditionType.MaxDenialsByPeriod, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.MaxDenialsByPeriod, HasFilter = false, HasConditionalOperator = true, IsLicensed = alertsLicensed });
                    // This is the only condition type marked licensed whatever the licence says,
                    // which matches DisableNotLicensedRules leaving rules that use only this type
                    // enabled.
                    _conditionDefinitions.Add(AlertRuleConditionType.NotConnectedLicenseManagers, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.NotConnectedLicenseManagers, HasFilter = true, HasConditionalOperator = false, IsLicensed = true });
                    _conditionDefinitions.Add(AlertRuleConditionType.UsersWithoutDefaultGroup, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.UsersWithoutDefaultGroup, HasFilter = false, HasConditionalOperator = false, IsLicensed = alertsLicensed });
                    _conditionDefinitions.Add(AlertRuleConditionType.UsersWithoutDefaultProject, new AlertRuleConditionDefinition() { Type = AlertRuleConditionType.UsersWithoutDefaultProject, HasFilter = false, HasConditionalOperator = false, IsLicensed = alertsLicensed });
                }

                return _conditionDefinitions.Values.ToList();
            }
        }

        /// <summary>
        /// Catches every exception so a failed cycle cannot escape the timer callback. Without
        /// this, the timer would not be re-enabled and polling would stop for good.
        /// </summary>
        private void DoWork()
        {
            try
            {
                _logger.Info("Checking alerts rules.");
                CheckAlertsRules();
            }
            catch (Exception x)
            {
                _logger.Error("Error checking alert rules", x);
            }

            _logger.Info("Current cycle of alerts checking is finished");
        }

        protected void CheckAlertsRules()
        {
            // The returns and exceptions inside leave the transaction uncommitted, so any
            // LastCheckTime updates made before that point are not saved.
            using (ISession session = SessionProducer.Instance.OpenSession(this._customerName, false, 120, null))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    AlertRuleRepository ruleRepository = new AlertRuleRepository(this._customerName);
                    IList<AlertRule> rules = ruleRepository.GetRules(session, false);

                    if (rules == null || rules.Count == 0)
                    {
                        _logger.Info("No alert rules have been found.");
                        return;
                    }

                    DateTime now = DateTime.Now;
                    DateTime nextPollingTime = now.AddMinutes(_pollingIntervalInMinutes);
                    foreach (AlertRule currentRule in rules)
                    {
                        // The foreach variable cannot be passed by ref, so a local copy is used.
                        // Being declared inside the loop, it also gives the sending task captured
                        // below its own rule instead of a shared variable.
                        AlertRule rule = currentRule;
                        ruleRepository.LoadRuleConditions(session, ref rule);

                        if (rule.Conditions != null && rule.Conditions.Count > 0)
                        {
                            CrontabSchedule crontab;

                            try
                            {
                                crontab = CrontabSchedule.Parse(rule.Frequency);
                            }
                            catch (Exception x)
                            {
                                _logger.Error(string.Format("Error parsing rule {0} frequency : {1}", rule.Name, rule.Frequency), x);
                                // A rule with an unparsable frequency is skipped for this cycle,
                                // and its LastCheckTime is left as it was.
                                continue;
                            }

                            // Only the existence of at least one occurrence matters, so the
                            // enumerator is advanced once.
                            if (crontab.GetNextOccurrences(now, nextPollingTime).GetEnumerator().MoveNext())
                            {
                                CheckAlertRuleResponse response = AlertsConditionsHelper.CheckAlertRule(rule, this._customerName);

                                // Stored in UTC, while the window above is computed in local time.
                                // The change is written by the Commit at the end of the loop.
                                rule.LastCheckTime = DateTime.UtcNow;
                                ruleRepository.Update(session, rule);

                                if (response != null)
                                {
                                    // A null or false Result takes the else branch. A null
                                    // response changes nothing in _alertsSent.
                                    if (response.Result.HasValue && response.Result.Value)
                                    {
                                        // Sending runs on a separate task so a slow destination
                                        // does not hold up the remaining rules or the commit. The
                                        // task therefore shares _alertsSent with this loop, so
                                        // access to it is locked, and a rule is only marked as
                                        // sent after SendAlerts returns.
                                        System.Threading.Tasks.Task t = new System.Threading.Tasks.Task(() =>
                                        {
                                            try
                                            {
                                                SendAlerts(rule, response.Description, response.AffectingUsersAndMessages, response.InvolvedServers);
                                                lock (_alertsSent)
                                                {
                                                    if (!_alertsSent.Contains(rule.Name))
                                                    {
                                                        _alertsSent.Add(rule.Name);
                                                    }
                                                }
                                            }
                                            catch (Exception x)
                                            {
                                                _logger.Error(string.Format("Error sending alerts for rule {0}", rule.Name), x);
                                            }
                                        });
                                        // The task is started and not awaited, so the transaction
                                        // can commit while sending is still going on. SendAlerts
                                        // works through its own repositories and does not use this
                                        // session.
                                        t.Start();
                                    }
                                    else
                                    {
                                        // Clearing the mark when the condition no longer holds
                                        // lets the next true result reach even destinations that
                                        // suppress duplicates.
                                        lock (_alertsSent)
                                        {
                                            if (_alertsSent.Contains(rule.Name))
                                            {
                                                _alertsSent.Remove(rule.Name);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.Info(string.Format("No conditions found in rule : {0}", rule.Name));
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Runs on the task started in CheckAlertsRules. It computes its own window from a later
        /// "now", loads the rule's destinations, and saves one Alert that lists only the
        /// destinations that were reached.
        /// </summary>
        private void SendAlerts(AlertRule rule, string description, IList<AlertAffectingUsersMessage> affectingUsersMessages, IList<LicenseServerDC> involvedServers)
        {
            AlertRepository alertRepository = new AlertRepository(this._customerName);
            AlertRuleRepository ruleRepository = new AlertRuleRepository(this._customerName);
            UserRepository userRepository = new UserRepository(this._customerName);
            DateTime now = DateTime.Now;
            DateTime nextPollingTime = now.AddMinutes(_pollingIntervalInMinutes);

            ruleRepository.LoadRuleDestinations(ref rule);

            if (rule.Destinations != null && rule.Destinations.Count > 0)
            {
                Alert alert = new Alert() { AlertTitle = rule.Name, DeliveryTimeUTC = DateTime.UtcNow, Severity = rule.Severity.ToString() };
                alert.Destinations = new List<AlertDestination>();

                foreach (AlertRuleDestination destination in rule.Destinations)
                {
                    // Sets the back-reference from each destination to the rule instance loaded
                    // here.
                    destination.Rule = rule;

                    CrontabSchedule crontab;

                    try
                    {
                        crontab = CrontabSchedule.Parse(destination.TimePattern);
                    }
                    catch (Exception x)
                    {
                        _logger.Error(string.Format("Error parsing rule destination frequency : {0}", destination.TimePattern), x);
                        // A destination with an unparsable time pattern is skipped, and the
                        // remaining destinations are still processed.
                        continue;
                    }

                    // Same window test as the rule frequency, applied to each destination's own
                    // schedule.
                    if (crontab.GetNextOccurrences(now, nextPollingTime).GetEnumerator().MoveNext())
                    {
                        AlertDestination alertToSend = new AlertDestination()
                        {
                            ParentAlert = alert,
                            DestinationType = destination.Type,
                            DestinationAddress = destination.Address ?? string.Empty
                        };

                        bool alreadySent;
                        // Reads the shared list under the same lock the cycle thread uses, so the
                        // read does not race its adds and removes.
                        lock (_alertsSent)
                        {
                            alreadySent = _alertsSent.Contains(rule.Name);
                        }
                        // '0' always sends. '1' sends only if the rule is not yet marked as sent.
                        // Any other value falls to the else branch and is logged as already sent.
                        if (destination.SuppressDuplicates == '0' || (destination.SuppressDuplicates == '1' && !alreadySent))
                        {
                            bool sent = false;

                            // A destination type not listed here leaves sent false, so it is never
                            // recorded.
                            switch (destination.Type)
                            {
                                case AlertRuleDestinationType.Email:
                                    string customEmail = null;
                                    sent = AlertsDestinationsHelper.SendEmail(destination, description, affectingUsersMessages, ref customEmail, this._customerName);
                                    // The helper may hand back a different address through
                                    // customEmail. It replaces the recorded address only after a
                                    // successful send and only when it is not blank.
                                    if (sent && customEmail != null && customEmail.Trim().Length > 0)
                                    {
                                        alertToSend.DestinationAddress = customEmail;
                                    }
                                    break;
                                case AlertRuleDestinationType.SMS:
                                    sent = AlertsDestinationsHelper.SendSMS(destination, this._customerName);
                                    break;
                                case AlertRuleDestinationType.EasyAdmin:
                                    sent = AlertsDestinationsHelper.SendEasyAdminAlert(destination, description, this._customerName);
                                    break;
                                case AlertRuleDestinationType.EventLog:
                                    sent = AlertsDestinationsHelper.SendEventLog(destination, description);
                                    break;
                                case AlertRuleDestinationType.ServerProgram:
                                    sent = AlertsDestinationsHelper.RunServerProgram(destination, this._customerName);
                                    break;
                                case AlertRuleDestinationType.BrokerLMCommand:
                                    sent = AlertsDestinationsHelper.RunBrokerLMCommand(destination, involvedServers, this._customerName);
                                    break;
                            }

                            // Failed deliveries are left out of the stored alert.
                            if (sent)
                            {
                                alert.Destinations.Add(alertToSend);
                            }
                        }
                        else
                        {
                            _logger.Info(string.Format("Alert name: {0} was already sent and will not be sent again", rule.Name));
                        }
                    }
                }

                // Runs whenever the rule has destinations, even if none matched the window or none
                // were reached, in which case the alert is stored with an empty destination list.
                alertRepository.AddAlertAndDestinations(alert);
            }
            else
            {
                _logger.Warn(string.Format("Alert rule \"{0}\" has no destinations", rule.Name ?? string.Empty));
            }
        }

        /// <summary>
        /// Disabling unlicensed rules happens before the timer starts, so the first cycle already
        /// sees the updated Enabled flags.
        /// </summary>
        internal void Start()
        {
            DisableNotLicensedRules();

            // Rules are disabled for every licence type, but the polling timer never starts under
            // the BravaTia_Legacy_RLM licence type.
            if (BravaTiaLicensingManager.Instance(this._customerName).BravaTiaLicenseType != BravaTiaLicenseTypes.BravaTia_Legacy_RLM)
            {
                StartAlertsHandlerTimer();
            }
        }

        /// <summary>
        /// Only acts when alerts are not licensed. In that case, any rule with at least one
        /// condition other than NotConnectedLicenseManagers gets Enabled set to '0'. Rules with no
        /// conditions, or only that type, are left as they are. All changes are saved in a single
        /// transaction.
        /// </summary>
        public void DisableNotLicensedRules()
        {
            if (BravaTiaLicensingManager.Instance(this._customerName).IsAlertsLicensed == false)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(this._customerName, false, 120, null))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        AlertRuleRepository ruleRepository = new AlertRuleRepository(this._customerName);
                        IList<AlertRule> allRules = ruleRepository.GetRules(session, false);
                        foreach (AlertRule rule in allRules)
                        {
                            IList<AlertRuleCondition> ruleConditions = ruleRepository.GetRuleConditions(session, rule.ID);
                            if (ruleConditions != null && ruleConditions.Any(c => c.Type != AlertRuleConditionType.NotConnectedLicenseManagers))
                            {
                                rule.Enabled = '0';

                                ruleRepository.Update(session, rule);
                            }
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag before stopping the timer. A cycle already running finishes, and sending
        /// tasks already started keep going. Because the flag is never cleared, calling Start again
        /// would create a timer whose callbacks do no work.
        /// </summary>
        internal void Stop()
        {
            _shouldStop = true;
            if (_timer != null)
            {
                _timer.Stop();
            }
        }
    }
}
