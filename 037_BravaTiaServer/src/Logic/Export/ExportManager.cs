/*
 * Writes exported data as CSV, text or raw bytes into a download directory, turns a saved file's
 * path into a fetch URL, and reads and updates the file-fetch settings. Every setting is read from
 * and written to the configuration of the mapper keyed "none", whatever customer name is passed.
 * For any customer other than "none", `GetDownloadPath` and `GetDownloadUrlPrefix` each add a
 * per-customer folder or URL segment. The export methods therefore place files where
 * `CreateDownloadLink` expects them. A missing directory setting is filled with a default folder,
 * which is created and saved back to configuration. A `{@server@}` placeholder in the URL is
 * replaced by the machine name and also saved back.
 */
using CsvHelper.Configuration;
using log4net;
using BravaTia.Server.DAL.Repositories;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Logic.Export
{
    internal class ExportManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ExportManager));
        /// <summary>
        /// Volatile so that a thread taking the lock-free path in `Instance` sees a fully
        /// constructed object.
        /// </summary>
        private static volatile ExportManager _instance;
        private static readonly object Lock = new object();

        private ExportManager()
        {
        }

        /// <summary>
        /// Every configuration read and write in this class goes through this one mapper, so all
        /// customers share the same fetch URL and base download directory settings.
        /// </summary>
        private static CustomerMapper CustomerMapper => CustomerMapper.Map["none"];

        /// <summary>
        /// Double-checked locking. The first test skips the lock once the instance exists. The
        /// second test, inside the lock, stops two threads that both saw null from creating two
        /// instances.
        /// </summary>
        public static ExportManager Instance()
        {
            if (_instance != null)
            {
                return _instance;
            }

            lock (Lock)
            {
                if (_instance == null)
                {
                    _instance = new ExportManager();
                }
            }

            return _instance;
        }

        /// <summary>
        /// Builds a culture from the request's date, time and number formats, writes all records
        /// from `data.Export()` through the class map, and returns the new file's full path.
        /// </summary>
        public string ExportCsv<T>(IExportable<T> data, ClassMap map, string fileNamePrefix, RequestHeader requestHeader, string customerName)
        {
            string path = null;

            string directoryPath = GetDownloadPath(customerName);

            // Creating a new `CultureInfo` from the name gives a writable copy whose formats can
            // be changed. `CurrentUICulture` itself may be read-only.
            var newCulture = new CultureInfo(CultureInfo.CurrentUICulture.Name);
            // `TimeFormat` must hold a date part and a time part separated by a space. It is split
            // at the first space only, so "dd/MM/yyyy HH:mm:ss" gives "dd/MM/yyyy" and "HH:mm:ss".
            // A format without a space leaves no second element, and indexing [1] throws.
            var dateTimeFormat = requestHeader.TimeFormat.Split(" ".ToCharArray(), 2);
            newCulture.DateTimeFormat.LongDatePattern = dateTimeFormat[0];
            // The short patterns are set equal to the long ones, so dates and times come out the
            // same whichever pattern is used for formatting.
            newCulture.DateTimeFormat.ShortDatePattern = newCulture.DateTimeFormat.LongDatePattern;
            newCulture.DateTimeFormat.LongTimePattern = dateTimeFormat[1];
            newCulture.DateTimeFormat.ShortTimePattern = newCulture.DateTimeFormat.LongTimePattern;
            newCulture.NumberFormat.NumberDecimalSeparator = requestHeader.DecimalSeparator;
            newCulture.NumberFormat.NumberGroupSeparator = requestHeader.ThousandsSeparator;

            // The "N" GUID format is 32 hex digits without hyphens, giving names such as
            // "orders_<32 hex>.csv" that do not repeat across calls with the same prefix.
            path = Path.Combine(directoryPath, string.Format("{0}_{1}.csv", fileNamePrefix, Guid.NewGuid().ToString("N")));
            // write the data to a new file
            using (var writer = new StreamWriter(path))
            using (var csvWriter = new CsvHelper.CsvWriter(writer))
            {
                // The culture and class map must be set before `WriteRecords`, because they decide
                // how values are formatted and which columns are written.
                csvWriter.Configuration.CultureInfo = newCulture;
                csvWriter.Configuration.RegisterClassMap(map);

                csvWriter.WriteRecords(data.Export());
            }

            return path;
        }

        /// <summary>
        /// Returns null and writes nothing when no download directory could be found or created.
        /// Because each name carries a new GUID, `AppendAllText` creates a fresh file rather than
        /// extending an existing one.
        /// </summary>
        public string ExportText(string data, string fileNamePrefix, string filenameSuffix, string customerName)
        {
            string path = null;
            string directoryPath = GetDownloadPath(customerName);

            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                path = Path.Combine(directoryPath,
                    string.Format("{0}_{1}.{2}", fileNamePrefix, Guid.NewGuid().ToString("N"), filenameSuffix));

                File.AppendAllText(path, data);
            }

            return path;
        }

        /// <summary>
        /// The file name is masterID-prefix-ticks.suffix, using the current UTC tick count.
        /// `ToArray` copies the stream's whole contents whatever its current position, and
        /// `WriteAllBytes` replaces any file that already has that name.
        /// </summary>
        public string ExportStream(MemoryStream data, string masterID, string fileNamePrefix, string filenameSuffix, string customerName)
        {
            string path = null;
            string directoryPath = GetDownloadPath(customerName);

            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                path = Path.Combine(directoryPath,
                    string.Format("{0}-{1}-{2}.{3}", masterID, fileNamePrefix, DateTime.UtcNow.Ticks, filenameSuffix));

                File.WriteAllBytes(path, data.ToArray());
            }

            return path;
        }

        /// <summary>
        /// Gives back one of three things: an absolute fetch URL, null when the file's folder is
        /// not the download folder, or an explanatory message string when no URL prefix is
        /// configured.
        /// </summary>
        public string CreateDownloadLink(string fullpath, string customerName)
        {
            //in case of fetch file url is not configured, an alert should be triggered so admin will configure the fetch metadata
            String urlPrefix = GetDownloadUrlPrefix(customerName);
            if (String.IsNullOrEmpty(urlPrefix))
            {
                var alertRep = new ConsoleAlertRepository(customerName);
                var alert = new ConsoleAlert
                {
                    AlertTitle =
                        "Export manager, missing configuration - fetch file url. please configure in \"Administration | File Fetch\" window.",
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Severity = "Warning",
                    Source = AlertSource.Configuration
                };
                // A new warning alert is stored on every call made while the prefix is missing,
                // and the caller receives the message text in place of a URL.
                alertRep.Add(alert);
                return "download link prefix (file fetch url configuration value) is not defined";
            }
            
            //getting the directory of the file that should be returned, verify it's in the download directory configuration.
            string downloadDirectory = GetDownloadPath(customerName);
            // Only the last folder names are compared, ordinally and case-sensitively, not the
            // full paths. A file in any folder called "acme" passes when the download directory
            // for customer "acme" ends in "acme".
            var dsInfo = new DirectoryInfo(downloadDirectory);
            var fileInfo = new FileInfo(fullpath);
            if (fileInfo.Directory.Name.Equals(dsInfo.Name))
            {
                Logger.DebugFormat("Verified that download file: [{0}] exist in the directory configured for downloads: {1}",
                    fullpath, downloadDirectory);
                return new Uri(new Uri(urlPrefix), fileInfo.Name).AbsoluteUri;
            }

            Logger.ErrorFormat(
                "Download file: [{0}] does not exist in the directory configured for downloads: [{1}] returning null as download link",
                fullpath, downloadDirectory);
            return null;
        }

        /// <summary>
        /// Uses the `BravaTia\Downloads` folder under `CommonApplicationData` and creates it if
        /// missing, returning null if creation fails. On success the path is saved as
        /// "fetch_file_download_path", so later lookups read it from configuration. A failure to
        /// save is only logged, and the path is still returned.
        /// </summary>
        private string CreateDefaultDownloadFolder()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"BravaTia\Downloads");

            if (!Directory.Exists(path))
            {
                Logger.DebugFormat("Creating FETCH_FILE_DOWNLOAD_DIRECTORY at :{0}", path);
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to create download folder at :{path}", ex);
                    path = null;
                }
            }

            try
            {
                if (!string.IsNullOrEmpty(path))
                {
                    CustomerMapper.Config.SetValue("fetch_file_download_path", path);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save download folder:" + path + " to config table ", ex);
            }

            return path;
        }

        private string GetDownloadUrlPrefix(string customerName)
        {
            string urlPrefix = CustomerMapper.Config.Get("fetch_file_url");
            Logger.DebugFormat("fetch_file_url from jalderen_config of \"none\" is: {0}. Customer name: {1}", urlPrefix,
                customerName);

            if (string.IsNullOrEmpty(urlPrefix))
            {
                return urlPrefix;
            }

            if (urlPrefix.Contains("{@server@}"))
            {
                urlPrefix = urlPrefix.Replace("{@server@}", Environment.MachineName);
                Logger.DebugFormat("Updating jalderen_configvalue of fetch_file_url to: {0}", urlPrefix);
                CustomerMapper.Config.SetValue("fetch_file_url", urlPrefix);
            }

            if (IsSaas(customerName))
            {
                // The test ignores case and trailing slashes, so a prefix already ending in
                // "ACME/" is not extended again for "acme".
                if (!urlPrefix.TrimEnd('/').EndsWith(customerName, StringComparison.OrdinalIgnoreCase))
                {
                    Uri uri;
                    // The prefix is given a trailing '/' so the customer name is added after its
                    // last segment instead of replacing it.
                    if (Uri.TryCreate(new Uri(urlPrefix.TrimEnd('/') + "/"), customerName + "/", out uri))
                    {
                        urlPrefix = uri.AbsoluteUri;
                    }
                    else
                    {
                        Logger.Debug("Failed to add in download url prefix a customer " + customerName);
                    }
                }
            }

            Logger.DebugFormat("result: {0}", urlPrefix);
            return urlPrefix;
        }

        /// <summary>
        /// Takes the configured directory, or creates the default one when none is set. For
        /// customers other than "none" it adds a subfolder named after the customer, unless the
        /// path already ends with that name, ignoring case and backslashes. Example: "D:\Exports\"
        /// for "acme" becomes "D:\Exports\acme". The directory is created if missing, and null is
        /// returned if that fails.
        /// </summary>
        internal string GetDownloadPath(string customerName)
        {
            string directoryPath = CustomerMapper.Config.Get("fetch_file_download_path");
            if (string.IsNullOrEmpty(directoryPath))
            {
                directoryPath = CreateDefaultDownloadFolder();
            }
            if (!string.IsNullOrEmpty(directoryPath) && IsSaas(customerName) && !directoryPath.Trim('\\').EndsWith(customerName, StringComparison.OrdinalIgnoreCase))
            {
                directoryPath = Path.Combine(directoryPath, customerName);
            }

            // When both the configured and the default folders are unavailable, `directoryPath` is
            // null here. `CreateDirectory` then throws, and the catch turns the result into null.
            if (!Directory.Exists(directoryPath))
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("The configured directory [" + directoryPath + "] does not exist, failed to create it.", ex);
                    directoryPath = null;
                }
            }

            return directoryPath;
        }

        /// <summary>
        /// Any name other than "none", compared ignoring case, counts as a per-customer setup. A
        /// null name throws `NullReferenceException`.
        /// </summary>
        private static bool IsSaas(string customerName)
        {
            return !customerName.Equals("none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the `FileFetch` rows, lets `ValidateDbConfig` fill in defaults and the server
        /// name, and then indexes the rows by name ignoring case. A missing name throws
        /// `KeyNotFoundException`. `bool.Parse` accepts only "true" or "false", ignoring case and
        /// surrounding spaces, and throws on anything else.
        /// </summary>
        internal FileFetchConfig GetDownloadConfig()
        {
            var fileFetchConfigList = CustomerMapper.Config.GetConfigByCategory(ConfigurationCategory.FileFetch);
            ValidateDbConfig(fileFetchConfigList);
            // `ToDictionary` throws `ArgumentException` if two rows have names that differ only in
            // case.
            var configDict = fileFetchConfigList.ToDictionary(item => item.ConfigName, StringComparer.InvariantCultureIgnoreCase);

            var result = new FileFetchConfig()
            {
                FileFetchUrl = configDict["fetch_file_url"].ConfigVal,
                DownloadFileDirectory = configDict["fetch_file_download_path"].ConfigVal,
                FileFetchTimeout = configDict["fetch_file_timeout"].ConfigVal,
                EnableFileFetching = bool.Parse(configDict["enable_file_fetching"].ConfigVal)
            };
            
            return result;
        }

        /// <summary>
        /// Each `Single` call throws unless exactly one row has that exact, case-sensitive name. An
        /// empty directory value is replaced in the loaded row by the default folder, which
        /// `CreateDefaultDownloadFolder` also saves.
        /// </summary>
        private void ValidateDbConfig(System.Collections.Generic.ICollection<Config> dbFetchConfig)
        {
            if (dbFetchConfig == null)
            {
                throw new ArgumentNullException("dbFetchConfig");
            }

            var downloadFileDirectoryConfig = dbFetchConfig.Single(x => x.ConfigName == "fetch_file_download_path");
            if (string.IsNullOrEmpty(downloadFileDirectoryConfig.ConfigVal))
            {
                downloadFileDirectoryConfig.ConfigVal = CreateDefaultDownloadFolder();
            }

            var fileFetchUrlConfig = dbFetchConfig.Single(x => x.ConfigName == "fetch_file_url");
            if (fileFetchUrlConfig != null)
            {
                var fetch_file_url_value = fileFetchUrlConfig.ConfigVal;
                // Replaces the placeholder both in the loaded row, so the caller sees the real
                // URL, and in stored configuration.
                if (fetch_file_url_value.Contains("{@server@}"))
                {
                    fileFetchUrlConfig.ConfigVal = fetch_file_url_value.Replace("{@server@}", Environment.MachineName);
                    CustomerMapper.Config.SetValue("fetch_file_url", fileFetchUrlConfig.ConfigVal);
                }
            }
        }

        /// <summary>
        /// Writes a request value for each of the four known `FileFetch` rows only when it differs
        /// from the stored value. Rows with other names are ignored, and a known name with no
        /// stored row is never written. The first three values are compared ordinally and
        /// case-sensitively.
        /// </summary>
        internal void UpdateConfig(FileFetchConfig configFromRequest)
        {
            if (configFromRequest == null)
            {
                throw new ArgumentNullException("configFromRequest");
            }
            
            var dbFetchConfig = CustomerMapper.Config.GetConfigByCategory(ConfigurationCategory.FileFetch);
            foreach (var item in dbFetchConfig)
            {
                string itemName = item.ConfigName;
                switch (itemName)
                {
                    case "fetch_file_url":
                        if (item.ConfigVal.Equals(configFromRequest.FileFetchUrl))
                        {
                            break;
                        }

                        // The clone only carries the new value to `SetValue`. The loaded row
                        // itself keeps its old value.
                        var clonedConfig = (Config) item.Clone();
                        clonedConfig.ConfigVal = configFromRequest.FileFetchUrl;
                        Logger.DebugFormat("fetch file config value: {0} changed to {1}.", "fetch_file_url",
                            configFromRequest.FileFetchUrl);
                        CustomerMapper.Config.SetValue("fetch_file_url", clonedConfig.ConfigVal);
                        break;
                    case "fetch_file_download_path":
                        if (item.ConfigVal.Equals(configFromRequest.DownloadFileDirectory))
                        {
                            break;
                        }

                        clonedConfig = (Config)item.Clone();
                        clonedConfig.ConfigVal = configFromRequest.DownloadFileDirectory;
                        Logger.DebugFormat("fetch file config value: {0} changed to {1}.", "fetch_file_download_path",
                            configFromRequest.DownloadFileDirectory);
                        CustomerMapper.Config.SetValue("fetch_file_download_path", clonedConfig.ConfigVal);
                        break;
                    case "fetch_file_timeout":
                        if (item.ConfigVal.Equals(configFromRequest.FileFetchTimeout))
                        {
                            break;
                        }

                        clonedConfig = (Config)item.Clone();
                        clonedConfig.ConfigVal = configFromRequest.FileFetchTimeout;
                        Logger.DebugFormat("fetch file config value: {0} changed to {1}.", "fetch_file_timeout",
                            configFromRequest.FileFetchTimeout);
                        CustomerMapper.Config.SetValue("fetch_file_timeout", clonedConfig.ConfigVal);
                        break;
                    case "enable_file_fetching":
                        // `bool.ToString()` yields "True" or "False", so the comparison ignores
                        // case and a stored "true" counts as unchanged.
                        if (item.ConfigVal.Equals(configFromRequest.EnableFileFetching.ToString(),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }

                        clonedConfig = (Config) item.Clone();
                        clonedConfig.ConfigVal = configFromRequest.EnableFileFetching.ToString();
                        Logger.DebugFormat("fetch file config value: {0} changed to {1}.", "enable_file_fetching",
                            configFromRequest.EnableFileFetching.ToString());
                        CustomerMapper.Config.SetValue("enable_file_fetching", clonedConfig.ConfigVal);
                        break;
                }
            }
        }
    }
}
