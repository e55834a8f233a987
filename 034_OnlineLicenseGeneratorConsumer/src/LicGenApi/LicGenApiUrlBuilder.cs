/*
 * Builds the license generator URIs from a base server address. The constructor tries once to read
 * that address from LicgenEndpoints.json, first in the current directory and then beside the
 * executing assembly, and keeps the built-in address when loading fails. Each property builds a
 * new Uri on every read by joining fixed path constants: server, /licgenweb, the API or web-client
 * prefix, then the endpoint path. All properties are virtual, so a derived class can replace any
 * one address.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace OnlineLicenseGeneratorConsumer.LicGenApi
{
    public class LicGenApiUrlBuilder : ILicGenApiUrlBuilder
    {
        /// <summary>
        /// Static log4net logger; it records each file location tried and the exception when
        /// loading fails.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicGenApiUrlBuilder));

        private const string ServerUrl = "https://licensing.example";
        private const string LicGen = "/licgenweb";
        private const string LicGenApi = "/api/provisions";
        /// <summary>
        /// The '#' starts a URI fragment, so this path and anything appended after it, query text
        /// included, stays out of the path sent in an HTTP request.
        /// </summary>
        private const string WebClientApi = "/#/provisions";
        private const string InstallerOnlineRequestApi = "/installer-online-request";
        /// <summary>
        /// Constants ending in '?data=' or '?token=' leave the query value empty, so their URIs are
        /// complete only once a value is appended to the text.
        /// </summary>
        private const string InstallerOnlineRequestWithGoogleDataApi = "/installer-online-request?data=";
        private const string InstallerIsNewerVersionExistRequestApi = "/installer-check-latest-version?data=";
        private const string InstallerRequestApi = "/installer-request?data=";
        private const string InstallerValidationRequestApi = "/installer-validation-request?data=";
        private const string InstallerEmailValidationRequestApi = "/installer-email-validation-request?data=";
        private const string DownloadLicenseApi = "/download-license?token=";
        private const string UpgradeLicenseRequestApi = "/installer-upgrade-request";
        private const string DowngradeLicenseRequestApi = "/installer-downgrade-request";
        private const string WebClientRequestApi = "/request?data=";
        private const string MarketingEmailFlagApi = "/installer-check-marketing-email-flag?data=";
        private const string WebClientLicenseRequest = "/ui_installer/index.html?data=";

        /// <summary>
        /// Settings read from the JSON file, or null, in which case ServerUri uses the built-in
        /// address.
        /// </summary>
        private LicGenEndpoints licGenEndpoints;

        public LicGenApiUrlBuilder()
        {
            if (TryLoadEndpoints(out LicGenEndpoints endpoints))
            {
                // Deserializing an empty file yields null, so a successful load can still store
                // null here.
                licGenEndpoints = endpoints;
            }
            else
            {
                licGenEndpoints = null;
            }
        }

        /// <summary>
        /// Rebuilt on each read: a loaded file without ServerUrl passes null to new Uri and throws
        /// ArgumentNullException, and a malformed address throws UriFormatException.
        /// </summary>
        public virtual Uri ServerUri => new Uri(licGenEndpoints != null ? licGenEndpoints.ServerUrl : ServerUrl);

        public virtual Uri LicGenUri => new Uri(new Uri(ServerUri.AbsoluteUri), LicGen);

        public virtual Uri LicGenApiUri => new Uri(LicGenUri.AbsoluteUri + LicGenApi);

        public virtual Uri WebClientApiUri => new Uri(LicGenUri.AbsoluteUri + WebClientApi);

        /// <summary>
        /// Uri + string joins the Uri's text with the constant, giving
        /// .../licgenweb/api/provisions/installer-online-request.
        /// </summary>
        public virtual Uri InstallerOnlineRequestUri => new Uri(LicGenApiUri + InstallerOnlineRequestApi);

        public virtual Uri InstallerOnlineRequestWithGoogleDataUri => new Uri(LicGenApiUri + InstallerOnlineRequestWithGoogleDataApi);

        public virtual Uri IsServerNewerVersionExist => new Uri(LicGenApiUri + InstallerIsNewerVersionExistRequestApi);

        public virtual Uri InstallerRequestUri => new Uri(LicGenApiUri + InstallerRequestApi);

        public virtual Uri WebClientRequestApiUri => new Uri(WebClientApiUri + WebClientRequestApi);

        public virtual Uri InstallerValidationRequestUri => new Uri(LicGenApiUri + InstallerValidationRequestApi);

        public virtual Uri InstallerEmailValidationRequestUri => new Uri(LicGenApiUri + InstallerEmailValidationRequestApi);

        public virtual Uri DownloadLicenseFileRequestUri => new Uri(LicGenApiUri + DownloadLicenseApi);

        public virtual Uri UpgradeLicenseRequestUri => new Uri(LicGenApiUri + UpgradeLicenseRequestApi);
        
        public virtual Uri DowngradeLicenseRequestUri => new Uri(LicGenApiUri + DowngradeLicenseRequestApi);

        public virtual Uri MarketingEmailFlagUri => new Uri(LicGenApiUri + MarketingEmailFlagApi);

        public virtual Uri WebClientLicenseRequestUri => new Uri(new Uri(ServerUrl), WebClientLicenseRequest);

        /// <summary>
        /// Returns true after a file is opened and deserialized and false on any exception, so a
        /// missing file or malformed JSON is logged, not thrown.
        /// </summary>
        private bool TryLoadEndpoints(out LicGenEndpoints licGenEndpoints)
        {
            licGenEndpoints = null;

            try
            {
                var name = "LicgenEndpoints.json";

                var path = Path.Combine(Directory.GetCurrentDirectory(), name);
                _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: attempting to load endpoints configuration from {path}");
                if (File.Exists(path))
                {
                    using (StreamReader file = File.OpenText(path))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        licGenEndpoints = (LicGenEndpoints)serializer.Deserialize(file, typeof(LicGenEndpoints));
                    }
                    _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: endpoints configuration successfully loaded.");
                    return true;
                }

                _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: {path} does not exist.");

                // Second location: the folder of the executing assembly, which can differ from the
                // current directory.
                path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name);
                _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: attempting to load endpoints from {path}");

                if (File.Exists(path))
                {
                    using (StreamReader file = File.OpenText(path))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        licGenEndpoints = (LicGenEndpoints)serializer.Deserialize(file, typeof(LicGenEndpoints));
                    }
                    _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: endpoints configuration successfully loaded.");
                    return true;
                }

                _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: {path} does not exist.");

                // The relative name resolves against the current directory, the first location
                // checked, so when neither file exists this open throws FileNotFoundException and
                // the catch returns false.
                using (StreamReader file = File.OpenText("LicgenEndpoints.json"))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    licGenEndpoints = (LicGenEndpoints)serializer.Deserialize(file, typeof(LicGenEndpoints));
                }
                _logger.Info($"LicGenApiUrlBuilder.TryLoadEndpoints: endpoints configuration successfully loaded.");
                return true;
            }
            catch (Exception e)
            {
                _logger.Error($"LicGenApiUrlBuilder.TryLoadEndpoints: failed to load endpoint from LicgenEndpoints.json. Details: {e}");
                return false;
            }
        }
    }

    /// <summary>
    /// Shape of LicgenEndpoints.json: each key maps to the property of the same name, and keys the
    /// file omits stay null.
    /// </summary>
    public class LicGenEndpoints
    {
        [JsonProperty(PropertyName = "ServerUrl")]
        public string ServerUrl { get; set; }
        [JsonProperty(PropertyName = "LicGen")]
        public string LicGen { get; set; }
        [JsonProperty(PropertyName = "LicGenApi")]
        public string LicGenApi { get; set; }
        [JsonProperty(PropertyName = "WebClientApi")]
        public string WebClientApi { get; set; }
        [JsonProperty(PropertyName = "InstallerOnlineRequestApi")]
        public string InstallerOnlineRequestApi { get; set; }
        [JsonProperty(PropertyName = "InstallerOnlineRequestWithGoogleDataApi")]
        public string InstallerOnlineRequestWithGoogleDataApi { get; set; }
        [JsonProperty(PropertyName = "InstallerIsNewerVersionExistRequestApi")]
        public string InstallerIsNewerVersionExistRequestApi { get; set; }
        [JsonProperty(PropertyName = "InstallerRequestApi")]
        public string InstallerRequestApi { get; set; }
        [JsonProperty(PropertyName = "InstallerValidationRequestApi")]
        public string InstallerValidationRequestApi { get; set; }
        [JsonProperty(PropertyName = "InstallerEmailValidationRequestApi")]
        public string InstallerEmailValidationRequestApi { get; set; }
        [JsonProperty(PropertyName = "DownloadLicenseApi")]
        public string DownloadLicenseApi { get; set; }
        [JsonProperty(PropertyName = "UpgradeLicenseRequestApi")]
        public string UpgradeLicenseRequestApi { get; set; }
        [JsonProperty(PropertyName = "DowngradeLicenseRequestApi")]
        public string DowngradeLicenseRequestApi { get; set; }
        [JsonProperty(PropertyName = "WebClientRequestApi")]
        public string WebClientRequestApi { get; set; }
        [JsonProperty(PropertyName = "MarketingEmailFlagApi")]
        public string MarketingEmailFlagApi { get; set; }
        [JsonProperty(PropertyName = "WebClientLicenseRequest")]
        public string WebClientLicenseRequest { get; set; }
    }
}
