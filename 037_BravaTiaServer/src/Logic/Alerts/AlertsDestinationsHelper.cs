/*
 * Delivers a triggered alert rule to one kind of destination: the EasyAdmin console, email, SMS,
 * the Windows event log, a local program, or queued broker LM commands. Each public static method
 * takes an AlertRuleDestination, whose Rule supplies the name, severity and check time. Most
 * methods also take the customer name, which selects that customer's CustomerMapper entry,
 * repositories, settings and licensing. Most methods catch exceptions, log them through the shared
 * log4net logger and return false. SendSMS does not catch, so its exceptions reach the caller.
 * Email is fire-and-forget: messages are handed to Task.Run, so true means mail was queued, and
 * delivery results appear only in the log.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.Html;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AlertRuleDestination = BravaTia.Server.DAL.Domain.AlertRuleDestination;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server.Logic.Alerts
{
    /// <summary>
    /// Holds no per-instance state; the logger is the only field, and every method is static.
    /// </summary>
    public class AlertsDestinationsHelper
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(AlertsDestinationsHelper));

        #region Public methods

        /// <summary>
        /// Adds one ConsoleAlert row per call. The title is CustomTitle, or the rule name when
        /// CustomTitle is null or empty, and the severity is stored as the enum name. Returns false
        /// only when the repository or the property reads throw.
        /// </summary>
        public static bool SendEasyAdminAlert(AlertRuleDestination ruleDestination, string description, string custName)
        {
            try
            {
                ConsoleAlertRepository repo = new ConsoleAlertRepository(custName);
                repo.Add(new ConsoleAlert() { Source = AlertSource.AlertsSystem, AlertTitle = !string.IsNullOrEmpty(ruleDestination.CustomTitle) ? ruleDestination.CustomTitle : ruleDestination.Rule.Name, Severity = ruleDestination.Rule.Severity.ToString(), DeliveryTimeUTC = DateTime.UtcNow, Description = description });
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending alert to BravaTia EasyAdmin console", ex);
                return false;
            }
        }

        /// <summary>
        /// Send email by given alert entities
        /// </summary>
        public static bool SendEmail(AlertRuleDestination ruleDestination, string ruleDescription, IList<AlertAffectingUsersMessage> affectingUsersMessages, ref string address, string custName)
        {
            // The ref address tells the caller who was targeted: the destination address, then
            // rule users' emails, then involved users' emails, joined by ';'. The catch logs
            // whatever had been built when the failure happened.
            try
            {
                CustomerMapper customer = CustomerMapper.Map[custName];
                var userHeaderCache = customer.GetUserHeaderCache();

                AlertRuleRepository repo = new AlertRuleRepository(custName);

                // PrepareConfigValues is called before the Email* properties are read, the same
                // order SendSMS uses for its SMS settings.
                customer.AlertsHandler.PrepareConfigValues();
                string from = customer.AlertsHandler.EmailSendingAddress;
                string host = customer.AlertsHandler.EmailSmtpHost;
                int? port = customer.AlertsHandler.EmailSmtpPort;
                string username = customer.AlertsHandler.EmailUsername;
                string pwd = customer.AlertsHandler.EmailPwd;
                bool enableSsl = customer.AlertsHandler.EmailEnableSSL;

                // Admin address used only for the notice about users without an email; if it is
                // empty, that notice goes only to the main recipients.
                string alertAdminEmail = customer.Config.Get("email_recipient");

                string subject = "BravaTia Alerts System Message: " + (string.IsNullOrEmpty(ruleDestination.CustomTitle) ? ruleDestination.Rule.Name : ruleDestination.CustomTitle);

                // Fills ruleDestination.Users. The argument is passed by ref, so later reads use
                // whatever object the repository leaves in the variable.
                repo.LoadRuleDestinationUsers(ref ruleDestination);

                // A whitespace-only address becomes empty, so the list below never starts with
                // blanks.
                if (string.IsNullOrWhiteSpace(ruleDestination.Address))
                    address = string.Empty;
                else
                    address = ruleDestination.Address;

                // Sending to users
                if (ruleDestination.Users != null)
                {
                    // Example: Address "a@x" and users with "b@x" and a blank email give
                    // "a@x;b@x". The blank user is only logged.
                    foreach (User oUser in ruleDestination.Users)
                    {
                        if (oUser.Email != null && oUser.Email.Trim().Length > 0)
                        {
                            if (address == string.Empty)
                                address = oUser.Email;
                            else
                                address = string.Format("{0};{1}", address, oUser.Email);
                        }
                        else
                            _logger.WarnFormat("The email address of user {0} is not set, the alert email could not be sent.", oUser.UserName);
                    }
                }

                // Nothing to send: returns false, and the caller's address stays empty.
                if (string.IsNullOrEmpty(address))
                {
                    _logger.Warn("The alert email could not be sent because the email adrress is empty.");
                    return false;
                }

                // The rule name and severity always go in the body. The detailed block is added
                // only when ruleDescription has non-whitespace text.
                General emailBodyHtml = new General();

                emailBodyHtml.AppendBoldText("Alert Rule Name: " + ruleDestination.Rule.Name);
                emailBodyHtml.AppendBoldTextLine(" [Severity: " + ruleDestination.Rule.Severity.ToString() + "]");
                if (ruleDescription != null && ruleDescription.Trim().Length > 0)
                {
                    emailBodyHtml.AppendParagraphText("More information:");
                    emailBodyHtml.AppendParagraphText("Checking Time: " + ruleDestination.Rule.LastCheckTime + " (UTC)");
                    // SuppressDuplicates '1' means first occurrence only; any other character
                    // means every occurrence.
                    emailBodyHtml.AppendParagraphText("Notification Mode: " + (ruleDestination.SuppressDuplicates == '1' ? "Notify on first occurrence only" : "Notify on every occurrence"));
                    // Lists only the destination address and rule users. Involved users are
                    // appended to address after this body is built.
                    emailBodyHtml.AppendParagraphText("Destinations: " + address);
                    emailBodyHtml.AppendLineBreak();
                    emailBodyHtml.AppendParagraphText("Alert Rule Conditions:");
                    emailBodyHtml.AppendText(ruleDescription);
                }

                _logger.Info($"Sending email message to: {address}");

                // A new worker is created for the main message, and the two handlers below are
                // attached only to this worker.
                var mSender = MailWorker.GetMailWorker(
                new MailServerSettings
                {
                    Host = host,
                    Port = port,
                    UserName = username,
                    Password = pwd,
                    EnableSsl = enableSsl
                });

                // Lambdas cannot capture a ref parameter, so address is copied into locals. The
                // copy also keeps the main mail's To fixed when address grows later. The handlers
                // capture sendingAddress as a variable, so their log text shows any later change
                // to it.
                var sendingAddress = address;
                mSender.OnMailError += m => _logger.ErrorFormat("Failed sending mail to: {0}, description: {1}", sendingAddress, m);
                mSender.OnMailSuccess += () => _logger.InfoFormat("Email notice was sent to: {0}", sendingAddress);
                var tmp_address = address;
                var mainSender = mSender;
                // The task is not awaited, so exceptions thrown inside it never reach the catch
                // below. If mainSender is null, nothing is sent.
                System.Threading.Tasks.Task.Run(() => mainSender?.SendMailAsync(new MailParameters()
                {
                    From = from,
                    To = tmp_address,
                    Subject = subject,
                    Msg = emailBodyHtml.GetBuilder().ToString()
                }));


                // Only when IncludeInvolvedEntities is '1' does each involved user get their own
                // personal Message instead of the shared body. Items with a blank user name or
                // message are skipped without logging.
                if (ruleDestination.IncludeInvolvedEntities == '1' && affectingUsersMessages != null)
                {
                    List<string> invalidUsers = new List<string>();
                    foreach (AlertAffectingUsersMessage item in affectingUsersMessages)
                    {
                        if (!string.IsNullOrWhiteSpace(item.UserName) && !string.IsNullOrWhiteSpace(item.Message))
                        {
                            // Each involved user gets a separate worker. No error or success
                            // handlers are attached to these workers.
                            mSender = MailWorker.GetMailWorker(
                                new MailServerSettings
                                {
                                    Host = host,
                                    Port = port,
                                    UserName = username,
                                    Password = pwd,
                                    EnableSsl = enableSsl
                                });

                            // Looks up the user's email by user name in the customer's user header
                            // cache. Users not found, or without an email, are collected for the
                            // admin notice.
                            UserHeader user = userHeaderCache.Get(item.UserName);
                            if (user != null && !String.IsNullOrWhiteSpace(user.Email))
                            {
                                // Extends the caller-visible address list only. The main mail
                                // already took its recipients from tmp_address.
                                address = address + ";" + user.Email;
                                // A per-iteration copy, so each queued task keeps its own worker
                                // even after mSender is reassigned by the next item.
                                var itemSender = mSender;
                                System.Threading.Tasks.Task.Run(() =>
                                {
                                    return itemSender?.SendMailAsync(new MailParameters()
                                    {
                                        From = from,
                                        To = user.Email,
                                        Subject = subject,
                                        Msg = item.Message
                                    });
                                });
                            }
                            else
                            {
                                _logger.WarnFormat("The email address of user {0} is not set, the alert email could not be sent.", item.UserName);
                                invalidUsers.Add(item.UserName);
                            }
                        }
                    }

                    // Sending to admin
                    if (!(invalidUsers.IsNullOrEmpty()))
                    {
                        if (!string.IsNullOrEmpty(alertAdminEmail))
                        {
                            // Example: sendingAddress "a@x;b@x" and admin "adm@x" give
                            // "a@x;b@x;adm@x". Because the first worker's handlers capture
                            // sendingAddress, their log lines may show this longer list.
                            sendingAddress = sendingAddress + ";" + alertAdminEmail;
                        }

                        General bodyHtml = new General();

                        bodyHtml.AppendParagraphText("Hello ,");
                        bodyHtml.AppendParagraphText("You received this message because there are some users who had to receive alerts system message, but have their email address not configured yet.");
                        bodyHtml.AppendParagraphText("Following is the list of user names:");

                        // Each skipped user name is written as its own bold line in the notice.
                        invalidUsers.ForEach(u => bodyHtml.AppendBoldTextLine(u));
                        bodyHtml.AppendLineBreak();
                        bodyHtml.AppendParagraphText("Please configure their emails or contact your administrator.");
                        bodyHtml.AppendLineBreak();
                        bodyHtml.AppendParagraphText("Thanks and best regards.");
                        // Sends with whichever worker mSender last held: the one created for the
                        // last valid involved item, or the main worker if none were created.
                        System.Threading.Tasks.Task.Run(() => mSender?.SendMailAsync(new MailParameters()
                        {
                            From = from,
                            To = sendingAddress,
                            Subject = subject,
                            Msg = bodyHtml.GetBuilder().ToString()
                        }));
                    }
                }

                // True means the messages were queued, not that they were delivered.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error sending email message to {0}", address), ex);
                return false;
            }
        }

        /// <summary>
        /// The SMS holds only the title and the severity, not the rule description. There is no
        /// try/catch, so failures in settings lookup or in SmsSender propagate, and otherwise
        /// SmsSender's result is returned.
        /// </summary>
        public static bool SendSMS(AlertRuleDestination destination, string custName)
        {
            string message = "BravaTia Alerts System Message: " + (string.IsNullOrEmpty(destination.CustomTitle) ? destination.Rule.Name : destination.CustomTitle) +
                " [Severity: " + destination.Rule.Severity.ToString() + "]";
            // Turns <br> and <p> into newlines and removes </p>, <b> and </b>. Any other markup in
            // a custom title stays as it is.
            string cleanedMessage = message.Replace("<br>", Environment.NewLine).Replace("<p>", Environment.NewLine).Replace("</p>", string.Empty).Replace("<b>", string.Empty).Replace("</b>", string.Empty);

            // The destination address is passed unchanged as the phone number string.
            string phones = destination.Address;

            // PrepareConfigValues runs before the SMS settings are read from the same handler.
            CustomerMapper.Map[custName].AlertsHandler.PrepareConfigValues();

            string smsUser = CustomerMapper.Map[custName].AlertsHandler.SmsUsername;
            string smsPwd = CustomerMapper.Map[custName].AlertsHandler.SmsPwd;
            string smsApiId = CustomerMapper.Map[custName].AlertsHandler.SmsClickatellApiId;
            string smsUnicode = CustomerMapper.Map[custName].AlertsHandler.SmsUseUnicode;
            string smsServerUrl = CustomerMapper.Map[custName].AlertsHandler.SmsServerUrl;

            SmsSender sms = new SmsSender();
            return sms.SendSMS(smsUser, smsPwd, phones, smsApiId, smsUnicode, smsServerUrl, cleanedMessage);
        }

        /// <summary>
        /// Writes one entry to the Windows Application log under the "BravaTia" source. Any
        /// exception, such as one from creating the source without sufficient rights, is logged and
        /// gives false.
        /// </summary>
        public static bool SendEventLog(AlertRuleDestination destination, string description)
        {
            try
            {
                EventLog elog = new EventLog();
                string sSource = "BravaTia"; //My Source
                string sLog = "Application"; //EventLog destination; can be any application log file, example: sLog = "MyOwnLogFile";

                // The source is registered on first use and then reused on later calls.
                if (!EventLog.SourceExists(sSource))
                    EventLog.CreateEventSource(sSource, sLog);

                elog.Source = sSource;

                string customTitle = !string.IsNullOrEmpty(destination.CustomTitle) ? destination.CustomTitle : destination.Rule.Name;
                string message = "BravaTia Alerts System Message: " + customTitle + Environment.NewLine + Environment.NewLine + "Description: " + description;
                // The same tag clean-up as SendSMS, applied after the description has been
                // appended, so HTML inside the description is converted too.
                message = message.Replace("<br>", Environment.NewLine).Replace("<p>", Environment.NewLine).Replace("</p>", string.Empty).Replace("<b>", string.Empty).Replace("</b>", string.Empty);

                // Notice maps to Information. Error and any other severity map to Warning, so no
                // Error-type entries are written.
                EventLogEntryType entryType = EventLogEntryType.Warning;
                switch (destination.Rule.Severity) // to make an event log entry - should be by: EventLogEntryType | Error (1), FailureAudit (16), Information (4), SuccessAudit (8), Warning (2)
                {
                    case AlertSeverity.Error:
                    default:
                        entryType = EventLogEntryType.Warning;
                        break;
                    case AlertSeverity.Notice:
                        entryType = EventLogEntryType.Information;
                        break;
                }
                elog.WriteEntry(message, entryType);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending alerts to event log", ex);
                return false;
            }
        }

        /// <summary>
        /// The licence check sits outside the try. Without Custom Commands licensing it returns
        /// false without starting anything.
        /// </summary>
        public static bool RunServerProgram(AlertRuleDestination destination, string custName)
        {
            bool isSucceed = true;
            if (!BravaTiaLicensingManager.Instance(custName).IsCustomCommandsLicensed)
            {
                _logger.Info("Custom Commands are not licensed and will be ignored.");
                return false;
            }

            try
            {
                // An empty command is logged as an error, but isSucceed stays true, so the method
                // still returns true.
                if (!string.IsNullOrWhiteSpace(destination.Address))
                {
                    _logger.InfoFormat("Running program {0} on BravaTia Server", destination.Address);
                    // Splits at the first space. "C:\tools\a.exe -x 1" gives the file
                    // "C:\tools\a.exe" and the arguments "-x 1". A leading space gives index 0, so
                    // the whole untrimmed address is started.
                    int spaceIndex = destination.Address.IndexOf(' ');
                    if (spaceIndex > 0)  // with filename parameters
                    {
                        string fileName = destination.Address.Substring(0, spaceIndex);
                        string arguments = destination.Address.Substring(spaceIndex + 1);
                        // Process.Start does not wait for the program, so success means only that
                        // it started.
                        Process.Start(fileName, arguments);
                    }
                    else
                        Process.Start(destination.Address);
                }
                else
                {
                    _logger.Error("The program command is empty.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error running program " + (destination.Address ?? string.Empty) + " on BravaTia Server", ex);
                isSucceed = false;
            }

            return isSucceed;
        }

        /// <summary>
        /// Queues a broker LM command for the hosts of the destination's servers and, optionally,
        /// of the involved servers. True means the commands were added or there was nothing to do;
        /// false means parse, allow-list or runtime failure.
        /// </summary>
        public static bool RunBrokerLMCommand(AlertRuleDestination destination, IList<LicenseServerDC> involvedServers, string custName)
        {
            bool isSucceed = true;

            try
            {
                if (!string.IsNullOrWhiteSpace(destination.Address))
                {
                    string command = null;
                    string args = null;

                    int spaceIndex = destination.Address.IndexOf(' ');
                    // Unlike RunServerProgram, this uses > -1. A leading space therefore yields an
                    // empty command, which then fails to parse.
                    if (spaceIndex > -1)  // with args parameters
                    {
                        command = destination.Address.Substring(0, spaceIndex);
                        args = destination.Address.Substring(spaceIndex + 1);
                    }
                    else
                    {
                        command = destination.Address;
                    }

                    BrokerCommands cmd;
                    // Enum.TryParse is case-sensitive here and also accepts numeric strings. The
                    // allow-list below is what limits which commands may run.
                    if (!Enum.TryParse(command, out cmd))
                    {
                        _logger.ErrorFormat("Failed parsing action {0}", command);
                        return false;
                    }

                    // Unlicensed custom commands return true with nothing queued, unlike
                    // RunServerProgram, which returns false.
                    if (cmd == BrokerCommands.custom && !BravaTiaLicensingManager.Instance(custName).IsCustomCommandsLicensed)
                    {
                        _logger.Info("Custom Commands are not licensed and will be ignored.");
                        return isSucceed;
                    }

                    _logger.InfoFormat("Sending broker LM command {0}", cmd.ToString());
                    if (cmd != BrokerCommands.start &&
                        cmd != BrokerCommands.stop &&
                        cmd != BrokerCommands.restart &&
                        cmd != BrokerCommands.reread &&
                        cmd != BrokerCommands.custom)
                    {
                        _logger.ErrorFormat("Action not allowed {0}", cmd.ToString());
                        return false;
                    }

                    AlertRuleRepository repo = new AlertRuleRepository(custName);
                    // Fills destination.Servers through the ref argument. Only after this call
                    // does the loop below see any servers.
                    repo.LoadRuleDestinationServers(ref destination); // Get all destination's servers

                    // tx.Commit is reached only if every AddBrokerCommand call returns. An
                    // exception leaves both using blocks without committing.
                    using (var session = SessionProducer.Instance.OpenSession(custName))
                    {
                        using (var tx = session.BeginTransaction())
                        {
                            // 1. Add all destination's servers hosts' broker commands
                            //    For now: single command to single host (not one command with multiple hosts)
                            if (destination.Servers != null && destination.Servers.Count > 0)
                            {
                                foreach (LicenseServer server in destination.Servers)
                                {
                                    foreach (LMHost host in server.LMHosts)
                                    {
                                        // One command per LMHost of each server; several hosts are
                                        // not combined into one command.
                                        BrokerLmCommands brokerCommand = new BrokerLmCommands { ParentHost = host, Command = cmd };
                                        // args is null when the address had no space. The other
                                        // command fields are empty strings and the default
                                        // CheckoutPolicy.
                                        brokerCommand.CreateSingleCommandData(args, "", "", "", default(CheckoutPolicy));
                                        CustomerMapper.Map[custName].BrokersMgr.AddBrokerCommand(brokerCommand);
                                    }
                                }
                            }

                            // 2. Add involved servers' hosts broker commands (if selected in alert' destination)
                            if (destination.IncludeInvolvedEntities == '1' && involvedServers != null && involvedServers.Count > 0)
                            {
                                foreach (var server in involvedServers)
                                {
                                    foreach (var serverHostId in server.LMHostsIDs)
                                    {
                                        // Involved servers carry only host IDs, so an LMHost with
                                        // just its ID set stands in as the parent. Hosts that also
                                        // appear in the destination's servers get a second
                                        // command.
                                        BrokerLmCommands brokerCommand = new BrokerLmCommands { ParentHost = new LMHost { ID = serverHostId }, Command = cmd };
                                        brokerCommand.CreateSingleCommandData(args, "", "", "", default(CheckoutPolicy));
                                        CustomerMapper.Map[custName].BrokersMgr.AddBrokerCommand(brokerCommand);
                                    }
                                }
                            }

                            tx.Commit();
                        }
                    }
                }
                else
                {
                    // As with RunServerProgram, an empty address is logged but the method still
                    // returns true.
                    _logger.Error("The command is empty.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error running broker LM command " + (destination.Address ?? string.Empty), ex);
                isSucceed = false;
            }

            return isSucceed;
        }
        #endregion
    }
}
