/*
 * Backs an installer bootstrapper's user interface: it exposes the engine's string variables as
 * typed properties, reacts to the engine's detect, plan, apply, error and shutdown events, checks
 * the registration details a user types in, and reads license and configuration files left by an
 * existing server installation. Application must be assigned before Initialize runs, because
 * Initialize subscribes the engine event handlers and parses the command line, and Command, Engine
 * and every engine-variable property go through Application. In passive or silent runs, control
 * moves from OnDetectComplete to PlanAction, then OnPlanComplete calls Engine.Apply, and
 * OnApplyComplete settles the final InstallState. The registration fields also feed a
 * pipe-delimited payload that is Base64-encoded and appended to the license request URL, or copied
 * to the clipboard.
 */
using Microsoft.Win32;
using OnlineLicenseGeneratorConsumer;
using OnlineLicenseGeneratorConsumer.RequestController;
using OnlineLicenseGeneratorConsumer.Utilities;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.LicGenApi;
using Server.Installer.Bootstrapper.LicenseManagement;
using Server.Installer.Bootstrapper.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Server.Installer.Bootstrapper
{
    using LicenseInfo = Server.Installer.Bootstrapper.LicenseManagement.LicenseInfo;

    /// <summary>
    /// View-model over the bootstrapper engine; PropertyNotifyBase supplies OnPropertyChanged,
    /// which the registration setters raise only after their input passes validation.
    /// </summary>
    public class Model : PropertyNotifyBase
    {
        /// <summary>
        /// Static, so every Model instance reads and writes this one InstallState. It starts at
        /// Initializing and stays there until a detected package matches ProductId. Initialize
        /// registers each instance with it through AddOwner.
        /// </summary>
        public static SharedProperty<InstallState> InstallStateProperty = new SharedProperty<InstallState>("InstallState", InstallState.Initializing);

        /// <summary>
        /// Backing fields for the registration details; the public setters store trimmed text, and
        /// IsValidOnlineMode validates these stored values directly.
        /// </summary>
        private string _companyName;
        private string _phoneNumber;
        private string _firstName;
        private string _lastName;
        private string _email;
        private bool _isUserLicenseFileValid;
        /// <summary>
        /// Cache for InstallationPlanByLicense; once it holds a non-empty string, the getter
        /// returns it without touching the disk again.
        /// </summary>
        private string _installationPlanByLicense;

        private Task _emailValidationTask;

        private CancellationTokenSource _activationTaskCancellationTokenSource;
        private CancellationToken _activationTaskCancellationToken;

        /// <summary>
        /// Filled by OnDetectPackageComplete and OnDetectRelatedBundle as the engine reports them;
        /// the public properties hand out ToArray copies, so callers cannot change these lists.
        /// </summary>
        private readonly List<string> _detectedPackages = new List<string>();
        private readonly List<RelatedBundle> _relatedBundles = new List<RelatedBundle>();

        /// <summary>
        /// The URL builder and request executor are created first because LicenseConsumer takes
        /// both; the same builder instance is later switched by ParseCommandLineArgs and read by
        /// GenerateClientUrl, so one command-line choice reaches both paths.
        /// </summary>
        public Model()
        {
            this.LicGenApiUrlBuilder = new InstallerLicGenApiUrlBuilder();
            this.RequestExecutor = new RequestExecutor();
            this.LicenseConsumer = new LicenseConsumer(this.LicGenApiUrlBuilder, this.RequestExecutor);
        }

        public InstallerLicGenApiUrlBuilder LicGenApiUrlBuilder { get; private set; }
        public IRequestExecutor RequestExecutor { get; private set; }
        public ILicenseConsumer LicenseConsumer { get; private set; }

        /// <summary>
        /// Instance view of the static shared property, so a change made through any Model instance
        /// is seen by all of them.
        /// </summary>
        public InstallState InstallState
        {
            get => InstallStateProperty.Value;
            set => InstallStateProperty.Value = value;
        }

        /// <summary>
        /// Must be set before any engine-backed member is used; Command, Engine, InstallProperties
        /// and the variable properties all dereference it.
        /// </summary>
        public Application Application { get; internal set; }

        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Command Command => this.Application.Command;

        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine Engine => this.Application.Engine;

        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Engine.Variables<string> InstallProperties => this.Engine.StringVariables;

        /// <summary>
        /// Set only by PlanAction; OnApplyComplete reads it to decide whether install or uninstall
        /// restart handling applies.
        /// </summary>
        public Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction LaunchAction { get; private set; }

        /// <summary>
        /// GetProductIdByBundleTag ignores its argument, so this is a fixed package id;
        /// OnDetectPackageComplete compares each detected package against it with an ordinal
        /// comparison.
        /// </summary>
        public string ProductId => this.GetProductIdByBundleTag(this.BundleTag);

        public string ProductName => this.Engine.StringVariables["WixBundleName"];

        /// <summary>
        /// Parsed on every read; new Version throws if the WixBundleVersion variable is not a
        /// dotted version string.
        /// </summary>
        public Version Version => new Version(this.Engine.StringVariables["WixBundleVersion"]);

        /// <summary>
        /// Overwritten by each DetectRelatedBundle event, so after detection it holds the version
        /// of the last related bundle reported.
        /// </summary>
        public Version RelatedBundleVersion { get; set; }

        public string BundleTag => this.Engine.StringVariables["WixBundleTag"];

        public string[] DetectedPackages => this._detectedPackages.ToArray();

        public RelatedBundle[] RelatedBundles => this._relatedBundles.ToArray();

        /// <summary>
        /// Returns null when the InstallFolder variable is undefined; otherwise the stored text is
        /// passed through ResolveVariables on each read, so bracketed variable references in it are
        /// expanded.
        /// </summary>
        public string InstallDirectory
        {
            get => this.Engine.StringVariables.Contains("InstallFolder") ? this.ResolveVariables(this.Engine.StringVariables["InstallFolder"]) : null;

            set
            {
                // Only drive-rooted absolute paths pass IsValidPath, e.g. "D:\Apps\Server" is
                // accepted while "Apps\Server" and "D:" throw. A null value makes Regex.IsMatch
                // throw ArgumentNullException before the message below.
                if (!IsValidPath(value))
                {
                    throw new ApplicationException("The specified path is invalid.");
                }

                // Stores the raw value; expansion of any [Name] references happens later in the
                // getter, not here.
                this.Engine.StringVariables["InstallFolder"] = value;
            }
        }

        public string ServiceAccountName
        {
            get => this.Engine.StringVariables.Contains("ServiceAccountName") ? this.ResolveVariables(this.Engine.StringVariables["ServiceAccountName"]) : null;

            set
            {
                this.Engine.StringVariables["ServiceAccountName"] = value;
            }
        }

        /// <summary>
        /// Kept in an engine string variable like the other settings and resolved on read, so
        /// password text containing a bracketed name of an existing engine variable comes back with
        /// that part substituted.
        /// </summary>
        public string ServiceAccountPassword
        {
            get => this.Engine.StringVariables.Contains("ServiceAccountPassword") ? this.ResolveVariables(this.Engine.StringVariables["ServiceAccountPassword"]) : null;

            set
            {
                this.Engine.StringVariables["ServiceAccountPassword"] = value;
            }
        }

        /// <summary>
        /// Null when the engine has no PreviousInstallFolder variable; Initialize uses a non-empty
        /// value here as the default install directory.
        /// </summary>
        public string PreviousInstallDirectory => this.Engine.StringVariables.Contains("PreviousInstallFolder") ? this.ResolveVariables(this.Engine.StringVariables["PreviousInstallFolder"]) : null;

        /// <summary>
        /// Raw installation plan from the InstallationPlanType variable; InstallationPlanByLicense
        /// falls back to it, and the license payload sends it as configurationName.
        /// </summary>
        public string InstallationPlan => this.Engine.StringVariables.Contains("InstallationPlanType") ? this.ResolveVariables(this.Engine.StringVariables["InstallationPlanType"]) : null;

        /// <summary>
        /// Looks for the server executable under bin in the current install directory, then under
        /// bin in the previous one. Path.Combine throws if InstallDirectory is null, so the
        /// InstallFolder variable must exist before this is read.
        /// </summary>
        public string ServerExecutablePath
        {
            get
            {
                // first trying the new install location
                var newLocation = Path.Combine(this.InstallDirectory, "bin");
                newLocation = Path.Combine(newLocation, "SeltaNo.exe");

                if (File.Exists(newLocation))
                {
                    return newLocation;
                }

                // if not exists, trying the previous install location
                if (string.IsNullOrEmpty(this.PreviousInstallDirectory))
                {
                    // Returns an empty string rather than null when nothing is found, so callers
                    // should test with string.IsNullOrEmpty.
                    return string.Empty;
                }

                var previousLocation = Path.Combine(this.PreviousInstallDirectory, "bin");
                previousLocation = Path.Combine(previousLocation, "SeltaNo.exe");

                if (File.Exists(previousLocation))
                {
                    return previousLocation;
                }

                return string.Empty;
            }
        }
        /// <summary>
        /// Directory of the running process's main module, which can differ from PayloadDirectory
        /// when this assembly is loaded from a separate folder.
        /// </summary>
        public string SourceDirectory => Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        /// <summary>
        /// Directory of the assembly holding this class, taken from its Location.
        /// </summary>
        public string PayloadDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public bool RestartRequired { get; set; }

        /// <summary>
        /// True while work is under way: Configuring, Applying, or ApplyingCancel after the user
        /// confirmed a cancel during apply.
        /// </summary>
        public bool InProgressState
        {
            get
            {
                return InstallState == InstallState.Configuring || InstallState == InstallState.Applying || InstallState == InstallState.ApplyingCancel;
            }
        }

        public string CompanyName
        {
            get => this._companyName;

            set
            {
                // The trimmed value is stored first, then validation runs on the value as passed
                // in; on failure an ApplicationException carries the validation message and no
                // change notification is raised, although the field already holds the new text.
                this._companyName = value?.Trim();

                var error = ValidateCompanyName(value);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApplicationException(error);
                }

                this.OnPropertyChanged("CompanyName");
            }
        }

        public string PhoneNumber
        {
            get => this._phoneNumber;

            set
            {
                // Same store-then-validate order as CompanyName; an empty or null phone number
                // passes validation because the field is optional.
                this._phoneNumber = value?.Trim();

                var error = ValidatePhoneNumber(value);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApplicationException(error);
                }

                this.OnPropertyChanged("PhoneNumber");
            }
        }

        public string FirstName
        {
            get => this._firstName;

            set
            {
                // Same store-then-validate order as CompanyName, using the first-name rules.
                this._firstName = value?.Trim();

                var error = ValidateFirstName(value);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApplicationException(error);
                }

                this.OnPropertyChanged("FirstName");
            }
        }

        public string LastName
        {
            get => this._lastName;

            set
            {
                // Same store-then-validate order as CompanyName, using the last-name rules.
                this._lastName = value?.Trim();

                var error = ValidateLastName(value);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApplicationException(error);
                }

                this.OnPropertyChanged("LastName");
            }
        }

        public string Email
        {
            get => this._email;

            set
            {
                // Same store-then-validate order as CompanyName, using the email rules.
                this._email = value?.Trim();

                var error = ValidateEmail(value);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApplicationException(error);
                }

                this.OnPropertyChanged("Email");
            }
        }

        public bool IsMarketingEmail { get; set; }

        public bool IsUserLicenseFileValid
        {
            get => this._isUserLicenseFileValid;

            set
            {
                // Change notification is raised on every assignment, even when the value is
                // unchanged.
                this._isUserLicenseFileValid = value;
                OnPropertyChanged(nameof(this.IsUserLicenseFileValid));
            }
        }

        /// <summary>
        /// Builds the database file path under a DB folder of the install directory, e.g. "C:\Srv"
        /// gives "C:\Srv\DB\" followed by the file name; it does not check that the file exists.
        /// </summary>
        public string DbText => Path.Combine(Path.Combine(this.InstallDirectory, "DB"), "BRAVATIA_DB.FDB");

        /// <summary>
        /// Reads the db_type setting from the server executable's .config file, preferring the
        /// current install directory and falling back to the previous one. Each read opens and
        /// parses the file again, so repeated UI bindings cost file I/O.
        /// </summary>
        public string DatabaseType
        {
            get
            {
                // first trying the new install location
                var newLocation = Path.Combine(this.InstallDirectory, "bin");
                newLocation = Path.Combine(newLocation, "SeltaNo.exe.config");

                if (!File.Exists(newLocation))
                {
                    // if not exists, trying the previous install location
                    if (string.IsNullOrEmpty(this.PreviousInstallDirectory))
                    {
                        return string.Empty;
                    }

                    var previousLocation = Path.Combine(this.PreviousInstallDirectory, "bin");
                    previousLocation = Path.Combine(previousLocation, "SeltaNo.exe.config");

                    if (!File.Exists(previousLocation))
                    {
                        return string.Empty;
                    }

                    // From here on newLocation points at whichever config file was found, so the
                    // rest of the getter reads one file regardless of the branch taken.
                    newLocation = previousLocation;
                }

                // Mapping the file lets ConfigurationManager open a config file that does not
                // belong to the running executable.
                var configFileMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = newLocation
                };

                if (configFileMap == null)
                {
                    return string.Empty;
                }

                var config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                if (newLocation == null)
                {
                    return string.Empty;
                }

                // Settings written through the settings designer live in the applicationSettings
                // section group; a missing group means no settings to read.
                var appSettings = config.GetSectionGroup("applicationSettings");

                if (appSettings == null)
                {
                    return string.Empty;
                }

                // The cast throws InvalidCastException if the named section exists but is not a
                // ClientSettingsSection.
                var settings = (ClientSettingsSection)appSettings.Sections.Get("BravaTia.Server.Properties.Settings");

                if (settings == null)
                {
                    return string.Empty;
                }

                var dbType = settings.Settings.Get("db_type");

                if (dbType == null)
                {
                    return string.Empty;
                }

                // The setting's serialized XML inner text is the stored value; the result is null,
                // not empty, when the setting has no Value.
                return dbType.Value?.ValueXml.InnerText;
            }
        }

        /// <summary>
        /// Derives the database server name from the same config file and settings section as
        /// DatabaseType, choosing which setting to read by the db_type value.
        /// </summary>
        public string ServerName
        {
            get
            {
                // first trying the new install location
                var newLocation = Path.Combine(this.InstallDirectory, "bin");
                newLocation = Path.Combine(newLocation, "SeltaNo.exe.config");

                if (!File.Exists(newLocation))
                {
                    // if not exists, trying the previous install location
                    if (string.IsNullOrEmpty(this.PreviousInstallDirectory))
                    {
                        return string.Empty;
                    }

                    var previousLocation = Path.Combine(this.PreviousInstallDirectory, "bin");
                    previousLocation = Path.Combine(previousLocation, "SeltaNo.exe.config");

                    if (!File.Exists(previousLocation))
                    {
                        return string.Empty;
                    }

                    newLocation = previousLocation;
                }

                var configFileMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = newLocation
                };

                if (configFileMap == null)
                {
                    return string.Empty;
                }

                var config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                if (newLocation == null)
                {
                    return string.Empty;
                }

                var appSettings = config.GetSectionGroup("applicationSettings");

                if (appSettings == null)
                {
                    return string.Empty;
                }

                var settings = (ClientSettingsSection)appSettings.Sections.Get("BravaTia.Server.Properties.Settings");

                if (settings == null)
                {
                    return string.Empty;
                }

                var dbType = settings.Settings.Get("db_type");

                if (dbType == null)
                {
                    return string.Empty;
                }

                var dbTypeValue = dbType.Value?.ValueXml.InnerText;

                if (string.IsNullOrEmpty(dbTypeValue))
                {
                    return string.Empty;
                }

                // Matching is case-sensitive; any db_type not listed falls to default and yields
                // an empty string.
                switch (dbTypeValue)
                {
                    case "Firebird":
                        // For this database type no setting is read; the local machine name is
                        // returned.
                        return Environment.MachineName;

                    // The three SQL Server kinds share one lookup that takes the first non-empty
                    // of sqlserveruser_server, sqlserverwin_data_source and
                    // sqlexpress_data_source. For example, with db_type "SqlServer_WinAuth", a
                    // blank sqlserveruser_server and sqlserverwin_data_source "DBHOST\INST", the
                    // result is "DBHOST\INST".
                    case "SQLEXPRESS":
                    case "SqlServer_WinAuth":
                    case "SqlServer_SQLServerAuth":
                        {
                            var sqlServerUserServer = settings.Settings.Get("sqlserveruser_server");
                            if (sqlServerUserServer != null)
                            {
                                var serverName = sqlServerUserServer.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(serverName))
                                {
                                    return serverName;
                                }
                            }

                            var sqlServerwinDataSource = settings.Settings.Get("sqlserverwin_data_source");
                            if (sqlServerwinDataSource != null)
                            {
                                var serverName = sqlServerwinDataSource.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(serverName))
                                {
                                    return serverName;
                                }
                            }

                            var sqlServerExpressDataSource = settings.Settings.Get("sqlexpress_data_source");
                            if (sqlServerExpressDataSource != null)
                            {
                                var serverName = sqlServerExpressDataSource.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(serverName))
                                {
                                    return serverName;
                                }
                            }

                            // Reached only when all three settings are missing or blank; the break
                            // leads to the empty-string return after the switch.
                            break;
                        }

                    case "MySql":
                        {
                            // For MySql the server name is taken from the setting keyed
                            // mysql_database.
                            var mysqlDatabase = settings.Settings.Get("mysql_database");
                            if (mysqlDatabase != null)
                            {
                                var serverName = mysqlDatabase.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(serverName))
                                {
                                    return serverName;
                                }
                            }

                            break;
                        }

                    case "Oracle":
                        {
                            // For Oracle the server name is taken from the oracle_server setting.
                            var oracleServer = settings.Settings.Get("oracle_server");
                            if (oracleServer != null)
                            {
                                var serverName = oracleServer.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(serverName))
                                {
                                    return serverName;
                                }
                            }

                            break;
                        }

                    default:
                        return string.Empty;
                }

                // Reached when a known database type had no usable setting.
                return string.Empty;
            }
        }

        /// <summary>
        /// Derives the database name from the same config file and db_type value as ServerName, but
        /// reads a different setting per type.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                // first trying the new install location
                var newLocation = Path.Combine(this.InstallDirectory, "bin");
                newLocation = Path.Combine(newLocation, "SeltaNo.exe.config");

                if (!File.Exists(newLocation))
                {
                    // if not exists, trying the previous install location
                    if (string.IsNullOrEmpty(this.PreviousInstallDirectory))
                    {
                        return string.Empty;
                    }

                    var previousLocation = Path.Combine(this.PreviousInstallDirectory, "bin");
                    previousLocation = Path.Combine(previousLocation, "SeltaNo.exe.config");

                    if (!File.Exists(previousLocation))
                    {
                        return string.Empty;
                    }

                    newLocation = previousLocation;
                }

                var configFileMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = newLocation
                };

                if (configFileMap == null)
                {
                    return string.Empty;
                }

                var config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                if (newLocation == null)
                {
                    return string.Empty;
                }

                var appSettings = config.GetSectionGroup("applicationSettings");

                if (appSettings == null)
                {
                    return string.Empty;
                }

                var settings = (ClientSettingsSection)appSettings.Sections.Get("BravaTia.Server.Properties.Settings");

                if (settings == null)
                {
                    return string.Empty;
                }

                var dbType = settings.Settings.Get("db_type");

                if (dbType == null)
                {
                    return string.Empty;
                }

                var dbTypeValue = dbType.Value?.ValueXml.InnerText;

                if (string.IsNullOrEmpty(dbTypeValue))
                {
                    return string.Empty;
                }

                switch (dbTypeValue)
                {
                    case "Firebird":
                        {
                            // Firebird uses the firebird_database setting, trimmed.
                            var firebirdDatabase = settings.Settings.Get("firebird_database");
                            if (firebirdDatabase != null)
                            {
                                var firebirdDatabaseValue = firebirdDatabase.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(firebirdDatabaseValue))
                                {
                                    return firebirdDatabaseValue;
                                }
                            }

                            break;
                        }

                    case "SQLEXPRESS":
                    case "SqlServer_WinAuth":
                    case "SqlServer_SQLServerAuth":
                        {
                            // The first non-empty of sqlserveruser_init_catalog,
                            // sqlserverwin_init_catalog and sqlexpress_attached_db_file wins, in
                            // that order, so a user-auth catalog hides the other two.
                            var initCatalog = settings.Settings.Get("sqlserveruser_init_catalog");
                            if (initCatalog != null)
                            {
                                var initCatalogValue = initCatalog.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(initCatalogValue))
                                {
                                    return initCatalogValue;
                                }
                            }

                            initCatalog = settings.Settings.Get("sqlserverwin_init_catalog");
                            if (initCatalog != null)
                            {
                                var initCatalogValue = initCatalog.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(initCatalogValue))
                                {
                                    return initCatalogValue;
                                }
                            }

                            initCatalog = settings.Settings.Get("sqlexpress_attached_db_file");
                            if (initCatalog != null)
                            {
                                var initCatalogValue = initCatalog.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(initCatalogValue))
                                {
                                    return initCatalogValue;
                                }
                            }

                            break;
                        }

                    case "MySql":
                        {
                            // For MySql the name comes from the setting keyed mysql_datasource.
                            var mysqlDatasource = settings.Settings.Get("mysql_datasource");
                            if (mysqlDatasource != null)
                            {
                                var dataSource = mysqlDatasource.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(dataSource))
                                {
                                    return dataSource;
                                }
                            }

                            break;
                        }

                    case "Oracle":
                        {
                            // For Oracle the name comes from the oracle_instance setting.
                            var oracleInstance = settings.Settings.Get("oracle_instance");
                            if (oracleInstance != null)
                            {
                                var oracleInstanceValue = oracleInstance.Value.ValueXml.InnerText.Trim();

                                if (!string.IsNullOrEmpty(oracleInstanceValue))
                                {
                                    return oracleInstanceValue;
                                }
                            }

                            break;
                        }

                    default:
                        return string.Empty;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Finds the plan type from the active license file in InstallDirectory\License, then in
        /// PreviousInstallDirectory\License, and finally falls back to the InstallationPlan
        /// variable. A non-empty result is cached in _installationPlanByLicense.
        /// </summary>
        public string InstallationPlanByLicense
        {
            get
            {
                // Cached answer; note that later license changes on disk are not picked up once
                // this is set.
                if (!string.IsNullOrEmpty(this._installationPlanByLicense))
                {
                    return this._installationPlanByLicense;
                }

                // first trying the new install location
                var newLocation = this.InstallDirectory;

                if (!string.IsNullOrEmpty(newLocation) && System.IO.Directory.Exists(newLocation))
                {
                    var licenseFilesLocation = Path.Combine(newLocation, "License");

                    if (System.IO.Directory.Exists(licenseFilesLocation))
                    {
                        // GetActiveLicenseFile returns a default pair with a null key when no
                        // usable license exists, so the key test below is what signals a hit.
                        var licenseInfo = this.GetActiveLicenseFile(licenseFilesLocation);

                        if (!string.IsNullOrEmpty(licenseInfo.Key))
                        {
                            // A license without a Type leaves the cache null, so the search moves
                            // on to the previous install location.
                            this._installationPlanByLicense = licenseInfo.Value.Type?.ToString();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(this._installationPlanByLicense))
                {
                    return this._installationPlanByLicense;
                }

                // Checked only when the current location produced nothing, so a license there wins
                // over one in the previous installation.
                var previousLocation = this.PreviousInstallDirectory;

                // if not exists, trying the previous install location
                if (!string.IsNullOrEmpty(previousLocation) && System.IO.Directory.Exists(previousLocation))
                {
                    var licenseFilesLocation = Path.Combine(previousLocation, "License");

                    if (System.IO.Directory.Exists(licenseFilesLocation))
                    {
                        var licenseInfo = this.GetActiveLicenseFile(licenseFilesLocation);

                        if (!string.IsNullOrEmpty(licenseInfo.Key))
                        {
                            this._installationPlanByLicense = licenseInfo.Value.Type?.ToString();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(this._installationPlanByLicense))
                {
                    return this._installationPlanByLicense;
                }

                // When the engine variable is also undefined this stores null, so the whole search
                // repeats on the next read.
                this._installationPlanByLicense = this.InstallationPlan;

                return this._installationPlanByLicense;
            }
        }

        public bool IsUpgrade { get; set; }

        public string SaasUrl
        {
            get => this.Engine.StringVariables.Contains("SaasUrl") ? this.ResolveVariables(this.Engine.StringVariables["SaasUrl"]) : null;

            set
            {
                this.Engine.StringVariables["SaasUrl"] = value;
            }
        }

        public bool IsLicGenOnline
        {
            get;
            set;
        }

        /// <summary>
        /// Must be called once Application is assigned; the handlers only see engine events raised
        /// after the subscriptions below.
        /// </summary>
        public void Initialize()
        {
            // Registers this instance with the static InstallState property so it is among the
            // property's owners.
            InstallStateProperty.AddOwner(this);

            if (!string.IsNullOrEmpty(this.PreviousInstallDirectory))
            {
                // Goes through the validating setter, so a previous install folder that fails
                // IsValidPath makes Initialize throw before any event handler is attached.
                this.InstallDirectory = this.PreviousInstallDirectory;
            }

            // Handlers run on the engine's callbacks, which is why the ones that show dialogs
            // marshal to the UI thread through Application.Dispatcher.
            this.Application.DetectRelatedBundle += this.OnDetectRelatedBundle;
            this.Application.DetectPackageComplete += this.OnDetectPackageComplete;
            this.Application.DetectComplete += this.OnDetectComplete;
            this.Application.PlanComplete += this.OnPlanComplete;
            this.Application.ApplyComplete += this.OnApplyComplete;
            this.Application.Shutdown += this.OnShutdown;
            this.Application.Error += this.OnError;
            this.Application.ResolveSource += this.OnResolveSource;
            this.Application.PlanRelatedBundle += this.OnPlanRelatedBundle;

            // Runs last, so SAAS_URL from the command line overwrites any SaasUrl value the engine
            // already held.
            this.ParseCommandLineArgs();
        }

        /// <summary>
        /// Replaces each [Name] with the engine string variable of that name, leaving unknown names
        /// as written. The lazy match handles adjacent references separately:
        /// "[InstallFolder]\[Missing]" with InstallFolder "C:\Srv" becomes "C:\Srv\[Missing]". A
        /// null text makes Regex.Replace throw.
        /// </summary>
        public string ResolveVariables(string text)
        {
            return Regex.Replace(text, "\\[(?<variable>.*?)\\]", (match) =>
            {
                string variableName = match.Groups["variable"].Value;

                return this.Engine.StringVariables.Contains(variableName) ? this.Engine.StringVariables[variableName] : match.Value;
            });
        }

        /// <summary>
        /// Returns the same package id for any tag.
        /// </summary>
        public string GetProductIdByBundleTag(string bundleTag)
        {
            return "BravaTia.Server.Installer.msi";
        }

        /// <summary>
        /// Returns the same name for any tag; OnDetectRelatedBundle stores it as the related
        /// bundle's name.
        /// </summary>
        public string GetProductNameByBundleTag(string bundleTag)
        {
            return "BravaTia.Server.Installer.msi";
        }

        /// <summary>
        /// Records the action before planning so OnApplyComplete, which fires after planning and
        /// applying, can branch on it.
        /// </summary>
        public void PlanAction(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction action)
        {
            this.LaunchAction = action;
            this.Engine.Plan(this.LaunchAction);
        }

        /// <summary>
        /// Asks the user to confirm on the UI thread and reports whether they agreed.
        /// Dispatcher.Invoke is synchronous, so canceled is set before it is returned.
        /// </summary>
        public bool Cancel()
        {
            bool canceled = false;

            this.Application.Dispatcher.Invoke((Action)(() =>
            {
                // The dialog defaults to No, so pressing Enter keeps the installation running.
                if (MessageBoxResult.Yes == MessageBox.Show(this.Application.MainWindow, "Are you sure you want to cancel?", this.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No))
                {
                    // During apply the state becomes ApplyingCancel rather than Canceled, which
                    // lets OnApplyComplete report a failed apply as Canceled instead of Failed.
                    this.InstallState = (this.InstallState == InstallState.Applying) ? InstallState.ApplyingCancel : InstallState.Canceled;
                    canceled = true;
                }
            }));

            return canceled;
        }

        public bool ValidateUserLicenseFile(string filePath)
        {
            this.IsUserLicenseFileValid = true;

            return true;
        }

        /// <summary>
        /// Turns a failed detection HRESULT into the Failed state plus an error log entry; the
        /// caller decides whether to exit.
        /// </summary>
        protected bool DetectCompleteValidate(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectCompleteEventArgs e)
        {
            if (!Hresult.Succeeded(e.Status))
            {
                this.InstallState = InstallState.Failed;
                this.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, string.Format("Bundle detection failed. Error code: {0}", e.Status));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same handling as DetectCompleteValidate for the planning phase.
        /// </summary>
        protected bool PlanCompleteValidate(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompleteEventArgs e)
        {
            if (!Hresult.Succeeded(e.Status))
            {
                this.InstallState = InstallState.Failed;
                this.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, string.Format("Installation planning failed. Error code: {0}", e.Status));
                return false;
            }

            return true;
        }

        /// <summary>
        /// The enum cast keeps the numeric value, so each default result maps to the engine Result
        /// with the same number.
        /// </summary>
        protected Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result GetDefaultResult(CustomMessage message)
        {
            return (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result)message.DefaultResult;
        }

        /// <summary>
        /// Records every related bundle the engine reports; id and name come from the
        /// tag-independent helpers.
        /// </summary>
        private void OnDetectRelatedBundle(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectRelatedBundleEventArgs e)
        {
            var id = this.GetProductIdByBundleTag(e.BundleTag);
            var name = this.GetProductNameByBundleTag(e.BundleTag);

            this.RelatedBundleVersion = e.Version;
            this._relatedBundles.Add(new RelatedBundle(id, name, e.ProductCode, e.Version));
        }

        /// <summary>
        /// Runs after each package's detection, so the framework check below repeats once per
        /// package. It reads the Release value under the v4 Full key in the 32-bit registry view.
        /// </summary>
        private void OnDetectPackageComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectPackageCompleteEventArgs e)
        {
            // Check if the .NET Framework is installed
            using (RegistryKey ndpKey =
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                // A missing key or missing Release value means the required framework is absent.
                if (ndpKey == null || (ndpKey.GetValue("Release") == null))
                {
                    // .NET Framework is not installed
                    this.Application.Dispatcher.Invoke((Action)(() =>
                    {
                        MessageBox.Show(this.Application.MainWindow, string.Format("Setup requires .NET Framework 4.7.2 to be installed.", new object[0]), this.ProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }));
                    // Quits the engine with exit code 1603; returning skips recording the package
                    // and updating InstallState.
                    this.Engine.Quit(1603);
                    return; // Exit the installation process
                }
                else if ((int)ndpKey.GetValue("Release") < 461808)
                {
                    // .NET Framework is installed but version is less than 4.7.2
                    this.Application.Dispatcher.Invoke((Action)(() =>
                    {
                        MessageBox.Show(this.Application.MainWindow, string.Format("Setup requires .NET Framework 4.7.2 to be installed.", new object[0]), this.ProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }));
                    this.Engine.Quit(1603);
                    return; // Exit the installation process
                }
            }

            // Every package that passes the framework check is recorded, not just the product
            // package.
            this._detectedPackages.Add(e.PackageId);

            // Only the product package moves InstallState, to DetectedPresent or DetectedAbsent
            // depending on its package state.
            if (e.PackageId.Equals(this.ProductId, StringComparison.Ordinal))
            {
                this.InstallState = (e.State == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present) ? InstallState.DetectedPresent : InstallState.DetectedAbsent;
            }
        }

        /// <summary>
        /// Plans automatically only for non-interactive runs; with a full UI, planning is left to
        /// whoever calls PlanAction.
        /// </summary>
        private void OnDetectComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectCompleteEventArgs e)
        {
            if (!this.DetectCompleteValidate(e))
            {
                // In a silent run nobody can see the Failed state, so the application exits; with
                // any visible UI it stays open.
                if (this.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.None)
                {
                    this.Application.Exit();
                }

                return;
            }

            if (this.Command.Action == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install)
            {
                // Passive and silent installs plan Install whether the product was found or not;
                // any other state, such as Initializing when no package matched ProductId, plans
                // nothing.
                if (this.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Passive || this.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.None)
                {
                    if (this.InstallState == InstallState.DetectedAbsent)
                    {
                        this.PlanAction(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install);
                    }
                    else if (this.InstallState == InstallState.DetectedPresent)
                    {
                        this.PlanAction(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install);
                    }
                }
            }
            else if (this.Command.Action == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall)
            {
                // Uninstall is planned in every display mode, including a full UI.
                this.PlanAction(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall);
            }
        }

        /// <summary>
        /// Moves to apply as soon as planning succeeds, with no further user step.
        /// </summary>
        private void OnPlanComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompleteEventArgs e)
        {
            if (!this.PlanCompleteValidate(e))
            {
                // Only a full UI stays open after a planning failure, so it can show the Failed
                // state.
                if (this.Command.Display != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                {
                    this.Application.Exit();
                }

                return;
            }

            this.InstallState = InstallState.Applying;
            // The process's main window handle is passed to Engine.Apply as the parent window.
            var parent = Process.GetCurrentProcess().MainWindowHandle;
            this.Engine.Apply(parent);
        }

        /// <summary>
        /// Settles InstallState after apply. Restart cases are handled first and return early, so
        /// for them the success and failure logic below never runs.
        /// </summary>
        private void OnApplyComplete(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ApplyCompleteEventArgs e)
        {
            if (this.LaunchAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install)
            {
                // An install that initiated a restart asks whether to restart now; the dialog
                // defaults to No.
                if (e.Restart == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ApplyRestart.RestartInitiated)
                {
                    MessageBoxResult result = MessageBoxResult.Yes;

                    this.Application.Dispatcher.Invoke((Action)(() =>
                    {
                        result = MessageBox.Show(this.Application.MainWindow, "You need to restart your computer and run installation again.\nDo you want to restart now?", "Restart", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    }));

                    if (result == MessageBoxResult.Yes)
                    {
                        // RestartRequired makes OnShutdown ask the engine for a restart when the
                        // application exits.
                        this.RestartRequired = true;
                        this.Application.Exit();
                    }
                    else
                    {
                        // Declining the restart leaves the state Canceled, not Applied.
                        this.InstallState = InstallState.Canceled;
                    }

                    return;
                }
            }

            if (this.LaunchAction == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall)
            {
                // For uninstall the trigger is RestartRequired; only a full UI asks the user, and
                // passive or silent runs restart without asking.
                if (e.Restart == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ApplyRestart.RestartRequired)
                {
                    bool restart = false;

                    if (this.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
                    {
                        MessageBoxResult result = MessageBoxResult.Yes;

                        this.Application.Dispatcher.Invoke((Action)(() =>
                        {
                            result = MessageBox.Show(this.Application.MainWindow, "You need to restart your computer and run uninstallation again.\nDo you want to restart now?", "Restart", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        }));

                        restart = result == MessageBoxResult.Yes;
                    }
                    else
                    {
                        restart = true;
                    }

                    if (restart)
                    {
                        this.RestartRequired = true;
                        this.Application.Exit();
                    }
                    else
                    {
                        this.InstallState = InstallState.Canceled;
                    }

                    return;
                }
            }

            // A successful HRESULT means Applied; on failure a cancel confirmed during apply
            // becomes Canceled, anything else Failed.
            if (Hresult.Succeeded(e.Status))
            {
                this.InstallState = InstallState.Applied;
            }
            else
            {
                this.InstallState = (this.InstallState == InstallState.ApplyingCancel) ? InstallState.Canceled : InstallState.Failed;
            }

            // Passive and silent runs exit once the final state is set; a full UI stays open to
            // show it.
            if (this.Command.Display != Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
            {
                this.Application.Exit();
            }
        }

        /// <summary>
        /// Setting Result to Restart asks the engine to restart the machine on shutdown; it is set
        /// only after the user, or a silent uninstall, agreed to restart.
        /// </summary>
        private void OnShutdown(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ShutdownEventArgs e)
        {
            if (this.RestartRequired)
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart;
            }
        }

        /// <summary>
        /// Converts the engine error into a CustomMessage and, with a full UI, shows it on the UI
        /// thread; in other modes it answers with the message's default. The error is logged in
        /// every mode.
        /// </summary>
        private void OnError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            CustomMessage customMessage = new CustomMessage(e);

            if (this.Command.Display == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Full)
            {
                this.Application.Dispatcher.Invoke((Action)(() =>
                {
                    // The caption is the name of the message box image, such as Error or Warning,
                    // and the window has no owner.
                    MessageBoxResult result = MessageBox.Show(customMessage.Message, customMessage.MessageBoxImage.ToString(),
                                                              customMessage.MessageBoxButtons,
                                                              customMessage.MessageBoxImage,
                                                              customMessage.DefaultResult);

                    // The user's button choice is handed back to the engine only when the message
                    // reports a match; otherwise e.Result keeps its incoming value.
                    if (customMessage.Match)
                    {
                        e.Result = (Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result)result;
                    }
                }));
            }
            else
            {
                e.Result = this.GetDefaultResult(customMessage);
            }

            this.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, string.Format("The installation has encountered an error message: {0} - {1}", e.ErrorCode, e.ErrorMessage));
        }

        private void OnResolveSource(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ResolveSourceEventArgs e)
        {
            var sourcePath = this.Application.Engine.StringVariables["WixBundleOriginalSource"];
        }

        /// <summary>
        /// Requests removal of every related bundle the engine plans.
        /// </summary>
        private void OnPlanRelatedBundle(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanRelatedBundleEventArgs e)
        {
            e.State = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RequestState.Absent;
        }

        /// <summary>
        /// Accepts a drive letter with colon followed by either a lone backslash or backslash-led
        /// segments free of / : * ? &lt; &gt; " and |. "C:\" and "E:\Program Files\App" match;
        /// "C:", "\\server\share" and "C:\a:b" do not.
        /// </summary>
        private static bool IsValidPath(string path)
        {
            return Regex.IsMatch(path,
                @"^(([a-zA-Z]\:))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$");
        }

        /// <summary>
        /// Recognizes SAAS_URL= and USE_TEST_LICENSE_SERVER=, with an optional leading dash and in
        /// any letter case; later arguments override earlier ones.
        /// </summary>
        private void ParseCommandLineArgs()
        {
            var commandLineArgs = this.Application.Command.GetCommandLineArgs();

            for (var i = 0; i < commandLineArgs.Length; i++)
            {
                if (commandLineArgs[i].StartsWith("SAAS_URL=", StringComparison.InvariantCultureIgnoreCase)
                    || commandLineArgs[i].StartsWith("-SAAS_URL=", StringComparison.InvariantCultureIgnoreCase))
                {
                    var keyVal = commandLineArgs[i].Split(new[] { '=' });
                    if (keyVal.Length == 2)
                    {
                        this.SaasUrl = keyVal[1];
                    }
                }
                else if (commandLineArgs[i].StartsWith("USE_TEST_LICENSE_SERVER=", StringComparison.InvariantCultureIgnoreCase)
                    || commandLineArgs[i].StartsWith("-USE_TEST_LICENSE_SERVER=", StringComparison.InvariantCultureIgnoreCase))
                {
                    var keyVal = commandLineArgs[i].Split(new[] { '=' });
                    if (keyVal.Length == 2)
                    {
                        bool useTestServer;
                        // bool.TryParse accepts "true" or "false" in any case; values such as
                        // "yes" or "1" leave the QA switch unchanged.
                        if (bool.TryParse(keyVal[1], out useTestServer))
                        {
                            this.LicGenApiUrlBuilder.UseQaLicgen = useTestServer;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when valid, otherwise a message. A valid name is non-blank, 2 to
        /// 255 characters long, and contains none of the listed symbols.
        /// </summary>
        private static string ValidateCompanyName(string company)
        {
            // company name must have a minimum of 2 characters
            if (string.IsNullOrEmpty(company) || string.IsNullOrWhiteSpace(company))
            {
                return "The company name must have a minimum of 2 characters";
            }

            if (company.Length < 2 || company.Length > 255)
            {
                return "The company name must have a minimum of 2 characters";
            }

            // Any one listed symbol rejects the name, e.g. "A&B Ltd" fails on '&', while
            // "Smith-Jones Co." passes because '-' and '.' are not listed.
            var specialChar = "~`@#$%^&*()[]{}*<>\\/|?";
            for (var i = 0; i < specialChar.Length; i++)
            {
                var c = specialChar[i];
                var s = c.ToString();

                if (company.Contains(s))
                {
                    return "The company name must have a minimum of 2 characters";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Empty or null passes, since the phone number is optional. Otherwise the whole string,
        /// including any leading '+', must be 10 to 15 characters with no spaces.
        /// </summary>
        private static string ValidatePhoneNumber(string phone)
        {
            if (!string.IsNullOrEmpty(phone))
            {
                if (phone.Length < 10 || phone.Length > 15)
                {
                    return "The phone number needs to have a minimum of 10 digits" + Environment.NewLine +
                           "and supports + signs." + Environment.NewLine + "Don't forget to enter your country code";
                }

                if (phone.Contains(" "))
                {
                    return "Phone number cannot contain spaces";
                }

                // A leading '+' is allowed once and must be followed only by digits.
                // "+4412345678901" splits into "" and the digits and passes; "++44123456789"
                // yields three parts and fails. Without '+' every character must be a digit, so
                // "0123456789" passes.
                if (phone.StartsWith("+"))
                {
                    var components = phone.Split(new[] { '+' });

                    if (components.Length != 2)
                    {
                        return "The phone number needs to have a minimum of 10 digits" + Environment.NewLine +
                               "and supports + signs." + Environment.NewLine + "Don't forget to enter your country code";
                    }

                    var x = components[1];

                    if (string.IsNullOrEmpty(x) || string.IsNullOrWhiteSpace(x))
                    {
                        return "The phone number needs to have a minimum of 10 digits" + Environment.NewLine +
                               "and supports + signs." + Environment.NewLine + "Don't forget to enter your country code";
                    }

                    if (x.ToCharArray().Any(d => !char.IsDigit(d)))
                    {
                        return "The phone number needs to have a minimum of 10 digits" + Environment.NewLine +
                               "and supports + signs." + Environment.NewLine + "Don't forget to enter your country code";
                    }
                }
                else if (phone.ToCharArray().Any(d => !char.IsDigit(d)))
                {
                    return "The phone number needs to have a minimum of 10 digits" + Environment.NewLine +
                           "and supports + signs." + Environment.NewLine + "Don't forget to enter your country code";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when valid. Beyond the rules listed below, characters outside
        /// the symbol list, such as '-' and the apostrophe, are allowed, so "Anne-Marie" passes
        /// while "J" and "Jo3" fail.
        /// </summary>
        private static string ValidateFirstName(string firstName)
        {
            // Field Name: Cannot be empty or whitespaces
            // First names of users are a TEXT field
            // Minimum 2 characters, maximum 255 (in the DB)
            // no special characters (like numbers or symbols)

            if (string.IsNullOrEmpty(firstName) || string.IsNullOrWhiteSpace(firstName))
            {
                return "First name must have a minimum of 2 characters and" + Environment.NewLine +
                      "can’t hold special characters and numbers";
            }

            if (firstName.Length < 2 || firstName.Length > 255)
            {
                return "First name must have a minimum of 2 characters and" + Environment.NewLine +
                      "can’t hold special characters and numbers";
            }

            if (firstName.ToCharArray().Any(c => char.IsDigit(c)))
            {
                return "First name must have a minimum of 2 characters and" + Environment.NewLine +
                      "can’t hold special characters and numbers";
            }

            // Same symbol list as the company-name check; one listed symbol rejects the name.
            var specialChar = "~`@#$%^&*()[]{}*<>\\/|?";
            for (var i = 0; i < specialChar.Length; i++)
            {
                var c = specialChar[i];
                var s = c.ToString();

                if (firstName.Contains(s))
                {
                    return "First name must have a minimum of 2 characters and" + Environment.NewLine +
                      "can’t hold special characters and numbers";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same rules and order as ValidateFirstName, with last-name wording in the message.
        /// </summary>
        private static string ValidateLastName(string lastName)
        {
            // Field Name: Cannot be empty or whitespaces
            // Last names of users are a TEXT field
            // Minimum 2 characters, maximum 255 (in the DB)
            // no special characters (like numbers or symbols)

            if (string.IsNullOrEmpty(lastName) || string.IsNullOrWhiteSpace(lastName))
            {
                return "Last Name name must have a minimum of 2 characters and" + Environment.NewLine +
                       "can’t hold special characters and numbers";
            }

            if (lastName.Length < 2 || lastName.Length > 255)
            {
                return "Last Name name must have a minimum of 2 characters and" + Environment.NewLine +
                       "can’t hold special characters and numbers";
            }

            if (lastName.ToCharArray().Any(c => char.IsDigit(c)))
            {
                return "Last Name name must have a minimum of 2 characters and" + Environment.NewLine +
                       "can’t hold special characters and numbers";
            }

            var specialChar = "~`@#$%^&*()[]{}*<>\\/|?";
            for (var i = 0; i < specialChar.Length; i++)
            {
                var c = specialChar[i];
                var s = c.ToString();

                if (lastName.Contains(s))
                {
                    return "Last Name name must have a minimum of 2 characters and" + Environment.NewLine +
                       "can’t hold special characters and numbers";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Empty input passes. Otherwise the text must be 2 to 255 printable ASCII characters and
        /// match an optional http or https scheme, a host, and a 2 to 6 letter top-level suffix.
        /// </summary>
        private static string ValidateOrganizationWebsite(string webSite)
        {
            if (!string.IsNullOrEmpty(webSite))
            {
                if (webSite.Length < 2 || webSite.Length > 255)
                {
                    return "Must be between 2 and 255 characters";
                }

                if (!webSite.All(c => c >= 32 && c <= 126))
                {
                    return "Please, enter English characters only";
                }

                if (!Regex.IsMatch(webSite, @"^(https?://)?[\w\-\._]+\.[a-zA-Z]{2,6}$"))
                {
                    return "Invalid format";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when valid. The address must be non-blank, 2 to 255 characters,
        /// printable ASCII only, and match the pattern below.
        /// </summary>
        private static string ValidateEmail(string email)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrWhiteSpace(email))
            {
                return "Invalid email address";
            }

            if (email.Length < 2 || email.Length > 255)
            {
                return "Invalid email address";
            }

            // Only characters 32 to 126 pass, so accented letters such as "é" are rejected here
            // with the English-only message.
            if (!email.All(c => c >= 32 && c <= 126))
            {
                return "Please, enter English characters only" + Environment.NewLine;
            }

            if (!Regex.IsMatch(email, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$"))
            {
                return "Invalid email address";
            }

            return string.Empty;
        }

        /// <summary>
        /// Copies the license request URL to the clipboard; failures in building the URL or
        /// starting the thread are swallowed.
        /// </summary>
        public void SetClipboard()
        {
            try
            {
                var url = GenerateClientUrl();
                var thread = new Thread(() => SetClipboardText(url));
                // The clipboard API needs a single-threaded apartment, so the copy runs on a fresh
                // STA thread and Join blocks until it is done.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a readable multi-line summary of the registration fields plus host name and MAC
        /// address, then copies it using the same STA-thread pattern as SetClipboard.
        /// </summary>
        public void SetRegistrationDetailsClipboard()
        {
            try
            {
                var text = "Registration Details" + Environment.NewLine;
                text += Environment.NewLine;
                text += "Company name: " + this.CompanyName + Environment.NewLine;
                text += "First name: " + this.FirstName + Environment.NewLine;
                text += "Last name: " + this.LastName + Environment.NewLine;
                text += "Email: " + this.Email + Environment.NewLine;
                text += "Host name: " + ServerInfoUtility.HostName + Environment.NewLine;
                text += "MAC address: " + ServerInfoUtility.MacAddress + Environment.NewLine;

                var thread = new Thread(() => SetClipboardText(text));
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called only on the STA threads started by the two clipboard methods.
        /// </summary>
        private void SetClipboardText(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// The request URL is the builder's request URI with the Base64 payload appended directly,
        /// so the QA-server switch set from the command line decides the host.
        /// </summary>
        public string GenerateClientUrl()
        {
            var encodedData = this.GeneratePayloadEncodedData();
            return this.LicGenApiUrlBuilder.WebClientLicenseRequestUri.AbsoluteUri + encodedData;
        }

        /// <summary>
        /// UTF-8 bytes of the raw payload encoded as Base64; for example, "ui=Y" alone would encode
        /// as "dWk9WQ==".
        /// </summary>
        private string GeneratePayloadEncodedData()
        {
            var data = this.GeneratePayloadRawData();
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Produces key=value pairs joined by '|', ending in "marketingEmail=1|ui=Y" when marketing
        /// email is opted in, or "=0" otherwise; field values are inserted as they are.
        /// </summary>
        private string GeneratePayloadRawData()
        {
            var installationConfiguration = this.InstallationPlan;
            var isMarketingEmail = this.IsMarketingEmail ? "1" : "0";

            // The uniqueId pair is built with its trailing '|' inside the format string, which is
            // why the next literal starts without one.
            return "company=" + this.CompanyName +
                   "|phone=" + this.PhoneNumber +
                   "|firstname=" + this.FirstName +
                   "|lastname=" + this.LastName +
                   "|email=" + this.Email +
                   "|product=LM_SERVER" +
                   "|configurationName=" + installationConfiguration +
                   "|serverName=" + ServerInfoUtility.HostName +
                   "|serverMac=" + ServerInfoUtility.MacAddress +
                   "|" + string.Format("uniqueId={0}|", ServerInfoUtility.UniqueId) +
                   "marketingEmail=" + isMarketingEmail +
                   "|ui=Y";
        }

        /// <summary>
        /// Re-runs the field validators on the stored, trimmed values and returns false at the
        /// first failure. The phone check passes when the phone is empty, so only the other four
        /// fields are required.
        /// </summary>
        public bool IsValidOnlineMode()
        {
            if (!string.IsNullOrWhiteSpace(ValidateCompanyName(this._companyName)))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(ValidateFirstName(this._firstName)))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(ValidateLastName(this._lastName)))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(ValidateEmail(this._email)))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(ValidatePhoneNumber(this._phoneNumber)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the masterid value from the active license file, or an empty string when no
        /// license is found, no such token exists, or reading fails.
        /// </summary>
        public string GetMasterId()
        {
            try
            {
                var res = this.GetActiveLicenseFile();

                if (string.IsNullOrEmpty(res.Key))
                {
                    return string.Empty;
                }

                // Each line containing "masterid=" is split on spaces and its tokens checked; the
                // first token that yields a usable value ends the search.
                foreach (var line in System.IO.File.ReadAllLines(res.Key))
                {
                    if (line.Contains("masterid="))
                    {
                        var tokens = line.Split(' ');

                        foreach (var token in tokens)
                        {
                            if (token.StartsWith("masterid"))
                            {
                                var keyVal = token.Split('=');

                                // Exactly one '=' is required, and surrounding quotes are trimmed:
                                // the token masterid="ABC123" yields ABC123, while a value
                                // containing '=' is skipped.
                                if (keyVal.Length == 2)
                                {
                                    return keyVal[1].Trim('"');
                                }
                            }
                        }
                    }
                }

                return string.Empty;
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses InstallDirectory\License; Path.Combine throws if InstallDirectory is null, which
        /// happens when the InstallFolder variable is undefined.
        /// </summary>
        public KeyValuePair<string, LicenseInfo> GetActiveLicenseFile()
        {
            return this.GetActiveLicenseFile(Path.Combine(this.InstallDirectory, "License"));
        }

        /// <summary>
        /// Reads every .lic file directly in the folder and picks one by status priority: Valid,
        /// then Expired, then NotYetValid, then InvalidFileFormat. A missing folder, no files, any
        /// other status, or an exception yields the default pair with a null key.
        /// </summary>
        public KeyValuePair<string, LicenseInfo> GetActiveLicenseFile(string path)
        {
            var res = new KeyValuePair<string, LicenseInfo>();

            try
            {
                var directory = path;

                if (!System.IO.Directory.Exists(directory))
                {
                    return res;
                }

                var licenseFiles = System.IO.Directory.GetFiles(directory, "*.lic", SearchOption.TopDirectoryOnly);

                if (!licenseFiles.Any())
                {
                    return res;
                }

                var licensesInfo = new Dictionary<string, LicenseInfo>();

                foreach (var licenseFile in licenseFiles)
                {
                    // Each file gets its own LicenseFilesManager with the NoneCustomerId value;
                    // the returned info is stored under the file's full path.
                    var licenseFileManager = new LicenseFilesManager(licenseFile, LicenseFilesManager.NoneCustomerId);

                    var temp = licenseFileManager.GetLicenseInfo();

                    licensesInfo[licenseFile] = temp;
                }

                // Within one status the first pair enumerated wins; for example, with one Expired
                // and one Valid file the Valid one is returned regardless of file order.
                res =
                    licensesInfo
                    .FirstOrDefault(kvp => kvp.Value.Status == BravaTia.LicenseManager.Enums.LicenseStatus.Valid);

                if (!string.IsNullOrEmpty(res.Key))
                {
                    return res;
                }

                res =
                    licensesInfo
                    .FirstOrDefault(kvp => kvp.Value.Status == BravaTia.LicenseManager.Enums.LicenseStatus.Expired);

                if (!string.IsNullOrEmpty(res.Key))
                {
                    return res;
                }

                res =
                    licensesInfo
                    .FirstOrDefault(kvp => kvp.Value.Status == BravaTia.LicenseManager.Enums.LicenseStatus.NotYetValid);

                if (!string.IsNullOrEmpty(res.Key))
                {
                    return res;
                }

                // The last fallback is returned as it is, so when no file has one of the four
                // statuses the caller sees a null key.
                res =
                    licensesInfo
                    .FirstOrDefault(kvp => kvp.Value.Status == BravaTia.LicenseManager.Enums.LicenseStatus.InvalidFileFormat);

                return res;
            }
            catch (Exception)
            {
            }

            return res;
        }

        /// <summary>
        /// Converts a drive's free space to the given unit by dividing by 1024 raised to the unit's
        /// numeric value, truncated to a whole number. A null drive gives -1.
        /// </summary>
        public static double AvailableFreeSpaceFormatted(DriveInfo driveInfo, Enums.DiskSizeUnit sizeUnit)
        {
            int size = -1;
            double byteSizeUnit = 1;

            if (driveInfo != null)
            {
                var spaceToBytes = driveInfo.AvailableFreeSpace;
                // For example, 5,368,709,120 free bytes with a unit value of 3 divide by
                // 1,073,741,824 to give 5; a unit value of 0 returns plain bytes.
                byteSizeUnit = Math.Pow(1024, (int)sizeUnit);
                size = (int)(spaceToBytes / byteSizeUnit);
            }

            return size;
        }
    }
}
