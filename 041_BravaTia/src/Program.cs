/*
 * Entry point of the database upgrade tool. It configures log4net in code with a console appender
 * and a rolling file appender. It then reads the command line, either in the named "-name value"
 * form or in one of two older positional forms. Parsing sets Program.seltaNoVersion, the target
 * version that the database classes compare script versions against, and the parsed settings are
 * passed to StartUIDecider. Main returns 0 on success and 1 on any exception.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BravaTia
{
    static class Program
    {
        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Upper bound for upgrade scripts, set only by Parse or TryParseOldWay. Argument parsing
        /// must therefore finish before any scripts run.
        /// </summary>
        public static Version seltaNoVersion;
        public static Version UpdatedVersion { get; set; }
        public static bool NoUpgradeNeeded { get; set; }

        /// <summary>
        /// Logged when help is requested, and appended to the exception message when no parameters
        /// could be read.
        /// </summary>
        const string HelpMessage = "console parameters:"+
            "\r\n bravatiaBin: bin directory of bravatia server" +
            "\r\n skipUi:skip ui and run in console" +
            "\r\n version:upgrade to version (optional)" +
            "\r\n connection: connection string to database (optional)" +
            "\r\n help,?: show help (optional:))" +
            "\r\n example of usage: -bravatiaBin \"C:\\Program Files(x86)\\BravaTia\\BravaTia Server\\bin\\\" -skipui " +
            "true -version 3.1.0.30 -connection \"Server=localhost;Port=3306; Database=olmdb;User Id=root;Password=123456; default command timeout=480\"";
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main()
        {
            // Starts true so the log window also opens when the failure happens before the
            // parameters, which may turn it off, have been read.
            var showLogWindow = true;
            try
            {
                Log4netInit();
                _logger.DebugFormat("************************************************************  Start running AllDBUpgrade process....  ************************************************************");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The first element is the executable path. This is why the positional parser
                // reads its values from index 1.
                var commandsUsed = Environment.GetCommandLineArgs();
                _logger.DebugFormat("Command line arguments:... {0}", string.Join(", ", commandsUsed
                    .Select(v => v.ToString())));
                var filterMonitorConfiguration = Parse(commandsUsed, _logger);
                // Null means help was requested or neither argument format matched. Both cases end
                // in the catch below with exit code 1.
                if (filterMonitorConfiguration == null)
                {
                    MessageBox.Show("AllDBUpgrade failed: Could not obtain run time parameters. Please contact support@vendor.example for assistance.");
                    throw new Exception("AllDBUpgrade process stopped." + HelpMessage);
                }

                showLogWindow = filterMonitorConfiguration.ShowLogWindows;
                var starter = new StartUIDecider();
                starter.Decider(filterMonitorConfiguration.SkipUi, filterMonitorConfiguration.ServerFileConfiguration,
                    filterMonitorConfiguration.BinLocation, filterMonitorConfiguration.ConnectionString, 
                    filterMonitorConfiguration.DatabaseType);

                return 0;
            }
            catch (Exception ex)
            {
                _logger.Error("Reading received parameters failed. Stopping upgrade process", ex);
                if (ex.InnerException != null)
                    _logger.ErrorFormat("Reason: {0}", ex.InnerException);
                if(showLogWindow)
                    Tools.OpenLogWindow();
                return 1;
            }


        }


        /// <summary>
        /// Reads named "-name value" arguments. If bravatiaBin or a valid boolean skipUi is
        /// missing, it falls back to the older positional formats. It also sets the global target
        /// version.
        /// </summary>
        private static ApplicationParameter Parse(string[] args, ILog log)
        {
            Arguments arguments = new Arguments(args);
            if (arguments.IsFlag("help") || arguments.IsFlag("?"))
            {
                log.Info(HelpMessage);
                return null;
            }

            var bravatiaBin = arguments.GetValue("bravatiaBin");
            var skipUi = arguments.GetBoolValue("skipUi");
            var version = arguments.GetValue("version");
            var connectionString = arguments.GetValue("connection");
            var dbtype = arguments.GetValue("dbtype");
            // A missing or non-boolean showLogWindow value defaults to true.
            var showLogWindows = arguments.GetBoolValue("showLogWindow") ?? true;

            //if parameters are null, using old method
            if (string.IsNullOrEmpty(bravatiaBin) || skipUi == null)
            {
                // For example, "tool.exe C:\bin true" has no "-" names, so bravatiaBin is missing
                // and the positional parser takes over.
                return TryParseOldWay(args, log);
            }

            var res = new ApplicationParameter(bravatiaBin, (bool)skipUi, version, connectionString, dbtype, showLogWindows);

            // An explicit version wins; otherwise it is read from the bin folder through
            // Tools.GetSeltaNoVersion. new Version throws on text that is not two to four
            // dot-separated numbers.
            seltaNoVersion = (!String.IsNullOrEmpty(res.Version)) ? new Version(res.Version) : Tools.GetSeltaNoVersion(res.BinLocation);
            //for version 3.4 and up, all folders are equal to what was before 3.4, except the revision, which refers to hotfix relase
            seltaNoVersion = VersionComparer.ReleaseVersion(seltaNoVersion);
            log.DebugFormat("Server file configuration location: {0}", res.ServerFileConfiguration);
            log.DebugFormat("Installation server version: {0}", seltaNoVersion);
            log.DebugFormat("The parameter skipUi is: {0}", res.SkipUi);
            return res;

        }

        /// <summary>
        /// Accepts two layouts. Three elements, [exe, bin, skipUi], read the version from the bin
        /// folder. Four elements, [exe, bin, skipUi, version], take it from the last one, as in
        /// tool.exe C:\bin true 3.1.0.30. Any other count returns null. Convert.ToBoolean throws
        /// unless the text is "true" or "false", in any letter case. Both layouts leave the
        /// connection string empty and the database type null.
        /// </summary>
        private static ApplicationParameter TryParseOldWay(string[] args, ILog log)
        {
            if (args.Length == 3) // this is the very first version sent to customers, before version parameter was introduced.
            {
                var bravatiaBin = args[1];
                // Only logged here; ApplicationParameter derives the same path itself.
                var JALDERENConfigFile = Path.Combine(bravatiaBin, "SeltaNo.exe.config");
                log.DebugFormat("Server file configuration location: {0}", JALDERENConfigFile);
                seltaNoVersion = Tools.GetSeltaNoVersion(bravatiaBin);
                //for version 3.4 and up, all folders are equal to what was before 3.4, except the revision, which refers to hotfix relase
                seltaNoVersion = VersionComparer.ReleaseVersion(seltaNoVersion);
                log.DebugFormat("Installation server version: {0}", seltaNoVersion);
                var skipUi = Convert.ToBoolean(args[2]);
                log.DebugFormat("The parameter skipUi is: {0}", skipUi);
                return new ApplicationParameter(bravatiaBin, skipUi, "", "");
            }
            else if (args.Length == 4) // from version 3.1.0.26 -version is sent so we can upgrade explicitly to specific version
            {
                var bravatiaBin = args[1];
                var JALDERENConfigFile = Path.Combine(bravatiaBin, "SeltaNo.exe.config");
                log.DebugFormat("Server file configuration location: {0}", JALDERENConfigFile);
                seltaNoVersion = new Version(args[3]);
                //for version 3.4 and up, all folders are equal to what was before 3.4, except the revision, which refers to hotfix relase
                seltaNoVersion = VersionComparer.ReleaseVersion(seltaNoVersion);
                log.DebugFormat("Installation server version: {0}", seltaNoVersion);
                var skipUi = Convert.ToBoolean(args[2]);
                log.DebugFormat("The parameter skipUi is: {0}", skipUi);
                return new ApplicationParameter(bravatiaBin, skipUi, args[3], "");

            }
            return null;
        }
        /// <summary>
        /// Both appenders go on the root logger, and the NHibernate loggers are set to Error so
        /// only their errors are written. Setting Configured marks the repository as configured
        /// without a config file.
        /// </summary>
        private static void Log4netInit()
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            var root = hierarchy.Root;
            root.AddAppender(GetConsoleAppender());
            root.AddAppender(GetFileAppender());
            ((Logger)LogManager.GetLogger("NHibernate").Logger).Level = log4net.Core.Level.Error;
            ((Logger)LogManager.GetLogger("NHibernate.SQL").Logger).Level = log4net.Core.Level.Error;
            root.Repository.Configured = true;
        }
        /// <summary>
        /// Writes AllDBUpgrade.log under the common application data folder. A new file starts at
        /// 10 MB, and up to 10 older files are kept. StaticLogFileName keeps the active file's name
        /// fixed while backups are renamed.
        /// </summary>
        private static FileAppender GetFileAppender()
        {
            var appender = new RollingFileAppender
            {
                Name = "File",
                AppendToFile = true,
                File = Path.Combine(Application.CommonAppDataPath, "AllDBUpgrade.log"),
                Layout = new PatternLayout("%5level %date{dd-MM-yyyy HH:mm:ss,fff} [%2thread] (%logger{1}:%line) %message %n"),
                Threshold = Level.All,

                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,          // 10 log files backup
                MaximumFileSize = "10MB",          // max size of each file 10 MB
                StaticLogFileName = true
            };

            // The appender's settings take effect only after ActivateOptions.
            appender.ActivateOptions();
            return appender;
        }

        private static ConsoleAppender GetConsoleAppender()
        {
            var appender = new ConsoleAppender()
            {
                Name = "ConsoleAppender",
                Layout = new PatternLayout("%5level %date{dd-MM-yyyy HH:mm:ss,fff} [%2thread] (%logger{1}:%line) %message %n"),
                Threshold = Level.All
            };
            appender.ActivateOptions();
            return appender;
        }




        #region private class
        /// <summary>
        /// Turns every token that begins with "-" into a name whose value is the next token, or ""
        /// when it is the last token. The next token is taken even when it is itself a name. So
        /// "-skipUi -version 3.1" gives skipUi the value "-version", which is not a boolean and so
        /// counts as missing, while version still reads 3.1. Names are case-insensitive, and a
        /// repeated name makes Dictionary.Add throw ArgumentException.
        /// </summary>
        private class Arguments
        {

            private const string ArgumentNamePrefix = @"-";
            private readonly Dictionary<string, string> _values =
                new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);


            public Arguments(string[] arguments)
            {
                if (arguments == null)
                {
                    throw new ArgumentNullException("arguments");
                }

                for (int i = 0; i < arguments.Length; i++)
                {

                    if (arguments[i].StartsWith(ArgumentNamePrefix))
                    {
                        string argumentName = arguments[i];

                        var propertyName = (argumentName.Substring(ArgumentNamePrefix.Length,
                            argumentName.Length - ArgumentNamePrefix.Length) ?? "").ToLower();

                        _values.Add(propertyName, arguments.ElementAtOrDefault(i + 1) ?? "");

                    }
                }
            }
            /// <summary>
            /// Returns null both when the name is absent and when its value is not "true" or
            /// "false". Parse treats both cases as missing.
            /// </summary>
            public bool? GetBoolValue(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }
                string value;
                if (_values.TryGetValue(name, out value))
                {
                    bool res;
                    if (!Boolean.TryParse(value, out res))
                        return null;
                    return res;
                }
                return null;
            }

            /// <summary>
            /// True whenever the name was given, whatever value follows it.
            /// </summary>
            public bool IsFlag(string name)
            {
                return _values.TryGetValue(name, out string value);
            }

            /// <summary>
            /// Returns null for a missing name, and "" for a name given as the last token.
            /// </summary>
            public string GetValue(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }

                string value;

                _values.TryGetValue(name, out value);

                return value;
            }
        }
        /// <summary>
        /// Holds the parsed settings, which cannot be changed after construction.
        /// ServerFileConfiguration is always SeltaNo.exe.config inside BinLocation, so Path.Combine
        /// throws if BinLocation is null.
        /// </summary>
        private class ApplicationParameter
        {
            public ApplicationParameter(string binLocation, bool skipUi, string version,string connectionString,string databaseType =null, bool showLogWindow = true)
            {
                this.BinLocation = binLocation;
                this.SkipUi = skipUi;
                this.Version = version;
                this.ConnectionString = connectionString;
                this.DatabaseType = databaseType;
                this.ServerFileConfiguration = Path.Combine(this.BinLocation, "SeltaNo.exe.config");
                this.ShowLogWindows = showLogWindow;
            }

            public string BinLocation { get; private set; }

            public string ServerFileConfiguration { get; private set; }

            public bool SkipUi { get; private set; }

            public string Version { get; private set; }

            public string ConnectionString { get; private set; }

            public string DatabaseType { get; private set; }

            public bool ShowLogWindows { get; private set; }
        #endregion
        }
    }
}
