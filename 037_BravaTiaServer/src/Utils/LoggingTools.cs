/*
 * Switches logging verbosity between ALL and ERROR per customer by rewriting level attributes in
 * the log4net XML configuration file, and for full switches also a log4php config file.
 * License-manager handlers are updated through CustomerMapper. The customer's config store keeps
 * the state needed to undo a switch: the previous levels, the full-logging end times, and the
 * customer's CancellationTokenSource, which guards a pending delayed reset. SetLoggingLevel,
 * SetLMServerLoggingLevel and SetLDAPLoggingLevel each apply one scope.
 * CheckAndCompleteLoggingLevelReset re-applies the stored end times and schedules the resets
 * through TaskTools. LogStageNamer tags log lines on the current thread with a stage name for the
 * span of a using block.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace BravaTia.Server.Utils
{
    /// <summary>
    /// This adds nothing to the log4net Logger but a constructor that takes only a name.
    /// </summary>
    internal sealed class BravaTiaLogger : Logger
    {
        internal BravaTiaLogger(string name) : base(name) {}
    }

    public static class LoggingTools
    {
        /// <summary>
        /// This is appended as plain text to the log config file's directory, so the leading
        /// backslash is the separator: "dir" becomes "dir\..\WebApps\EasyAdmin2\config.xml".
        /// </summary>
        private const string PhpRelativeConfigFilePath = @"\..\WebApps\EasyAdmin2\config.xml";
        private const string AgentAppenderName = "BravaTiaAgentListenerAppender";
        private const string ServerAppenderName = "ServerMainAppender";
        private const string LdapAppenderName = "LdapAppender";
        private const string BrokerAppenderName = "BravaTiaBrokersListenerAppender";
        /// <summary>
        /// These are the appender-ref values whose loggers are switched together by a full-level
        /// change. The root logger and the PHP config are added to them in UpdateAppendersLogLevel.
        /// </summary>
        private static readonly List<string> AllAppenders = new List<string>
        {
            "ServerMainAppender",
            "LdapAppender",
            "BravaTiaBrokersListenerAppender",
            "BravaTiaUiListenerAppender",
            "BravaTiaAgentListenerAppender",
        };
        private static readonly ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Switches the root level, all listed appenders and every LM handler together to ALL
        /// (full) or ERROR. It records the end time and takes ownership of tokenSource for the
        /// reset that the caller schedules.
        /// </summary>
        public static void SetLoggingLevel(string customerName, bool isFullLevel, DateTime? maxFullLogTime, CancellationTokenSource tokenSource, bool forceStop = false)
        {
            // A cancelled source means a newer request has replaced this one, so a stale delayed
            // reset does nothing here.
            if (tokenSource?.IsCancellationRequested ?? false)
            {
                return;
            }

            LoggingLevel lmLoggingLevel = LoggingLevel.Error;
            LoggingLevel rootLoggingLevel = LoggingLevel.Error;

            if (isFullLevel)
            {
                // The current root level is saved before it is raised, so the pre-full level stays
                // in config.
                CustomerMapper.Map[customerName].Config.SetValue("last_logging_level", GetRootLoggingLevel().ToString());
                // log4net leaves Level null when a logger inherits it, so the LM level is saved
                // only when it is set explicitly.
                if (((Logger)LogManager.GetLogger("LM_LOG_Default_Logger").Logger).Level != null)
                    CustomerMapper.Map[customerName].Config.SetValue("last_lm_logging_level", ((Logger)LogManager.GetLogger("LM_LOG_Default_Logger").Logger).Level.Name);
                lmLoggingLevel = LoggingLevel.All;
                rootLoggingLevel = LoggingLevel.All;
            }
            else
            {
                lmLoggingLevel = LoggingLevel.Error;
                rootLoggingLevel = LoggingLevel.Error;
            }

            _logger.Debug($"Changing log level to {rootLoggingLevel.ToString()}, and LM log level to {lmLoggingLevel.ToString()}, due time {maxFullLogTime}");
            // This rewrites the config file for the logger refs in AllAppenders, plus root and the
            // log4php file.
            UpdateAllAppendersLogLevel(
                BravaTia.Server.Properties.Settings.Default.logger_config_file,
                rootLoggingLevel.ToString()
                );

            var customerMapper = CustomerMapper.Map[customerName];
            customerMapper.LmsSupervisor.SetLogLevelForAllLMHandlers(
                lmLoggingLevel,
                maxFullLogTime,
                forceStop
                );

            // The invariant culture keeps the stored text independent of the server locale. A null
            // end time stores null, which clears any earlier value.
            var maxFullLogTimeString = maxFullLogTime?.ToString(CultureInfo.InvariantCulture);

            if (!customerMapper.Config.SetValue("max_full_logging_time", maxFullLogTimeString))
            {
                _logger.ErrorFormat($"Config name {"max_full_logging_time"} was not found");
            }

            // The previous source is cancelled only after the new levels are applied, so its
            // pending reset cannot revert them. When a reset task calls in with the same source,
            // it cancels its own, already-running source.
            var existingTokenSource = BravaTia.Server.Logic.CustomerMapper.Map[customerName].LogLevelCancellationTokenSource;
            if (existingTokenSource != null)
            {
                var token = existingTokenSource.Token;

                if (token.CanBeCanceled)
                {
                    existingTokenSource.Cancel();
                }
            }
            // Only a full switch keeps a source, so a later call can cancel this reset. An ERROR
            // switch leaves no pending reset.
            customerMapper.LogLevelCancellationTokenSource = (isFullLevel ? tokenSource : null);
        }

        /// <summary>
        /// Reads the root level name from the log config file; a missing level counts as Error.
        /// </summary>
        public static LoggingLevel GetRootLoggingLevel()
        {
            string level = global::SeltaNo.Shared.ServerTools.ReadRootLoggingLevel(BravaTia.Server.Properties.Settings.Default.logger_config_file);

            if (level != null)
            {
                // Parsing ignores case ("all" gives All) but throws on a name that LoggingLevel
                // does not define.
                return (LoggingLevel)Enum.Parse(typeof(LoggingLevel), level, true);
            }

            return LoggingLevel.Error;
        }

        /// <summary>
        /// Sets one license server's handler level and then the appenders its kind of server writes
        /// to. It reports through serverLoggerNeeded which extra appender (broker, agent or none)
        /// that kind uses.
        /// </summary>
        public static void SetLMServerLoggingLevel(string customerName, int serverId, bool isFullLevel, bool updateMaxFullLogTime, DateTime? maxFullLogTime, CancellationTokenSource tokenSource, out ServerLoggerNeeded serverLoggerNeeded)
        {
            if (tokenSource?.IsCancellationRequested ?? false)
            {
                serverLoggerNeeded = ServerLoggerNeeded.None;
                return;
            }

            LoggingLevel lmLoggingLevel = LoggingLevel.Error;

            // Full logging needs both the flag and an end time later than now in UTC. A null or
            // past time falls to the restore branch even when isFullLevel is true.
            if (isFullLevel && maxFullLogTime != null && maxFullLogTime > DateTime.UtcNow)
            {
                if (((Logger)LogManager.GetLogger("LM_LOG_Default_Logger").Logger).Level != null)
                    CustomerMapper.Map[customerName].Config.SetValue("last_lm_logging_level", ((Logger)LogManager.GetLogger("LM_LOG_Default_Logger").Logger).Level.Name);
                lmLoggingLevel = LoggingLevel.All;
            }
            else
            {
                // The handler returns to the level saved before the last full switch; with nothing
                // saved it stays at Error.
                string value = CustomerMapper.Map[customerName].Config.Get("last_lm_logging_level");
                if (!value.IsNullOrEmpty())
                {
                    lmLoggingLevel = (LoggingLevel)Enum.Parse(typeof(LoggingLevel), value, true);
                }
            }

            _logger.DebugFormat($"Changing license manager id {serverId} log level to {lmLoggingLevel.ToString()}, due time {maxFullLogTime}");

            // An unknown server ID changes no appender and reports None.
            LMHandler licenseServer = CustomerMapper.Map[customerName].LmsSupervisor.GetLMHandlerByLicenseServerID(serverId);
            if (licenseServer != null)
            {
                licenseServer.SetLogLevel(
                    lmLoggingLevel,
                    updateMaxFullLogTime,
                    maxFullLogTime,
                    tokenSource
                    );

                // A ServerSideSampling of '0' selects the broker appender; otherwise an LmType of
                // "Unmanaged" selects the agent appender; any other server only touches the server
                // appender.
                if (licenseServer.ConfigServer.ServerSideSampling == '0')
                {
                    //This is an InMemory server
                    serverLoggerNeeded = ServerLoggerNeeded.Broker;
                    bool onlyBrokerError;
                    bool onlyServerError;

                    // When not full, the repository decides whether each appender must stay at ALL
                    // for other servers. An appender drops to ERROR only when the answer is
                    // negative.
                    if (!isFullLevel)
                    {
                        var licenseServerRepository = new LicenseServerRepository(customerName);
                        bool brokerServerNeeded;
                        onlyBrokerError = !licenseServerRepository.IsLoggerBrokerNeeded(out brokerServerNeeded);
                        onlyServerError = !brokerServerNeeded;
                    }
                    else
                    {
                        onlyBrokerError = onlyServerError = false;
                    }

                    SetBrokerAppenderLoggingLevel(onlyBrokerError, onlyServerError);
                }
                else if (licenseServer.ConfigServer.LmType == "Unmanaged")
                {
                    serverLoggerNeeded = ServerLoggerNeeded.Unmanaged;
                    bool onlyAgentError;
                    bool onlyServerError;

                    if (!isFullLevel)
                    {
                        var licenseServerRepository = new LicenseServerRepository(customerName);
                        bool agentServerNeeded;
                        onlyAgentError = !licenseServerRepository.IsLoggerAgentNeeded(out agentServerNeeded);
                        onlyServerError = !agentServerNeeded;
                    }
                    else
                    {
                        onlyAgentError = onlyServerError = false;
                    }

                    SetAgentAppenderLoggingLevel(onlyAgentError, onlyServerError);
                }
                else
                {
                    //This is a Managed server
                    serverLoggerNeeded = ServerLoggerNeeded.None;
                    bool onlyServerError;

                    if (!isFullLevel)
                    {
                        var licenseServerRepository = new LicenseServerRepository(customerName);
                        onlyServerError = !licenseServerRepository.IsLoggerServerNeeded();
                    }
                    else
                    {
                        onlyServerError = false;
                    }

                    // Passing null leaves the agent appender's level untouched, because managed
                    // servers don't write to it.
                    SetAgentAppenderLoggingLevel(null, onlyServerError);
                }
            }
            else
            {
                serverLoggerNeeded = ServerLoggerNeeded.None;
            }
        }

        /// <summary>
        /// Sets the LDAP logger level
        /// </summary>
        /// <param name="maxFullLogTime">If in the future, the log level is set to All until that time, otherwise the log level is set to Error</param>
        public static void SetLDAPLoggingLevel(string customerName, DateTime? maxFullLogTime, CancellationTokenSource tokenSource)
        {
            if (tokenSource?.IsCancellationRequested ?? false)
            {
                return;
            }

            LoggingLevel ldapLoggingLevel;

            // The end time is stored only while it is in the future; otherwise the stored LDAP end
            // time is cleared.
            if (maxFullLogTime != null && maxFullLogTime > DateTime.UtcNow)
            {
                ldapLoggingLevel = LoggingLevel.All;
                CustomerMapper.Map[customerName].Config.SetValue("max_LDAP_logging_time", maxFullLogTime.Value);
            }
            else
            {
                ldapLoggingLevel = LoggingLevel.Error;
                CustomerMapper.Map[customerName].Config.SetValue("max_LDAP_logging_time", (string)null);
            }

            _logger.DebugFormat($"Changing LDAP log level to {ldapLoggingLevel.ToString()}, due time {maxFullLogTime}");
            // This repeats the future-time test to choose the appender level; ldapLoggingLevel
            // above only feeds the log message.
            var onlyError = !(maxFullLogTime != null && maxFullLogTime > DateTime.UtcNow);
            SetLdapAppenderLoggingLevel(onlyError);
        }

        /// <summary>
        /// Re-applies stored full-logging windows for the customer and schedules their resets.
        /// Expired windows reset at once. Any exception is logged and stops the remaining steps.
        /// </summary>
        public static void CheckAndCompleteLoggingLevelReset(string customerName)
        {
            try
            {
                //Check for root logging
                var maxFullLogKey = "max_full_logging_time";
                var maxFullLogTime = CustomerMapper.Map[customerName].Config.GetDateTime(maxFullLogKey);
                var isRootFull = GetRootLoggingLevel() == LoggingLevel.All;
                // These flags start at ERROR and become ALL only when a window that is still open
                // is found below.
                var onlyBrokerError = true;
                var onlyAgentError = true;
                var onlyServerError = true;

                // The root reset is scheduled only when the root is still at ALL and an end time
                // is stored.
                if (isRootFull && maxFullLogTime != null)
                {
                    var dueTime = TimeSpan.FromMilliseconds(0);
                    if (maxFullLogTime != null && maxFullLogTime > DateTime.UtcNow)
                    {
                        // Example: an end time 30 minutes ahead gives a 30-minute delay. A past
                        // end time keeps a zero delay, so SetLoggingLevel(false) runs almost at
                        // once.
                        dueTime = maxFullLogTime.Value - DateTime.UtcNow;

                        onlyServerError = onlyAgentError = onlyBrokerError = false;
                    }

                    CancellationTokenSource tokenSource = new CancellationTokenSource();
                    // The source is stored so that a later SetLoggingLevel call cancels this reset
                    // before replacing it.
                    BravaTia.Server.Logic.CustomerMapper.Map[customerName].LogLevelCancellationTokenSource = tokenSource;
                    TaskTools.RunDelayedTask(
                        _ => SetLoggingLevel(customerName, false, null, tokenSource, false),
                        dueTime,
                        tokenSource.Token
                        );
                }

                //Check again for errors with server
                var licenseServerRepository = new LicenseServerRepository(customerName);
                var licenseServerIds = CustomerMapper.Map[customerName].LmsSupervisor.LMHandlers.ToList().Select(lm => lm.ConfigServer.ID);
                var result = licenseServerRepository.GetLicenseServersLog(licenseServerIds.ToList());

                if (result != null && result.Count > 0)
                {
                    foreach (LicenseServerLog ls in result)
                    {
                        //In case some restore was made and the updated time was reverted, we need to update the Server max full log time
                        var needServerMaxFillTimeUpdated = false;
                        // A server is handled if its own end time differs from the customer-wide
                        // one, or if root full logging is still running. A null customer time
                        // makes the second comparison false.
                        if ((ls.MaxFullLogTime != null && ls.MaxFullLogTime != maxFullLogTime)
                            || (isRootFull && maxFullLogTime > DateTime.UtcNow))
                        {
                            // A server without its own end time adopts the customer-wide one and
                            // asks the handler to store it.
                            if (ls.MaxFullLogTime == null)
                            {
                                //we need to update the Server max full log time
                                ls.MaxFullLogTime = maxFullLogTime;
                                needServerMaxFillTimeUpdated = true;
                            }
                            var serverDelay = TimeSpan.FromMilliseconds(0);
                            if (ls.MaxFullLogTime != null && ls.MaxFullLogTime > DateTime.UtcNow)
                            {
                                serverDelay = ls.MaxFullLogTime.Value - DateTime.UtcNow;
                            }

                            CancellationTokenSource delayedTaskSource = new CancellationTokenSource();
                            // Only a window that is still open raises the server to full now, and
                            // the reported server kind decides which appender flag turns to ALL.
                            if (serverDelay.TotalMilliseconds > 0)
                            {
                                onlyServerError = false;
                                //So we set only the server logging level to have the LM Handler
                                ServerLoggerNeeded serverLoggerNeeded;
                                SetLMServerLoggingLevel(customerName, ls.ID, true, needServerMaxFillTimeUpdated, ls.MaxFullLogTime, delayedTaskSource, out serverLoggerNeeded);
                                switch (serverLoggerNeeded)
                                {
                                    case ServerLoggerNeeded.Broker:
                                        onlyBrokerError = false;
                                        break;
                                    case ServerLoggerNeeded.Unmanaged:
                                        onlyAgentError = false;
                                        break;
                                    case ServerLoggerNeeded.None:
                                    default:
                                        break;
                                }
                            }
                            // The reset to ERROR is always scheduled: after the remaining window,
                            // or at once when it has ended. Each server gets its own source, so it
                            // is not tied to the customer-wide one.
                            TaskTools.RunDelayedTask(
                                _ => { ServerLoggerNeeded ignored; SetLMServerLoggingLevel(customerName, ls.ID, false, true, null, delayedTaskSource, out ignored); },
                                serverDelay,
                                delayedTaskSource.Token
                                );
                        }
                    }
                }

                //Only adjust the log levels for agent, broker and server if the LM Handler needs to adjust the time
                if (maxFullLogTime != null)
                {
                    // The server appender is written by both calls with the same flag. The agent
                    // flag is never null here, so the agent appender is always set.
                    SetBrokerAppenderLoggingLevel(onlyBrokerError, onlyServerError);
                    SetAgentAppenderLoggingLevel(onlyAgentError, onlyServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error on logging level completion and reset", ex);
            }
        }

        /// <summary>
        /// A null agent flag leaves the agent appender unchanged; the server appender is always
        /// written.
        /// </summary>
        private static void SetAgentAppenderLoggingLevel(bool? onlyErrorAgentLogger, bool onlyErrorServerLogger)
        {
            if (onlyErrorAgentLogger != null)
            {
                UpdateAppenderLogLevel(AgentAppenderName, onlyErrorAgentLogger.Value);
            }

            UpdateAppenderLogLevel(ServerAppenderName, onlyErrorServerLogger);
        }

        private static void SetBrokerAppenderLoggingLevel(bool onlyErrorBrokerLogger, bool onlyErrorServerLogger)
        {
            UpdateAppenderLogLevel(BrokerAppenderName, onlyErrorBrokerLogger);
            UpdateAppenderLogLevel(ServerAppenderName, onlyErrorServerLogger);
        }

        private static void SetLdapAppenderLoggingLevel(bool appenderOnlyError)
        {
            UpdateAppenderLogLevel(LdapAppenderName, appenderOnlyError);
        }

        /// <summary>
        /// true maps to "ERROR" and false to "ALL".
        /// </summary>
        private static void UpdateAppenderLogLevel(string appenderName, bool appenderOnlyError)
        {
            UpdateAppenderLogLevel(
                BravaTia.Server.Properties.Settings.Default.logger_config_file,
                appenderName,
                appenderOnlyError ? "ERROR" : "ALL"
                );
        }

        private static void UpdateAllAppendersLogLevel(string logConfigPath, string logLevel)
        {
            UpdateAppendersLogLevel(logConfigPath, AllAppenders, logLevel, true);
        }

        private static void UpdateAppenderLogLevel(string logConfigPath, string appenderName, string logLevel)
        {
            UpdateAppendersLogLevel(logConfigPath, new List<string>{ appenderName }, logLevel, false);
        }

        private static void UpdateAppendersLogLevel(string logConfigPath, List<string> appendersNames, string logLevel, bool updateFullLogs)
        {
            XDocument log4NetXml = XDocument.Load(logConfigPath);
            // Loggers are matched by their single appender-ref; a logger with more than one
            // appender-ref makes SingleOrDefault throw.
            IEnumerable<XElement> loggersList = log4NetXml.Descendants("logger").Where(l => appendersNames.Contains(l.Descendants().SingleOrDefault(d => d.Name == "appender-ref")?.Attribute("ref")?.Value));

            var loggers = loggersList.ToList();
            // The root logger follows the server appender and full switches; the file must then
            // contain one root element. The PHP file changes only on full switches.
            if (updateFullLogs || appendersNames.Contains(ServerAppenderName))
            {
                loggers.Add(log4NetXml.Descendants("root").SingleOrDefault());
                if (updateFullLogs)
                {
                    UpdatePhpLoggerConfig(logConfigPath, logLevel);
                }
            }

            // The file is saved only when some level actually changed, so repeating the same level
            // does not rewrite it.
            bool anyChanged = false;
            foreach (XElement logger in loggers)
            {
                bool changed = UpdateLoggerLevel(logger, logLevel);
                anyChanged |= changed;
            }

            if (anyChanged)
            {
                log4NetXml.Save(logConfigPath);
            }
        }

        private static void UpdatePhpLoggerConfig(string logConfigPath, string logLevel)
        {
            var phpConfigPath = Path.GetDirectoryName(logConfigPath) + PhpRelativeConfigFilePath;
            if (File.Exists(phpConfigPath))
            {
                try
                {
                    var phpConfig = XDocument.Load(phpConfigPath);
                    // The single element whose local name ends in "level" is used. No match or
                    // several matches land in the catch, and the file is left unsaved.
                    var levelElement = phpConfig.Descendants().SingleOrDefault(x => x.Name.LocalName.EndsWith("level"));
                    if (UpdateLevelElement(logLevel, levelElement))
                    {
                        phpConfig.Save(phpConfigPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error writing log4php level to: " + phpConfigPath, ex);
                }
            }
        }

        private static bool UpdateLoggerLevel(XElement loggerElement, string logLevel)
        {
            // Each matched logger must have exactly one level descendant, or Single throws.
            XElement levelElement = loggerElement.Descendants().Single(l => l.Name == "level");
            return UpdateLevelElement(logLevel, levelElement);
        }

        private static bool UpdateLevelElement(string logLevel, XElement levelElement)
        {
            // The comparison is case-sensitive, so "all" against "ALL" still counts as a change
            // and is rewritten.
            if (levelElement.Attribute("value").Value != logLevel)
            {
                levelElement.Attribute("value").Value = logLevel;
                return true;
            }

            return false;
        }
    }
    /// <summary>
    /// Marks log output from the current thread with a "Stage" property while an instance is alive,
    /// for use in a using block.
    /// </summary>
    public class LogStageNamer : IDisposable
    {
        private string _stageName;
        public LogStageNamer(string stageName)
        {
            _stageName = stageName;
            // ThreadContext is per thread, so the stage is seen only by logging on the thread that
            // created the instance.
            log4net.ThreadContext.Properties["Stage"] = _stageName;
        }

        public void Dispose()
        {
            // Disposing sets an empty string instead of restoring an outer stage, so nested
            // instances leave no stage once the inner one ends.
            log4net.ThreadContext.Properties["Stage"] = "";
        }
    }
}
