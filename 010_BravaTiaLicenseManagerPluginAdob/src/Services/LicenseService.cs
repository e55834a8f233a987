/*
 * Talks to the Adobe admin console API through an injected HTTP executor. It reads contracts,
 * products and users page by page, and it patches a user's product license-group membership. URLs
 * come from placeholder templates filled with the instance's host, port, scheme, organization and
 * page size. The cookie container and auth headers are created once and reused on every request,
 * so calls on one instance share session cookies. GetLicenseOutputData packs the three fetched
 * lists into the stream that AdobeCloudAnalyzer.Analyze later reads.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.AdobeCloud.JSON;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Models;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Utils;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.Services
{
    public class LicenseService
    {
        private readonly IHttpRequestExecAdobe _httpClient;
        private readonly string _adminConsoleHost;
        private readonly bool _requireHttps;
        private readonly string _port;
        private readonly Token _token;
        private readonly int _pageSize;
        private readonly Dictionary<string, string> _authHeaders;
        /// <summary>
        /// Shared by every request from this instance, so cookies set by one response go out with
        /// later requests.
        /// </summary>
        private readonly CookieContainer _cookieContainer;

        #region API Calls

        /// <summary>
        /// Each "{{name}}" placeholder is replaced by BuildUrlFromTemplate. antiCache gets the
        /// current tick count, so URLs differ between calls, and page starts at 0.
        /// </summary>
        private const string GetContractsUrl =
            "http{{connectionType}}://{{host}}:{{port}}/jil-api/v2/organizations/" +
            "{{organization}}/contracts?antiCache={{timeTicks}}&page={{page}}&page_size={{pageSize}}&search_query=&sort=&sort_order=";

        private const string GetProductsUrl =
            "http{{connectionType}}://{{host}}:{{port}}/jil-api/v2/organizations/{{organization}}/" +
            "products?antiCache={{timeTicks}}&include_groups_quantity=false&page={{page}}&page_size={{pageSize}}&search_query=&sort=&sort_order=";

        private const string GetUsersUrl =
            "http{{connectionType}}://{{host}}:{{port}}/jil-api/v2/organizations/{{organization}}/users?" +
            "antiCache={{timeTicks}}&page={{page}}&page_size={{pageSize}}&productConfigurations=true&search_query=&sort=FNAME_LNAME&sort_order=ASC";

        /// <summary>
        /// "{{product}}" is not one of the fixed placeholders, so it is filled only through
        /// additionalParams, as GetUsersForProduct does.
        /// </summary>
        private const string GetUsersForProductUrl =
            "http{{connectionType}}://{{host}}:{{port}}/jil-api/v2/organizations/{{organization}}/products/{{product}}/users" +
            "?antiCache={{timeTicks}}&page={{page}}&page_size={{pageSize}}&search_query=&sort=FNAME_LNAME&sort_order=ASC";
        //json content type
        private const string UpdateLicenseUrl =
            "http{{connectionType}}://{{host}}:{{port}}/jil-api/v2/organizations/" +
            "{{organization}}/users";

        #endregion API Calls

        private static readonly ILog _logger = PluginLogger.Instance();

        /// <summary>
        /// Page size defaults to 20 and also decides when paging stops. The token must already
        /// carry AccessToken and Organization, because they are read here and in every URL.
        /// </summary>
        public LicenseService(IHttpRequestExecAdobe httpClient, string adminConsoleHost, bool requireHttps, string port, Token token,
            string apikey, int pageSize = 20)
        {
            _httpClient = httpClient;
            _adminConsoleHost = adminConsoleHost;
            _requireHttps = requireHttps;
            _port = port;
            _token = token;
            _pageSize = pageSize;
            _authHeaders = new Dictionary<string, string>();
            // Both headers are fixed at construction, so a token refreshed later is not picked up
            // by this instance.
            _authHeaders.Add("Authorization", "Bearer " + _token.AccessToken);
            _authHeaders.Add("X-Api-Key", apikey);
            _cookieContainer = new CookieContainer();
        }

        public List<ContractJSON> GetContracts()
        {
            return DoPagingRequest<ContractJSON>(GetContractsUrl);
        }

        public List<ProductJSON> GetProducts()
        {
            return DoPagingRequest<ProductJSON>(GetProductsUrl);
        }

        public List<UserJSON> GetUsers()
        {
            return DoPagingRequest<UserJSON>(GetUsersUrl);
        }

        /// <summary>
        /// Adds the "product" placeholder value so that GetUsersForProductUrl resolves to that
        /// product's users.
        /// </summary>
        public List<ProductUsersJSON> GetUsersForProduct(string productId)
        {
            var queryParams = new Dictionary<string, string> { { "product", productId } };
            return DoPagingRequest<ProductUsersJSON>(GetUsersForProductUrl, queryParams);
        }

        /// <summary>
        /// Static and independent of any connection. It serializes the three lists into one JSON
        /// string and wraps its UTF-8 bytes in a StreamReader over a MemoryStream. The stream is
        /// returned with an OK state and an empty message, so the analyzer can deserialize it back
        /// into MergedOutputData.
        /// </summary>
        public static LicenseOutput GetLicenseOutputData(List<ContractJSON> contractsRawData, List<ProductJSON> productsRawData,
            List<UserJSON> usersRawData)
        {
            MergedOutputData mergedOutput = new MergedOutputData()
            {
                Contracts = contractsRawData,
                Products = productsRawData,
                Users = usersRawData,
            };
            try
            {
                string analyseData = JSONHelper.Serialize(mergedOutput);
                StreamReader streamReader = new StreamReader(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(analyseData)));
                return new LicenseOutput
                {
                    OutputStream = streamReader,
                    Result = new OutputState
                    {
                        Key = OutputStateKey.OK,
                        Message = ""
                    }
                };
            }
            catch (Exception exc)
            {
                _logger.Error("Can't genereate license output data", exc);
                throw;
            }
        }

        /// <summary>
        /// Sends a PATCH to the organization users endpoint with op and path as body fields, sent
        /// as JSON. A 200, 202 or 204 status counts as success, and any other status returns a
        /// failure result instead of throwing. Exceptions from the request are logged with the
        /// parameters and rethrown.
        /// </summary>
        public LicenseRemovalResponse UpdateLicenseAllocation(string userId, string licenseId, string licenseGroupId,
            AdobeLicenseOperation operation)
        {
            try
            {
                var result = new LicenseRemovalResponse(false, "");
                var updateMethodParams = new Dictionary<string, string>();
                // The enum name lowercased gives "add" or "remove".
                updateMethodParams.Add("op", operation.ToString().ToLower());
                // The path selects one license group of one product for one user. For example,
                // user u1, product p1 and group g1 give "/u1/products/p1/licenseGroups/g1".
                updateMethodParams.Add("path", $"/{userId}/products/{licenseId}/licenseGroups/{licenseGroupId}");

                _httpClient.GetWebResponse(HttpRequestExecAdobe.HttpMethod.PATCH, _cookieContainer, BuildUrlFromTemplate(UpdateLicenseUrl),
                    out HttpWebResponse response, updateMethodParams, _authHeaders, contentType: HttpRequestExecAdobe.ContentType.JSON);

                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted
                    || response.StatusCode == HttpStatusCode.NoContent)
                {
                    result.Succeded = true;
                    result.Message = $"License {licenseId} released";
                    return result;
                }
                else
                {
                    _logger.Error($"Can't update license allocation. Server returned {response.StatusCode}, " +
                        $"message: {result}. Request params:userid: {userId}; licenseId: {licenseId}; operation: {operation.ToString()}");
                    result.Succeded = false;
                    result.Message = "Failed to remove license";
                    return result;
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"Can't update license allocation. Request params: userid: {userId}; licenseId: {licenseId}; operation: {operation.ToString()}",
                    exc);
                throw;
            }
        }

        /// <summary>
        /// Fixed placeholders are filled first, then any additionalParams by key. A placeholder
        /// with no value stays in the URL as literal text. The host argument overrides the
        /// configured admin console host only when it is non-null.
        /// </summary>
        private string BuildUrlFromTemplate(string template, string host = null, int page = 0, Dictionary<string, string> additionalParams = null)
        {
            try
            {
                var result = template.Replace("{{connectionType}}", _requireHttps ? "s" : "")
                    .Replace("{{host}}", host ?? _adminConsoleHost)
                    .Replace("{{port}}", _port)
                    .Replace("{{organization}}", _token.Organization)
                    .Replace("{{timeTicks}}", DateTime.Now.Ticks.ToString())
                    .Replace("{{page}}", page.ToString())
                    .Replace("{{pageSize}}", _pageSize.ToString());

                if (additionalParams != null)
                {
                    foreach (var param in additionalParams)
                    {
                        result = result.Replace("{{" + param.Key + "}}", param.Value);
                    }
                }

                return result;
            }
            catch (Exception exc)
            {
                _logger.Error($"Error while trying to build url for: {template}", exc);
                throw;
            }
        }

        /// <summary>
        /// Requests pages 0, 1, 2 and so on, appending each page's deserialized items until a page
        /// returns fewer than _pageSize items. With a page size of 20, pages of 20, 20 and 7 items
        /// take three requests and give 47 items. Exactly 40 items need a third request that
        /// returns an empty page.
        /// </summary>
        private List<T> DoPagingRequest<T>(string template, Dictionary<string, string> additionalParams = null) where T : class
        {
            try
            {
                List<T> result = new List<T>();
                int numberOfItemsInBatch = 0;
                int page = 0;

                do
                {
                    string url = BuildUrlFromTemplate(template, page: page, additionalParams: additionalParams);
                    string response = _httpClient.GetWebResponse(HttpRequestExecAdobe.HttpMethod.GET, _cookieContainer, url,
                        out HttpWebResponse httpWebResponse, headers: _authHeaders);
                    // Logs the whole response body at Info level on every page.
                    _logger.Info($"LicenseService.Get{typeof(T).Name}s for user: {_token.Email}; \n data: {response}");
                    List<T> currentPageResult = JSONHelper.Deserialise<List<T>>(response);
                    result.AddRange(currentPageResult);
                    numberOfItemsInBatch = currentPageResult.Count;
                    page++;
                } while (numberOfItemsInBatch == _pageSize);
                return result;
            }
            catch (Exception exc)
            {
                _logger.Error($"Error while trying to Get{typeof(T).Name}s", exc);
                throw;
            }
        }

        /// <summary>
        /// Its lowercased name is sent as the PATCH "op" value.
        /// </summary>
        public enum AdobeLicenseOperation
        {
            Add,
            Remove,
        }
    }
}
