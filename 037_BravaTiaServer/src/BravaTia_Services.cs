/*
 * Runs the server as a Windows service. The constructor first sets up a dedicated startup log
 * file. It then reads the database schema version and the .NET release, loads the log4net
 * configuration, and raises or clears a console alert when the server and database versions
 * differ. OnStart hands the real startup to a separate thread, which sets the SaaS flag, starts
 * the licensing manager and then starts the SeltaNo engine with the licensing result. License
 * problem and change events stop, restart or switch SeltaNo into its erroneous mode, while OnStop
 * and the unhandled-exception handler stop it.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using NHibernate;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Properties;
using BravaTia.Shared;
using SeltaNo.Shared.Mail.Workers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.ServiceProcess;
using System.Threading;
using Exception = System.Exception;

namespace BravaTia.Server
{
    public class BravaTia_Services : ServiceBase
    {
        /// <summary>
        /// File name of the startup log; SetupStartupLogger joins it to the configured startup
        /// logger folder.
        /// </summary>
        internal const string StartupLoggerFile = "BravaTia_Startup_Logger.txt";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BravaTia_Services));
        /// <summary>
        /// Named logger that SetupStartupLogger gives its own rolling file appender; it records
        /// startup, failure and shutdown messages even before the main log4net configuration is
        /// loaded.
        /// </summary>
        public static readonly ILog LoggerServiceStartup = LogManager.GetLogger("BravaTia_ServicesStartUpLogger");
        /// <summary>
        /// Assembly version of the running server, set once in the constructor and also put into
        /// the log4net global context as "Version".
        /// </summary>
        public static string JalderenVer { get; private set; }
        private const string RegistryDotNetVersionPath = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\";
        private const string RegistryDotNetVersionKeyName = "Release";

        /// <summary>
        /// Registry "Release" thresholds paired with the .NET version they indicate, ordered from
        /// highest to lowest; CheckForDotNetVersion returns the first entry whose threshold the
        /// installed value reaches, so new entries must keep this descending order.
        /// </summary>
        private static KeyValuePair<int, string>[] DotNetVersionsKeyValue = new[]
        {
            new KeyValuePair<int, string>(461808, "4.7.2"),
            new KeyValuePair<int, string>(461308, "4.7.1"),
            new KeyValuePair<int, string>(460798, "4.7"),
            new KeyValuePair<int, string>(394802, "4.6.2"),
            new KeyValuePair<int, string>(394254, "4.6.1"),
            new KeyValuePair<int, string>(393295, "4.6"),
            new KeyValuePair<int, string>(379893, "4.5.2"),
            new KeyValuePair<int, string>(378675, "4.5.1"),
            new KeyValuePair<int, string>(378389, "4.5"),
        };

        /// <summary>
        /// Set in the constructor and used by OnStart to log how much time passed between
        /// construction and start.
        /// </summary>
        public static DateTime ServerStartTimeUTC;
        /// <summary>
        /// Main engine instance, created on the startup thread in StartBravaTia; it stays null
        /// until then, which is why OnStop and the handlers check it.
        /// </summary>
        private SeltaNo _seltaNo;
        /// <summary>
        /// Set by the unhandled-exception handler so that a second terminating exception does not
        /// stop SeltaNo again.
        /// </summary>
        private bool _stopping;
        private System.ComponentModel.IContainer components;

        public BravaTia_Services()
        {
            try
            {
                // Runs first so that every later startup step, including the database query and
                // any failure caught below, can be written to the startup log file.
                SetupStartupLogger();
                JalderenVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string dbVersion;
                Exception dbVersionEx;
                // Reads the version before the main log configuration exists; an empty result with
                // a captured exception is reported below, once logging is configured.
                GetDBVersion(out dbVersion, out dbVersionEx);

                LoggerServiceStartup.Info(GetDotNetVersion());
                ServerStartTimeUTC = DateTime.UtcNow;

                String loggingConfigurationFilefullPath = Settings.Default.logger_config_file;

                LoggerServiceStartup.Info($"logger config path:[{loggingConfigurationFilefullPath}]");
                // With no configured path, the main log4net configuration, the global context
                // properties and the version check are all skipped.
                if (loggingConfigurationFilefullPath != null)
                {

                    string osVersion = Tools.OSVersion();
                    // Process-wide log4net properties that layouts in the loaded configuration can
                    // print with each event.
                    GlobalContext.Properties["Version"] = JalderenVer;
                    GlobalContext.Properties["LicenseType"] = string.Empty;
                    GlobalContext.Properties["OsVersion"] = osVersion;
                    GlobalContext.Properties["DBVersion"] = dbVersion;
                    GlobalContext.Properties["DBType"] = SessionProducer.Instance.DBType;
                    GlobalContext.Properties["GCType"] = GCSettings.IsServerGC ? "Server" : "Workstation";

                    LoggerServiceStartup.Info($"jalderenVer:[{JalderenVer}], osVer:[{osVersion}], dbVersion:[{dbVersion}], DBType:[{SessionProducer.Instance.DBType}]");

                    FileInfo loggingConfigurationFile = new FileInfo(loggingConfigurationFilefullPath);
                    // Loads the main logging configuration and reloads it whenever the file
                    // changes.
                    log4net.Config.XmlConfigurator.ConfigureAndWatch(loggingConfigurationFile);

                    //validate that dbVersion is same version as service
                    if (string.IsNullOrWhiteSpace(dbVersion))
                    {
                        // It is sure that something went wrong, lets log this
                        _logger.Error("Failed retrieving DB version", dbVersionEx ?? new Exception());
                    }
                    else if (Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + ".0" != dbVersion)
                    {
                        var consoleAlertRepository = new ConsoleAlertRepository("none");
                        consoleAlertRepository.AddOrUpdateSystemAlert(new ConsoleAlert()
                        {
                            Description = "BravaTia has detected a discrepancy between the installed BravaTia Server version and the BravaTia Database version. \r\n" +
                                          "<br>This discrepancy may have been caused by a failure in the BravaTia Server upgrade process.\r\n" +
                                          "<br>Please address the BravaTia support team for assistance <a href=\"mailto:support@vendor.example\">support@vendor.example</a>",
                            Severity = AlertSeverity.System.ToString(),
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Source = AlertSource.Internal,
                            MessageType = ConsoleAlertMessageType.ServerAndDBVersionsAreNotMatching,
                        });
                        _logger.ErrorFormat("Mismatch between Server {0} and DB {1} versions", JalderenVer, dbVersion);
                    }
                    else
                    {
                        // The versions match, so any earlier mismatch alert from the internal
                        // source is reset.
                        var consoleAlertRepository = new ConsoleAlertRepository("none");
                        consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.ServerAndDBVersionsAreNotMatching, AlertSource.Internal);
                    }
                }

                // Reached only when every step above succeeded; an exception earlier skips both
                // this handler registration and InitializeComponent, which sets the service name.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // Reports the failure to the startup log and to the Windows Application event log;
                // the empty catch below keeps the constructor from throwing even if these writes
                // fail.
                try
                {
                    LoggerServiceStartup.Info($"BravaTia Service Failed to Load: {ex.Message} {ex.StackTrace}");

                    string eventSource = "BravaTia";
                    string sLog = "Application";
                    string message = "BravaTia Service Failed to Load: " + ex.Message + " " + ex.StackTrace;

                    // Creating an event source needs administrative rights; any failure here ends
                    // in the empty catch and is not reported anywhere.
                    if (!EventLog.SourceExists(eventSource))
                    {
                        EventLog.CreateEventSource(eventSource, sLog);
                    }
                    EventLog.WriteEntry(eventSource, message, EventLogEntryType.Error, 234);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Queries the first row of the version table through a session opened for the "none"
        /// customer. It returns an empty string when the session is null, the table is empty or the
        /// query throws, and only in the last case does it set dbVersionEx.
        /// </summary>
        private static void GetDBVersion(out string dbVersion, out Exception dbVersionEx)
        {
            dbVersion = string.Empty;
            dbVersionEx = null;
            LoggerServiceStartup.InfoFormat("Getting DB version");
            try
            {
                using (ISession dbSession = SessionProducer.Instance.OpenSession("none", false, 120, null))
                {
                    if (dbSession != null)
                    {
                        //sample{select VERSION_NAME From JALDEREN_VERSION}
                        IList lst = dbSession.CreateSQLQuery("SELECT VERSION_NAME FROM " + Tables.JALDEREN_VERSION).List();
                        if (lst != null && lst.Count > 0)
                        {
                            dbVersion = lst[0].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggerServiceStartup.Error(e);
                dbVersionEx = e;
            }
        }

        /// <summary>
        /// Walks the descending table and returns the first match. For example, a release value of
        /// 394806 skips 4.7.2 through 4.7, reaches 394802 and yields "4.6.2 or later", while any
        /// value below 378389 falls through to the not-detected text.
        /// </summary>
        private static string CheckForDotNetVersion(int releaseKey)
        {
            foreach (var keyValue in DotNetVersionsKeyValue)
            {
                if (releaseKey >= keyValue.Key) return keyValue.Value + " or later";
            }

            return "No 4.5 or later 4.x version detected";
        }

        /// <summary>
        /// Reads the Release value from the 32-bit view of the local-machine registry; any failure,
        /// including a value that is not an int, is logged and its message is returned as the
        /// result instead of being thrown.
        /// </summary>
        private static string GetDotNetVersion()
        {
            try
            {
                // Only a warning is logged; the registry lookup still runs.
                if (Environment.Version.Major > 4)
                {
                    _logger.WarnFormat("Common language runtime version is {0}. Method GetDotNetVersion may not work properly",
                        Environment.Version);
                }

                using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey
                (RegistryDotNetVersionPath))
                {
                    if (ndpKey != null && ndpKey.GetValue(RegistryDotNetVersionKeyName) != null)
                    {
                        return ".Net Version: " + CheckForDotNetVersion((int)ndpKey.GetValue(RegistryDotNetVersionKeyName));
                    }
                    else
                    {
                        return ".Net Version 4.5 or later 4.x is not detected.";
                    }
                }
            }
            catch (Exception e)
            {
                string errStrMsg = "Error getting current .Net version";
                _logger.Error(errStrMsg, e);
                return errStrMsg;
            }
        }

        /// <summary>
        /// Called for exceptions that no code caught. When the process is terminating, SeltaNo
        /// exists and it is not already being stopped, SeltaNo is stopped before logging.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LoggerServiceStartup.Fatal("Unhandled Exception in BravaTia server.");
            if (_seltaNo != null && e.IsTerminating && _stopping != true)
            {
                _stopping = true;
                _seltaNo.Stop(true, false);
            }
            string term = e.IsTerminating ? "terminating" : "unterminating";
            // Thrown objects need not be Exceptions, so the detail is logged only when they are;
            // otherwise only the banner goes to the main log.
            if (e.ExceptionObject is Exception)
            {
                _logger.Fatal($"******** Unhandled {term} exception occurred ********", (Exception)e.ExceptionObject);
                LoggerServiceStartup.Fatal("Unhandled Exception in BravaTia server.", (Exception)e.ExceptionObject);
            }
            else
            {
                _logger.Fatal($"******** Unhandled {term} exception occurred ********");
            }
        }

        protected override void OnStart(string[] args)
        {
            LoggerServiceStartup.InfoFormat("OnStart");

            // Switches are read only when arguments are given; with none, both flags keep their
            // current values.
            if (args.Length > 0)
            {
                // Either "/nosampling" or "/ns" sets IgnoreLMSampling; matching is exact and
                // case-sensitive.
                LMsSupervisor.IgnoreLMSampling = args.Contains("/nosampling") || args.Contains("/ns");
                LMsSupervisor.DisableUsageHash = args.Contains("/disableUsageHash");;
            } 
            _logger.Info("Service OnStart");

            var ttt = DateTime.UtcNow.Subtract(ServerStartTimeUTC);
            _logger.Debug(String.Format("=====================================Start. time: {0}", ttt.ToString()));

            // Startup runs on its own thread, so OnStart returns without waiting for licensing and
            // SeltaNo.
            var seltaNoThread = new Thread(StartBravaTia) { Name = "SeltaNo Startup Thread" };
            _logger.Debug("Call Start in SeltaNoThread....");
            seltaNoThread.Start();
        }

        /// <summary>
        /// Order matters: SaaS mode is decided before CustomerMapper.Init and copied to the license
        /// file manager and the mail worker. The license event handlers are attached before the
        /// licensing manager starts, so any event raised during Start reaches them.
        /// </summary>
        private void StartBravaTia()
        {
            // Check if SaaS mode or regular mode
            CustomerMapper.SaasMode = !string.IsNullOrWhiteSpace(Settings.Default.saasManager) && Settings.Default.saasManager.Trim() != "";

            LoggerServiceStartup.Info("Create SeltaNo instance");
            _seltaNo = new SeltaNo();
            LoggerServiceStartup.Info("Init CustomerMapper");
            CustomerMapper.Init(null, null, null, null, null);
            LicenseFilesManager.IsSAASMode = CustomerMapper.SaasMode;
            MailWorker.SaasMode = CustomerMapper.SaasMode;
            LoggerServiceStartup.Info("Create BravaTiaLicensingManager");
            BravaTiaLicensingManager instance = BravaTiaLicensingManager.Instance("none");
            instance.OnLicenseProblem += BravaTia_Services_OnLicenseProblem;
            instance.OnLicenseChange += BravaTia_Services_OnLicenseChange;
            // SeltaNo is started even when licensing fails; the result is passed to SeltaNo.Start
            // as its first argument.
            var success = instance.Start();
            if (!success)
            {
                _logger.Error("Licensing failed");
            }

            LoggerServiceStartup.Info("Start SeltaNo");
            _seltaNo.Start(success, true);
            // In SaaS mode each customer's licensing is only checked and logged; an unlicensed
            // customer does not stop startup.
            if (success && CustomerMapper.SaasMode && CustomerMapper.CustomerNames != null)
            {
                foreach (var customerName in CustomerMapper.CustomerNames)
                {
                    var licensingManagerInstance = BravaTiaLicensingManager.Instance(customerName);
                    if (!licensingManagerInstance.IsLicensed)
                    {
                        _logger.Error($"Licensing failed for customer {customerName}");
                    }
                }
            }
        }

        /// <summary>
        /// Acts only outside SaaS mode or for the "none" customer; it stops SeltaNo and then starts
        /// it in its erroneous mode.
        /// </summary>
        private void BravaTia_Services_OnLicenseProblem(object sender, string message, string customerName)
        {
            if (!CustomerMapper.SaasMode || customerName == "none")
            {
                _logger.ErrorFormat("BravaTia Service Got License Problem Event: {0}", message);
                LoggerServiceStartup.ErrorFormat("BravaTia Service Got License Problem Event: {0}", message);
                _seltaNo.Stop(false, true);
                if (_seltaNo != null)
                {
                    _seltaNo.StartErroneous();
                }
            }
        }

        /// <summary>
        /// Acts only outside SaaS mode or for the "none" customer. It restarts SeltaNo only for the
        /// three messages listed below, passing whether that customer's license is now valid; other
        /// changes are only logged.
        /// </summary>
        private void BravaTia_Services_OnLicenseChange(object sender, string message, string customerName)
        {
            if (!CustomerMapper.SaasMode || customerName == "none")
            {
                _logger.Info($"BravaTia Service Got License Change Event: {message}");
                if (message == BravaTiaLicensingManager.DowngradeTrialToLiveMonitoring ||
                    message == BravaTiaLicensingManager.UpgradeLightToTrial ||
                    message == BravaTiaLicensingManager.DowngradeToLightOrLiveMonitoring)
                {
                    if (_seltaNo != null)
                    {
                        _logger.Info("Restarting BravaTia Server");
                        _seltaNo.Stop(false, true);
                        _seltaNo.Start(BravaTiaLicensingManager.Instance(customerName).IsLicensed, false);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same Stop arguments as the unhandled-exception handler, then records the stop
        /// in the startup log.
        /// </summary>
        protected override void OnStop()
        {
            _logger.Debug("Stopping Service");
            if (_seltaNo != null)
                _seltaNo.Stop(true, false);
            LoggerServiceStartup.Info("---------------------------BravaTia server stopped.");
        }

        /// <summary>
        /// Lets Program's console debug mode call the protected OnStart and OnStop.
        /// </summary>
        internal void Start(String[] args)
        {
            OnStart(args);
        }

        internal void StopConsole()
        {
            OnStop();
        }

        /// <summary>
        /// Adds a size-rolling file appender to the startup logger only and turns off additivity,
        /// so startup messages go to that file and not to the root logger's appenders.
        /// </summary>
        private void SetupStartupLogger()
        {
            Hierarchy h = (Hierarchy)LogManager.GetRepository();
            PatternLayout patternLayoutCS = new PatternLayout
            {
                ConversionPattern = "%date [%thread] %-5level %logger - %message%newline"
            };
            patternLayoutCS.ActivateOptions();

            // header
            patternLayoutCS.Header = String.Format("------------------Start logging at UTC :{0}--------------------------------------------", DateTime.UtcNow);
            patternLayoutCS.Footer = "------------------End logging ----------------------------------------------------------------------";

            // Overwrites the file on each start; past 1GB it rolls, keeping up to five older files
            // under a fixed name.
            RollingFileAppender infoRollingFileAppender = new RollingFileAppender
            {
                AppendToFile = false,
                File = Path.Combine(Settings.Default.startup_logger_folder, StartupLoggerFile),
                Layout = patternLayoutCS,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "1GB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true
            };

            // The appender's settings take effect only after ActivateOptions.
            infoRollingFileAppender.ActivateOptions();

            ((Logger)LoggerServiceStartup.Logger).AddAppender(infoRollingFileAppender);
            ((Logger)LoggerServiceStartup.Logger).Additivity = false;
            ((Logger)LoggerServiceStartup.Logger).Level = Level.All;

            // No hibernate logs to this log
            ((Logger)LogManager.GetLogger("NHibernate").Logger).Level = Level.Error;
            ((Logger)LogManager.GetLogger("NHibernate.SQL").Logger).Level = Level.Error;

            // Marks the repository as configured so log4net writes events before any XML
            // configuration is loaded.
            h.Configured = true;

            LoggerServiceStartup.Info("------------------------Starting Bravatia Server-------------------------");
        }

        /// <summary>
        /// Also disposes the container created in InitializeComponent, when it exists.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name under which the service is registered and run.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "BravaTia Server";
        }
    }
}
