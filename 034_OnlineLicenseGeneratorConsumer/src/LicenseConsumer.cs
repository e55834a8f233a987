/*
 * Client for a remote license service. Most public methods join request-context fields into a
 * pipe-separated key=value string. They Base64-encode its UTF-8 bytes, URL-encode that, append it
 * to an endpoint URI from LicGenApiUrlBuilder, GET it through RequestExecutor and parse the JSON
 * body with DeserializeWebResponse. Caught failures come back as null plus the out error text, but
 * an HTTP protocol error whose body parses is returned as a response context. Upgrade and
 * downgrade send the analytics call first and then upload a file. DownloadLicenseFile skips the
 * executor and streams the body to disk under a lock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

using log4net;

using Newtonsoft.Json;

using OnlineLicenseGeneratorConsumer.LicGenApi;
using OnlineLicenseGeneratorConsumer.RequestController;
using OnlineLicenseGeneratorConsumer.ResponseDataContexts;

using System.Web;


namespace OnlineLicenseGeneratorConsumer
{
    /// <summary>
    /// Holds no per-call state: its fields are the injected dependencies, a static logger and the
    /// lock used only by DownloadLicenseFile.
    /// </summary>
    public class LicenseConsumer : ILicenseConsumer
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseConsumer));

        /// <summary>
        /// Gives each endpoint's base URI. Payloads are appended to its AbsoluteUri with nothing in
        /// between, so each URI must already end where the encoded text belongs.
        /// </summary>
        private readonly ILicGenApiUrlBuilder LicGenApiUrlBuilder;
        /// <summary>
        /// Sends the GETs and file uploads; GETs that carry analytics data also pass the user agent
        /// and accept-language from GoogleAnalyticsInfo.
        /// </summary>
        private readonly IRequestExecutor RequestExecutor;

        /// <summary>
        /// Taken only in DownloadLicenseFile, so downloads through one instance run one at a time
        /// without blocking the other calls.
        /// </summary>
        private readonly object syncObject = new object();


        /// <summary>
        /// Stores the dependencies unchecked; a null one shows up later as an exception that the
        /// calling method catches and reports through its error text or a false result.
        /// </summary>
        public LicenseConsumer(ILicGenApiUrlBuilder licGenApiUrlBuilder, IRequestExecutor requestExecutor)
        {
            LicGenApiUrlBuilder = licGenApiUrlBuilder;
            RequestExecutor = requestExecutor;
        }


        /// <summary>
        /// Counts any non-null response from the online-check URI as online, without reading its
        /// body; a null response or any exception, which is logged, gives false.
        /// </summary>
        public bool IsLicenseGeneratorOnline()
        {
            try
            {
                using (var response = RequestExecutor.ExecuteGetRequest(LicGenApiUrlBuilder.InstallerOnlineRequestUri))
                {
                    if (response != null)
                        return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sends server identity, product version and analytics fields in one encoded GET and
        /// returns the parsed reply. On failure it returns null with error set. An HTTP protocol
        /// error with a parseable body instead returns that body's context while error still holds
        /// the exception message, so callers must check both.
        /// </summary>
        public CheckNewerVersionResponseDataContext IsServerNewerVersionExist(RequestDataContexts.CheckNewerVersionRequestDataContext dataContext, out string error)
        {
            // Stays empty only on the success path; a null result with an empty error means the
            // server sent an empty body.
            error = string.Empty;

            try
            {
                #region Prepare parameters and base64 encoding

                string serverName = dataContext.ServerInfo.ServerName;
                string serverMac = dataContext.ServerInfo.ServerMac;
                // Guid.ToString gives the hyphenated 36-character form, such as
                // 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
                string uniqueId = dataContext.ServerInfo.UniqueId.ToString();

                string productVersion = dataContext.Version;

                string gaPixel = dataContext.GoogleAnalyticsInfo.GaPixel ? "1" : "0";
                string gaCategory = dataContext.GoogleAnalyticsInfo.Category.ToString();
                string gaAction = dataContext.GoogleAnalyticsInfo.Action;
                string gaLabel = dataContext.GoogleAnalyticsInfo.Label;

                // Null values concatenate as empty text, so a null Label ends the payload with
                // |gael=; this payload has no trailing pipe, unlike the customer and validation
                // ones.
                string serverInfoContent =
                    "serverName=" + serverName +
                    "|serverMac=" + serverMac +
                    "|uniqueId=" + uniqueId +
                    "|version=" + productVersion +
                    "|gaPixel=" + gaPixel +
                    "|gaec=" + gaCategory +
                    "|gaea=" + gaAction +
                    "|gael=" + gaLabel;
                
                // Base64 output can contain +, / and =, which the URL encoding escapes: the text
                // ab becomes YWI= and then YWI%3d, keeping the payload intact inside the URI.
                string base64ServerInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(serverInfoContent));
                base64ServerInfo = HttpUtility.UrlEncode(base64ServerInfo, Encoding.UTF8);

                #endregion

                string requestUri = LicGenApiUrlBuilder.IsServerNewerVersionExist.AbsoluteUri + base64ServerInfo;

                string userAgent = dataContext.GoogleAnalyticsInfo.UserAgent;
                string acceptLanguage = dataContext.GoogleAnalyticsInfo.AcceptLanguage;
                // The response is disposed after DeserializeWebResponse returns; the exceptions it
                // throws for a null stream or unparseable JSON land in the generic catch below.
                using (var response = RequestExecutor.ExecuteGetRequest(new Uri(requestUri), userAgent, acceptLanguage))
                {
                    return DeserializeWebResponse<CheckNewerVersionResponseDataContext>(response);
                }
            }
            catch (WebException wex)
            {
                _logger.Error(wex.Message);
                error = wex.Message;

                // A protocol error means the server answered with an error status. Its body is
                // parsed into the same response type and returned if that works; otherwise the
                // method falls through to null.
                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out CheckNewerVersionResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(error);
            }

            return null;
        }

        /// <summary>
        /// Same encoding and error contract as IsServerNewerVersionExist, minus the version field.
        /// The upgrade and downgrade calls use it as a gate and read only the error text it leaves.
        /// </summary>
        public LicGenResponseDataContext SendGoogleAnalyticsData(RequestDataContexts.GoogleAnalyticsRequestDataContext dataContext, out string error)
        {
            error = string.Empty;

            try
            {
                #region Prepare parameters and base64 encoding

                string serverName = dataContext.ServerInfo.ServerName;
                string serverMac = dataContext.ServerInfo.ServerMac;
                string uniqueId = dataContext.ServerInfo.UniqueId.ToString();

                string gaPixel = dataContext.GoogleAnalyticsInfo.GaPixel ? "1" : "0";
                string gaCategory = dataContext.GoogleAnalyticsInfo.Category.ToString();
                string gaAction = dataContext.GoogleAnalyticsInfo.Action;
                string gaLabel = dataContext.GoogleAnalyticsInfo.Label;

                // Same fields as the version-check payload minus version, also without a trailing
                // pipe.
                string serverInfoContent =
                    "serverName=" + serverName +
                    "|serverMac=" + serverMac +
                    "|uniqueId=" + uniqueId +
                    "|gaPixel=" + gaPixel +
                    "|gaec=" + gaCategory +
                    "|gaea=" + gaAction +
                    "|gael=" + gaLabel;

                string base64ServerInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(serverInfoContent));
                base64ServerInfo = HttpUtility.UrlEncode(base64ServerInfo, Encoding.UTF8);

                #endregion

                string requestUri = LicGenApiUrlBuilder.InstallerOnlineRequestWithGoogleDataUri.AbsoluteUri + base64ServerInfo;

                string userAgent = dataContext.GoogleAnalyticsInfo.UserAgent;
                string acceptLanguage = dataContext.GoogleAnalyticsInfo.AcceptLanguage;
                using (var response = RequestExecutor.ExecuteGetRequest(new Uri(requestUri), userAgent, acceptLanguage))
                {
                    return DeserializeWebResponse<LicGenResponseDataContext>(response);
                }
            }
            catch (WebException wex)
            {
                _logger.Error(wex.Message);
                error = wex.Message;

                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out LicGenResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(error);
            }

            return null;
        }

        /// <summary>
        /// Sends customer contact, product and server details with the marketing-email and
        /// analytics flags; a parseable reply adds masterId to the license fields.
        /// </summary>
        public CustomerLicGenResponseDataContext SendCustomerData(RequestDataContexts.CustomerRequestDataContext dataContext, out string error)
        {
            error = string.Empty;

            try
            {
                #region Prepare parameters and base64 encoding

                string firstName = dataContext.CustomerInfo.FirstName;
                string lastName = dataContext.CustomerInfo.LastName;
                string email = dataContext.CustomerInfo.Email;
                string phone = dataContext.CustomerInfo.Phone;
                string company = dataContext.CustomerInfo.Company;

                string product = dataContext.ProductInfo.Product;
                string configurationName = dataContext.ProductInfo.ConfigurationName;

                string serverName = dataContext.ServerInfo.ServerName;
                string serverMac = dataContext.ServerInfo.ServerMac;
                string uniqueId = dataContext.ServerInfo.UniqueId.ToString();

                // IsMarketingEmail true becomes marketingEmail=1, false becomes 0.
                string marketingEmail = dataContext.CustomerInfo.IsMarketingEmail ? "1" : "0";

                string gaPixel = dataContext.GoogleAnalyticsInfo.GaPixel ? "1" : "0";
                string gaCategory = dataContext.GoogleAnalyticsInfo.Category.ToString();
                string gaAction = dataContext.GoogleAnalyticsInfo.Action;
                string gaLabel = dataContext.GoogleAnalyticsInfo.Label;


                // Ends with a trailing pipe, as the validation payload does; empty or null fields
                // still appear with their key, e.g. |company=|.
                string serverInfoContent =
                    "firstname=" + firstName +
                    "|lastname=" + lastName +
                    "|email=" + email +
                    "|phone=" + phone +
                    "|company=" + company +
                    "|product=" + product +
                    "|configurationName=" + configurationName +
                    "|serverName=" + serverName +
                    "|serverMac=" + serverMac +
                    "|uniqueId=" + uniqueId +
                    "|marketingEmail=" + marketingEmail +
                    "|gaPixel=" + gaPixel +
                    "|gaec=" + gaCategory +
                    "|gaea=" + gaAction +
                    "|gael=" + gaLabel + 
                    "|";

                string base64ServerInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(serverInfoContent));
                base64ServerInfo = HttpUtility.UrlEncode(base64ServerInfo, Encoding.UTF8);

                #endregion

                string requestUri = LicGenApiUrlBuilder.InstallerRequestUri.AbsoluteUri + base64ServerInfo;

                string userAgent = dataContext.GoogleAnalyticsInfo.UserAgent;
                string acceptLanguage = dataContext.GoogleAnalyticsInfo.AcceptLanguage;
                using (var response = RequestExecutor.ExecuteGetRequest(new Uri(requestUri), userAgent, acceptLanguage))
                {
                    return DeserializeWebResponse<CustomerLicGenResponseDataContext>(response);
                }
            }
            catch (WebException wex)
            {
                _logger.Error(wex.Message);
                error = wex.Message;

                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out CustomerLicGenResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Sends a validation code and installation plan with server and analytics fields; same
        /// error contract as the other GET methods.
        /// </summary>
        public LicenseLicGenResponseDataContext SendValidationData(
            RequestDataContexts.ValidationRequestDataContext dataContext, out string error)
        {
            error = string.Empty;

            try
            {
                #region Prepare parameters and base64 encoding

                string validationCode = dataContext.ValidationInfo.ValidationCode;
                // The installation plan goes out under the key configurationName.
                string configurationName = dataContext.ValidationInfo.InstallationPlan;

                string serverName = dataContext.ServerInfo.ServerName;
                string serverMac = dataContext.ServerInfo.ServerMac;
                string uniqueId = dataContext.ServerInfo.UniqueId.ToString();

                string gaPixel = dataContext.GoogleAnalyticsInfo.GaPixel ? "1" : "0";
                string gaCategory = dataContext.GoogleAnalyticsInfo.Category.ToString();
                string gaAction = dataContext.GoogleAnalyticsInfo.Action;
                string gaLabel = dataContext.GoogleAnalyticsInfo.Label;


                // Ends with a trailing pipe like the customer payload; a null ValidationCode still
                // sends the key with an empty value.
                string requestContent = "validationCode=" + validationCode +
                                        "|configurationName=" + configurationName +
                                        "|serverName=" + serverName +
                                        "|serverMac=" + serverMac +
                                        "|uniqueId=" + uniqueId +
                                        "|gaPixel=" + gaPixel +
                                        "|gaec=" + gaCategory +
                                        "|gaea=" + gaAction +
                                        "|gael=" + gaLabel + "|";

                string base64ServerInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(requestContent));
                base64ServerInfo = HttpUtility.UrlEncode(base64ServerInfo, Encoding.UTF8);

                #endregion

                string requestUri = LicGenApiUrlBuilder.InstallerValidationRequestUri.AbsoluteUri + base64ServerInfo;

                string userAgent = dataContext.GoogleAnalyticsInfo.UserAgent;
                string acceptLanguage = dataContext.GoogleAnalyticsInfo.AcceptLanguage;
                using (var response = RequestExecutor.ExecuteGetRequest(new Uri(requestUri), userAgent, acceptLanguage))
                {
                    return DeserializeWebResponse<LicenseLicGenResponseDataContext>(response);
                }
            }
            catch (WebException wex)
            {
                _logger.Error(wex.Message);
                error = wex.Message;

                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out LicenseLicGenResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(error);
            }

            return null;
        }


        /// <summary>
        /// Sends only the installation plan, as configurationName, and server identity in a
        /// four-field payload with no trailing pipe. It has no analytics fields, so the GET uses
        /// the executor overload without user agent or accept-language.
        /// </summary>
        public LicenseLicGenResponseDataContext SendEmailValidationData(
            RequestDataContexts.EmailValidationRequestDataContext dataContext, out string error)
        {
            error = string.Empty;

            try
            {
                #region Prepare parameters and base64 encoding

                string configurationName = dataContext.InstallationPlan;

                string serverName = dataContext.ServerInfo.ServerName;
                string serverMac = dataContext.ServerInfo.ServerMac;
                string uniqueId = dataContext.ServerInfo.UniqueId.ToString();

                string requestContent =
                    "configurationName=" + configurationName +
                    "|serverName=" + serverName +
                    "|serverMac=" + serverMac +
                    "|uniqueId=" + uniqueId;

                string base64ServerInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(requestContent));
                base64ServerInfo = HttpUtility.UrlEncode(base64ServerInfo, Encoding.UTF8);

                #endregion

                string requestUri = LicGenApiUrlBuilder.InstallerEmailValidationRequestUri.AbsoluteUri + base64ServerInfo;

                using (var response = RequestExecutor.ExecuteGetRequest(new Uri(requestUri)))
                {
                    return DeserializeWebResponse<LicenseLicGenResponseDataContext>(response);
                }
            }
            catch (WebException wex)
            {
                _logger.Error(wex.Message);
                error = wex.Message;

                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out LicenseLicGenResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(error);
            }

            return null;
        }

        /// <summary>
        /// Downloads the file at the request's URI into its target directory, naming it from the
        /// Content-Disposition header. Returns the new file's FileInfo, or null with error set;
        /// nothing is logged, unlike the GET methods.
        /// </summary>
        public FileInfo DownloadLicenseFile(RequestDataContexts.DownloadLicenseFileRequestDataContext dataContext,
                                            out string error)
        {
            FileInfo downloadedFileInfo = null;
            error = string.Empty;

            try
            {
                // Held across the request, header parsing and file write.
                lock (syncObject)
                {
                    // Uses HttpWebRequest directly rather than RequestExecutor, so no user agent
                    // or accept-language is set here.
                    var request = (HttpWebRequest)WebRequest.Create(dataContext.DownloadLicenseFileInfo.FileDownloadUri);
                    request.Method = "GET";

                    using (var httpResponse = (HttpWebResponse)request.GetResponse())
                    {
                        // Takes the second ;-separated part of the header: attachment;
                        // filename="lic%20a.lic" gives lic%20a.lic after removing the key and
                        // quotes. A missing header or one without a semicolon throws and is caught
                        // below as an error.
                        string fileName = httpResponse.Headers["Content-Disposition"].Split(';')[1]
                                       .Replace("filename=", string.Empty).Replace("\"", "").Trim();

                        // Percent-escapes are decoded, so lic%20a.lic becomes lic a.lic.
                        fileName = Uri.UnescapeDataString(fileName);

                        string targetDirPath = Path.GetFullPath(dataContext.DownloadLicenseFileInfo.FileDownloadTargetDirPath.FullName);
                        // GetFullPath resolves .. segments, so a name of ..\x.lic with target C:\t
                        // gives C:\x.lic, which the check below rejects.
                        string downloadFilePath = Path.GetFullPath(Path.Combine(targetDirPath, fileName));

                        // Adding the separator keeps a sibling path such as C:\t2\x.lic from
                        // passing for target C:\t; the check ignores case.
                        string targetDirPrefix = targetDirPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                                                     ? targetDirPath
                                                     : targetDirPath + Path.DirectorySeparatorChar;

                        // Throws before any file is created; the generic catch turns it into the
                        // error text and a null result.
                        if (!downloadFilePath.StartsWith(targetDirPrefix, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("The downloaded file name '" + fileName + "' does not resolve to a path inside the target directory.");

                        using (var responseStream = httpResponse.GetResponseStream())
                        {
                            // A null stream writes nothing and returns null with an empty error.
                            if (responseStream != null)
                            {
                                var buffer = new byte[1024];

                                // File.Create replaces an existing file of the same name; the body
                                // is copied in 1024-byte chunks until Read returns 0.
                                using (var downloadStream = File.Create(downloadFilePath))
                                {
                                    int bytesReceived;
                                    while ((bytesReceived = responseStream.Read(buffer, 0, 1024)) != 0)
                                    {
                                        downloadStream.Write(buffer, 0, bytesReceived);
                                    }
                                }

                                // The FileInfo is created only after the file stream is closed, so
                                // it describes the complete download.
                                downloadedFileInfo = new FileInfo(downloadFilePath);
                            }
                        }
                    }
                }
            }
            catch (WebException we)
            {
                error = we.Message;

                // Failures without an HTTP reply, such as a connection error, return null with
                // only the exception message.
                if (we.Status != WebExceptionStatus.ProtocolError || we.Response == null)
                    return downloadedFileInfo;

                using (var errorResponseStream = ((HttpWebResponse)we.Response).GetResponseStream())
                {
                    if (errorResponseStream == null)
                        return downloadedFileInfo;

                    // On an HTTP error status the raw error body is appended after a newline,
                    // without parsing.
                    string errorResponse = new StreamReader(errorResponseStream).ReadToEnd();
                    error += Environment.NewLine;
                    error += errorResponse;
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }

            return downloadedFileInfo;
        }

        /// <summary>
        /// Sends the analytics call built from this request's ServerInfo and GoogleAnalyticsInfo
        /// first. Any error text it leaves, even after returning a parsed error body, stops the
        /// method with null before the license file is uploaded.
        /// </summary>
        public LicenseLicGenResponseDataContext SendDowngradeLicenseRequest(RequestDataContexts.DowngradeLicenseRequestDataContext dataContext, out string error)
        {
            error = string.Empty;

            try
            {
                var googleRequestContext =
                    new RequestDataContexts.GoogleAnalyticsRequestDataContext(dataContext.ServerInfo, dataContext.GoogleAnalyticsInfo);
                // Only the error text matters here; the analytics response itself is discarded.
                this.SendGoogleAnalyticsData(googleRequestContext, out error);

                if (!string.IsNullOrEmpty(error))
                    return null;

                // The upload's own out error replaces the analytics one; exceptions it throws are
                // handled by the catches below.
                return this.UploadFileRequest<LicenseLicGenResponseDataContext>(LicGenApiUrlBuilder.DowngradeLicenseRequestUri,
                                                                                dataContext.UploadLicenseFileInfo.LicenseFileInfo,
                                                                                out error);
            }
            catch (WebException wex)
            {
                error = wex.Message;

                // Same protocol-error handling as the GET methods, but nothing is logged.
                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out LicenseLicGenResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                error = httpRequestException.Message;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Same two-step flow as SendDowngradeLicenseRequest, uploading to UpgradeLicenseRequestUri
        /// instead.
        /// </summary>
        public LicenseLicGenResponseDataContext SendUpgradeLicenseRequest(RequestDataContexts.UpgradeLicenseRequestDataContext dataContext, out string error)
        {
            error = string.Empty;
            
            try
            {
                var googleRequestContext =
                    new RequestDataContexts.GoogleAnalyticsRequestDataContext(dataContext.ServerInfo, dataContext.GoogleAnalyticsInfo);
                this.SendGoogleAnalyticsData(googleRequestContext, out error);

                if (!string.IsNullOrEmpty(error))
                    return null;

                return this.UploadFileRequest<LicenseLicGenResponseDataContext>(LicGenApiUrlBuilder.UpgradeLicenseRequestUri,
                                                                                dataContext.UploadLicenseFileInfo.LicenseFileInfo,
                                                                                out error);
            }
            catch (WebException wex)
            {
                error = wex.Message;

                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out LicenseLicGenResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                error = httpRequestException.Message;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Fetches the marketingEmail flag for this server identity and the given master id, sent
        /// as installerMasterId, through the GET overload without analytics headers.
        /// </summary>
        public MarketingEmailFlagResponseDataContext IsMarketingEmail(RequestDataContexts.MarketingEmailFlagRequestDataContext dataContext, out string error)
        {
            error = string.Empty;

            try
            {
                #region Prepare parameters and base64 encoding

                string serverName = dataContext.ServerInfo.ServerName;
                string serverMac = dataContext.ServerInfo.ServerMac;
                string uniqueId = dataContext.ServerInfo.UniqueId.ToString();
                string masterId = dataContext.MasterId;

                string serverInfoContent =
                    "serverName=" + serverName +
                    "|serverMac=" + serverMac +
                    "|uniqueId=" + uniqueId +
                    "|installerMasterId=" + masterId;

                // Encoded the same way as every other payload: UTF-8, Base64, then URL encoding.
                string base64ServerInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(serverInfoContent));
                base64ServerInfo = HttpUtility.UrlEncode(base64ServerInfo, Encoding.UTF8);

                #endregion

                string requestUri = LicGenApiUrlBuilder.MarketingEmailFlagUri.AbsoluteUri + base64ServerInfo;

                using (var response = RequestExecutor.ExecuteGetRequest(new Uri(requestUri)))
                {
                    return DeserializeWebResponse<MarketingEmailFlagResponseDataContext>(response);
                }
            }
            catch (WebException wex)
            {
                _logger.Error(wex.Message);
                error = wex.Message;

                if (wex.Status == WebExceptionStatus.ProtocolError && wex.Response != null)
                {
                    if (TryDeserializeWebException(wex, out MarketingEmailFlagResponseDataContext responseDataContext))
                        return responseDataContext;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error(error);
            }

            return null;
        }


        /// <summary>
        /// Blocks on the async stream read via Result and returns the whole body as text, or an
        /// empty string when the stream is null.
        /// </summary>
        private string ReadHttpResponseMessageText(HttpResponseMessage httpResponse)
        {
            using (Stream streamData = httpResponse.Content.ReadAsStreamAsync().Result)
            {
                if (streamData != null)
                    return new StreamReader(streamData).ReadToEnd();
            }

            return string.Empty;
        }

        /// <summary>
        /// Uploads the file and always tries to parse the reply, even for an error status. error
        /// holds the raw body on a non-success status unless a parse failure overwrites it. A 400
        /// reply of {"errors":{...}} returns a context with Errors set and error equal to that
        /// text.
        /// </summary>
        private TResponseDataContext UploadFileRequest<TResponseDataContext>(Uri uri, FileInfo fileInfo, out string error)
        {
            error = string.Empty;

            HttpResponseMessage response = RequestExecutor.ExecuteUploadFileRequest(uri, fileInfo);
            // Nothing here is caught, so exceptions from the upload or the body read propagate to
            // the calling method's catches.
            string responseText = this.ReadHttpResponseMessageText(response);

            if (!response.IsSuccessStatusCode)
                error = responseText;

            var responseDataContext = TryDeserializeJsonText<TResponseDataContext>(responseText, out string deserializationError);

            if (!string.IsNullOrEmpty(deserializationError))
                error = deserializationError;

            return responseDataContext;
        }


        /// <summary>
        /// Reads the whole body; an empty body returns default, which is null for these response
        /// types. A null stream or unparseable JSON throws an Exception whose message the public
        /// methods copy into error.
        /// </summary>
        private TResponseDataContext DeserializeWebResponse<TResponseDataContext>(WebResponse response)
        {
            using (var responseStream = response.GetResponseStream())
            {
                if (responseStream == null)
                    throw new Exception("Data stream object is null.");

                var responseText = new StreamReader(responseStream).ReadToEnd();

                if (string.IsNullOrEmpty(responseText))
                    return default(TResponseDataContext);

                var dataContext = TryDeserializeJsonText<TResponseDataContext>(responseText, out string deserializationError);

                if (dataContext == null)
                    throw new Exception(deserializationError);

                return dataContext;
            }
        }

        /// <summary>
        /// Turns a parse failure into a message that embeds the full input text and returns default
        /// instead of throwing.
        /// </summary>
        private static TResponseDataContext TryDeserializeJsonText<TResponseDataContext>(string jsonText, out string deserializationError)
        {
            deserializationError = string.Empty;

            try
            {
                return JsonConvert.DeserializeObject<TResponseDataContext>(jsonText);
            }
            catch (Exception exception)
            {
                deserializationError =
                    "Failed to deserialize JSON text. Input text: " + jsonText + ". Deserialization error " + exception.Message + ".";
            }

            return default(TResponseDataContext);
        }

        /// <summary>
        /// Parses the body of an error response. An empty body still returns true with dataContext
        /// null, so the caller returns null anyway; a parse failure is logged and returns false.
        /// </summary>
        private bool TryDeserializeWebException<TResponseDataContext>(WebException webException, out TResponseDataContext dataContext)
        {
            dataContext = default(TResponseDataContext);

            try
            {
                dataContext = this.DeserializeWebResponse<TResponseDataContext>(webException.Response);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }
    }
}
