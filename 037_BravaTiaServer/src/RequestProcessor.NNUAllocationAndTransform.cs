/*
 * Answers the NNU license allocation, usage and not-used requests, the group listing requests and
 * the XSLT response transform, along with helpers for exports and Windows login. Each request
 * handler builds its response object, fills it from caches, repositories or an NHibernate session,
 * and catches every exception into the response's Error instead of rethrowing. When the request
 * asks for an export, the rows are written through ExportManager and replaced by a download link.
 * Transform applies an embedded stylesheet and then passes its output to
 * UploadToFileFetchingDownloadDirectory, so a transformed reply comes back as a link or an error
 * message. The login helpers share the per-customer config service and user header cache.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using FirebirdSql.Data.FirebirdClient;
using NCrontab;
using NHibernate;
using NHibernate.Linq;
using Org.BouncyCastle.Asn1;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Export.Csv.Mapping;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.NNU;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using SeltaNo;
using SeltaNo.Shared;
using SeltaNo.Shared.IdentityExt;
using Error = BravaTia.Server.Services.DataContracts.Error;
using Json = Newtonsoft.Json.JsonConvert;
using JsonSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;

namespace BravaTia.Server
{
	public static partial class RequestProcessor
	{
		/// <summary>
		/// Takes the NNU licenses from the customer's feature statistics cache, filtered by
		/// deniedServers, and counts the allocated seats for each one from the allocation ranges.
		/// It then either picks the top rows for a chart or applies the client's sort and paging,
		/// and finally exports if asked. Failures are logged and returned in Error, so the caller
		/// always gets a response object.
		/// </summary>
		internal static GetNNUAllocationResponse GetNNUAllocation(SoapAnalyzer analyzer, IList<int> deniedServers)
        {
            var nnuAllocationResponse = new GetNNUAllocationResponse();
            try
            {
                var request = analyzer.GetRequest<GetNNUAllocationRequest>();
                var features = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache.GetNNULicenses(request, deniedServers);
                var nnuAllocs = new List<NNUAllocation>();
                PagingData paging;

			  using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, false))
				{
                    //managing transaction instead of read only as it consumes extra active session
                    using (session.BeginTransaction())
                    {
                        var _optIncludedRepository = new OptIncludedRepository(analyzer.CustomerName);
                        // Loads the ranges once for all distinct server IDs, so the loop below can
                        // filter them in memory instead of querying once per license.
                        var assetInfoRanges = _optIncludedRepository.GetAssetInfoKeywordByLicenseServers(session, features.Select(f => f.LicenseServerId).Distinct().ToList());

                        var groupRepository = new GroupRepository(analyzer.CustomerName);

                        foreach (var license in features)
                        {
                            var quantity = license.NamedQuantity.Value;

                            var allocated = 0;
                            // A range counts toward a license only when all four keys match:
                            // server ID, feature name, additional key and version.
                            var optionsRanges = assetInfoRanges.Where(range => license.LicenseServerId == range.LicenseServerId
                                                                               && license.FeatureName == range.FeatureName
                                                                               && license.AdditionalKey == range.AdditionalKey
                                                                               && license.Version == range.Version);
                            // Worked example: a Group range whose group has 3 hosts adds 3, a User
                            // range adds whatever GroupUsersCount returns for its entity ID, any
                            // other type except EveryUser adds 1, and EveryUser adds nothing. So
                            // Group(3) + one other range + EveryUser gives allocated = 4.
                            foreach (var range in optionsRanges)
                            {
                                if (range.EntityType == (int)PermissibleEntityType.Group)
                                {
                                    allocated += groupRepository.GroupHostsCount(session, range.EntityId);
                                }
                                else if (range.EntityType == (int)PermissibleEntityType.User)
                                {
                                    allocated += groupRepository.GroupUsersCount(session, range.EntityId);
                                }
                                else if (range.EntityType != (int)PermissibleEntityType.EveryUser)
                                {
                                    allocated++;

                                }
                            }

                            // Available is not clamped, so allocating more than the quantity gives
                            // a negative value; for example, quantity 10 and allocated 12 gives
                            // -2.
                            nnuAllocs.Add(new NNUAllocation
                            {
                                Vendor = license.Vendor,
                                ServerId = license.LicenseServerId,
                                ServerName = license.Server,
                                FeatureName = license.FeatureName,
                                Version = license.Version,
                                AssetInfo = license.AdditionalKey,
                                Quantity = quantity,
                                Allocated = allocated,
                                Available = quantity - allocated
                            });
                        }
                    }
                }
                // The total is taken before the chart filter and paging, so it counts every
                // license row, including rows the chart view later drops.
                nnuAllocationResponse.TotalCount = nnuAllocs.Count;

                paging = request.BaseInfo.PagingData;
                // A chart request ignores the client's paging and asks for the first
                // CHART_TOP_NUMBER_OF_RESULTS rows by Available, descending. Rows with zero or
                // negative availability are removed first.
                if (request.IsChart)
                {
                    paging = new PagingData();
                    paging.StartRecord = 0;
                    paging.NumOfRecord = CHART_TOP_NUMBER_OF_RESULTS;
                    paging.Sort = new List<string>() { "Available" };
                    paging.Direction = "desc";
                    nnuAllocs = nnuAllocs.Where(n => n.Available > 0).ToList();
                }

                var nnuQueryable = nnuAllocs.AsQueryable();
                // Exports skip sorting and paging so the whole list is written. A null paging
                // object also leaves the list in build order.
                if (!request.BaseInfo.IsExport && paging != null)
                {
                    if (!paging.Sort.IsNullOrEmpty())
                    {
                        IOrderedEnumerable<NNUAllocation> list = null;
                        bool firstTime = true;

                        // A single Direction applies to every sort field. The first field uses
                        // OrderBy and later ones use ThenBy, so earlier fields stay the primary
                        // keys.
                        foreach (string sortField in paging.Sort)
                        {
                            Func<NNUAllocation, object> predicate = CreateNNUSortExpression(sortField);

                            if (firstTime)
                            {
                                // The direction check trims and lowercases, so " ASC " counts as
                                // ascending. Any value other than "asc", including an empty one,
                                // sorts descending.
                                list = paging.Direction.ToLower().Trim() == "asc" ? nnuAllocs.OrderBy(predicate) : nnuAllocs.OrderByDescending(predicate);
                                firstTime = false;
                            }
                            else
                            {
                                list = paging.Direction.ToLower().Trim() == "asc" ? list.ThenBy(predicate) : list.ThenByDescending(predicate);
                            }
                        }
                        nnuQueryable = list.AsQueryable();
                    }

                    if (paging.HasPaging)
                    {
                        nnuAllocs = nnuQueryable.Skip(paging.StartRecord).Take(paging.NumOfRecord).ToList();
                    }
                }

                nnuAllocationResponse.Allocations = nnuAllocs;

                // The export writes the CSV from the response itself and then clears Allocations,
                // so the client receives only the download link.
                if (request.BaseInfo.IsExport)
                {
                    var filename = ExportManager.Instance().ExportCsv(nnuAllocationResponse, new NNUAllocationExportMap(),
                        "NNU_Allocation_Export", analyzer.ReqHeader, analyzer.CustomerName);
                    var exportUrl = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);

                    nnuAllocationResponse.ExportString = exportUrl;
                    nnuAllocationResponse.Allocations = null;
                }
            }
            catch (Exception e)
            {
                var errorMsg = "Failed to run GetNNUAllocation";
                nnuAllocationResponse.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, errorMsg).Error;
                _logger.Error(errorMsg, e);
            }
            return nnuAllocationResponse;
        }
		
		/// <summary>
		/// Maps a client sort field name to a key selector, and any name not listed falls back to
		/// FeatureName. The selector returns object, so numeric fields are boxed and compared
		/// through the default comparer of their runtime type.
		/// </summary>
		private static Func<NNUAllocation, object> CreateNNUSortExpression(string orderBY)
        {
            Func<NNUAllocation, object> predicate;

            switch (orderBY)
            {
                case "ServerName":
                    predicate = n => n.ServerName;
                    break;
                case "Vendor":
                    predicate = n => n.Vendor;
                    break;
                case "FeatureName":
                    predicate = n => n.FeatureName;
                    break;
                case "Version":
                    predicate = n => n.Version;
                    break;
                case "AssetInfo":
                    predicate = n => n.AssetInfo;
                    break;
                case "Quantity":
                    predicate = n => n.Quantity;
                    break;
                case "Allocated":
                    predicate = n => n.Allocated;
                    break;
                case "Available":
                    predicate = n => n.Available;
                    break;
                default:
                    predicate = n => n.FeatureName;
                    break;
            }
            return predicate;
        }
		
		/// <summary>
		/// The repository applies the server filter, paging and total count itself, so this handler
		/// only fills the response and handles the export. On failure it logs and returns the
		/// response with Error set.
		/// </summary>
		internal static GetNNUUsageResponse GetNNUUsage(SoapAnalyzer analyzer, IList<int> deniedServers)
        {
            var response = new GetNNUUsageResponse();
            try
            {
                var request = analyzer.GetNNUUsageRequest();
                var _licenseInUseRepository = new LicenseInUseRepository(analyzer.CustomerName);

                int? totalResults;
                var lius = _licenseInUseRepository.GetNNUUsage(deniedServers, request, out totalResults);

                response.Usages = lius;
                // When the repository reports no total, the number of returned rows is used as the
                // total.
                response.TotalCount = totalResults ?? lius.Count;

                if (request.BaseInfo.IsExport)
                {
                    var format = analyzer.ReqHeader.DateFormatFilename;
                    // The filename times are the request's UTC bounds shifted into the caller's
                    // time zone. For example, 00:00 UTC for a caller at UTC+2 becomes 02:00,
                    // formatted with the header's filename date format.
                    string startTime = TimeZoneInfo.ConvertTimeFromUtc(request.StartTimeUTC, analyzer.ReqHeader.TimeZoneData).ToString(format);
                    string endTime = TimeZoneInfo.ConvertTimeFromUtc(request.EndTimeUTC, analyzer.ReqHeader.TimeZoneData).ToString(format);

                    var filename = ExportManager.Instance().ExportCsv(response, new NNUUsageExportMap(),
                        $"NNU_Usage_Export_From_{startTime}_To_{endTime}", analyzer.ReqHeader, analyzer.CustomerName);
                    var exportUrl = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);

                    response.ExportString = exportUrl;
                    response.Usages = null;
                }
            }
            catch (Exception e)
            {
                var errorMsg = "Failed to run GetNNUUsage";
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, errorMsg).Error;
                _logger.Error(errorMsg, e);
            }
            return response;
        }
		
		/// <summary>
		/// Has the same shape as GetNNUUsage but asks the repository for unused NNU licenses. The
		/// repository call takes request and deniedServers in the reverse order, and the export
		/// uses the same CSV map under a different filename prefix.
		/// </summary>
		internal static GetNNUUsageResponse GetNNUNotUsed(SoapAnalyzer analyzer, IList<int> deniedServers)
        {
            var response = new GetNNUUsageResponse();
            try
            {
                var request = analyzer.GetNNUUsageRequest();
                var _licenseInUseRepository = new LicenseInUseRepository(analyzer.CustomerName);

                int? totalResults;
                var lius = _licenseInUseRepository.GetNNUNotUsed(request, deniedServers, out totalResults);

                response.Usages = lius;
                response.TotalCount = totalResults ?? lius.Count;

                if (request.BaseInfo.IsExport)
                {
                    var format = analyzer.ReqHeader.DateFormatFilename;
                    string startTime = TimeZoneInfo.ConvertTimeFromUtc(request.StartTimeUTC, analyzer.ReqHeader.TimeZoneData).ToString(format);
                    string endTime = TimeZoneInfo.ConvertTimeFromUtc(request.EndTimeUTC, analyzer.ReqHeader.TimeZoneData).ToString(format);

                    var filename = ExportManager.Instance().ExportCsv(response, new NNUUsageExportMap(),
                        $"NNU_NotUsed_Export_From_{startTime}_To_{endTime}", analyzer.ReqHeader, analyzer.CustomerName);
                    var exportUrl = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);

                    response.ExportString = exportUrl;
                    response.Usages = null;
                }
            }
            catch (Exception e)
            {
                var errorMsg = "Failed to run GetNNUNotUsed";
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, errorMsg).Error;
                _logger.Error(errorMsg, e);
            }
            return response;
        }
		
		/// <summary>
		/// Lists groups with repository-side paging, or exports them to CSV. The request cast sits
		/// outside the try block, so a request of the wrong type throws to the caller instead of
		/// filling Error. Caught failures are not logged, and only their message reaches the
		/// client.
		/// </summary>
		internal static GroupsListResponse ProcessGetGroupsList(SoapAnalyzer analyzer)
        {
	        var response = new GroupsListResponse();
	        var groupRepository = new GroupRepository(analyzer.CustomerName);
	        var request = (GroupsListRequest)analyzer.Request;
	        try
	        {
                var totalGroups = 0;
                // Senders of type None, Role, Project, Group or Filter ask for all groups. Any
                // other sender type, such as User, passes false to the repository.
                var isGetAll = request.RequestSenderType == PermissibleEntityType.None ||
                               request.RequestSenderType == PermissibleEntityType.Role ||
                               request.RequestSenderType == PermissibleEntityType.Project ||
                               request.RequestSenderType == PermissibleEntityType.Group ||
                               request.RequestSenderType == PermissibleEntityType.Filter;
                var groups = groupRepository.GetGroupsList(request.BaseInfo.PagingData, request.ShowDisabled,
			        isGetAll, analyzer.IsExport, out totalGroups);

		        response.TotalNumber = totalGroups;

		        if (analyzer.IsExport)
		        {
			        // OrEmpty turns a null result into an empty list, so an export still produces
			        // a file with no rows.
			        var groupsList = new GroupListExportable(groups.OrEmpty().ToList());
			        var filename = ExportManager.Instance().ExportCsv(groupsList, new GroupMap(),
				        "Groups", analyzer.ReqHeader, analyzer.CustomerName);
			        var exportUrl = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);

			        response.ExportString = exportUrl;
			        response.ExportContentType = ExportContentType.Link;
				}
		        else
		        {
			        // Groups are returned only in the non-export case; the export case sends just
			        // the link and its content type.
			        response.Groups = groups;
		        }
	        }
	        catch (Exception e)
	        {
		        response.Error = new Error
		        {
			        Message = "Failed to get groups list. " + e.Message
		        };
	        }
            return response;
        }
		
		/// <summary>
		/// Returns a group's users as data-contract objects, using a session only for this request.
		/// An unknown group ID yields an Error message rather than an exception.
		/// </summary>
		internal static UsersResponse ProcessGetGroupTotalUsersRequest(SoapAnalyzer analyzer)
        {
            var response = new UsersResponse();
            var _groupRepository = new GroupRepository(analyzer.CustomerName);
            var request = (GroupTotalUsersRequest)analyzer.Request;

            try
            {
				using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, true))
				{
                    var group = session.Get<Group>(request.GroupId);

                    // The group must both exist and have an ID before its users are read;
                    // otherwise the error names the requested ID.
                    if (group != null && group.ID.HasValue)
                    {
                        // Forces the group's lazy Users collection to load while the session is
                        // still open, before the repository works with it.
                        NHibernateUtil.Initialize(group.Users);
                        var users = _groupRepository.GetGroupTotalUsers(group, request.IncludeDisabled);
                        // When the repository returns null, the response carries neither users nor
                        // an error, and TotalNumOfUsers keeps its default.
                        if (users != null)
                        {
                            response.Users = users
                                .Select(u => BravaTia.Server.Services.DataContracts.User.CopyFrom(u))
                                .ToList();

                            response.TotalNumOfUsers = response.Users.Count;
                        }
                    }
                    else
                    {
                        response.Error = new Error { Message = $"A group with ID {request.GroupId} doesn't exist." };
                    }
                }
            }
            catch (Exception e)
            {
                response.Error = new Error
                {
                    Message = "Failed to get group total users. " + e.Message
                };
            }
            return response;
        }
		
		/// <summary>
		/// Runs the reply XML through an embedded XSLT chosen by message type and the header's
		/// XslFormat, then hands the result to the export upload. Whatever goes wrong inside the
		/// try block is logged, and the untouched XML is returned.
		/// </summary>
		internal static string Transform(string xml, MessageTypes messageType, IAnalyzer analyzer, IList<KeyValuePair<string, string>> parameters = null)
		{
			string extension = analyzer.ReqHeader.XslFormat;

			try
			{
				//if no extension specified so ignore the transform
				if (extension.Trim() == "")
				{
					// A blank format also skips the upload, so the caller gets the original XML
					// inline.
					return xml;
				}

				XmlDocument doc = new XmlDocument();
				// Malformed XML throws here, and the catch below then returns the input unchanged.
				doc.LoadXml(xml);

				// The calling assembly is the one searched for the embedded stylesheet. The
				// resource name is built as
				// BravaTia.Server.Xslt_files.<messageType>.<extension>.xsl.
				var assembly = Assembly.GetCallingAssembly();

				// The stream is null when no stylesheet is embedded for this pair. The
				// untransformed XML then still goes through the decode and upload steps below.
				Stream s = assembly.GetManifestResourceStream("BravaTia.Server.Xslt_files." + messageType + "." + extension + ".xsl");
				string result = xml;
				if (s != null)
				{
					XmlReader xsltReader = new XmlTextReader(s);

					XslCompiledTransform xslt = new XslCompiledTransform();

					XsltSettings settings = new XsltSettings();
					// Script blocks inside the stylesheet are allowed to run, and XmlUrlResolver
					// lets it resolve includes, imports and document() calls.
					settings.EnableScript = true;

					xslt.Load(xsltReader, settings, new XmlUrlResolver());

					StringWriter stringWriter = new StringWriter();
					XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
					xmlWriter.Formatting = Formatting.Indented;

					XsltArgumentList xslArg = null;
					if (!parameters.IsNullOrEmpty())
					{
						xslArg = new XsltArgumentList();
						foreach (var p in parameters)
						{
							// Parameters are added with an empty namespace URI, so the stylesheet
							// must declare them as plain xsl:param names. A duplicate key makes
							// AddParam throw, which ends in returning the original XML.
							xslArg.AddParam(p.Key, "", p.Value);
						}
					}

					xslt.Transform(doc, xslArg, xmlWriter);

					// Closing the writer flushes its buffer, so it must happen before the
					// StringWriter is read or the output may be cut short.
					xmlWriter.Close();

					result = stringWriter.ToString();
				}

                // For these five message types the output is HTML-decoded, so entities such as
                // "&lt;" become "<" before upload.
                if (messageType == MessageTypes.BravaTia_InUse || messageType == MessageTypes.BravaTia_InUse_Hosts
                    || messageType == MessageTypes.UpdateLogicResponse || messageType == MessageTypes.Vendor_Daemons_Response
                    || messageType == MessageTypes.LicenseProcurement)
		        {
		            result = HttpUtility.HtmlDecode(result);
                }

				//upload the file to export path if configured
				result = UploadToFileFetchingDownloadDirectory(analyzer, result, messageType, extension);
				// At this point result holds the upload outcome, which is an export message, a
				// link or an error text, not the transformed content.
				return result;
			}
			catch (Exception e)
			{
			    _logger.Error("Error transforming " + messageType + " request to " + extension + " format.", e);
			}
			return xml;
		}

		/// <summary>
		/// Writes text to the download directory and returns what the client should receive. An
		/// XmlAnalyzer gets an XML export message with the URL-encoded link, and other analyzers
		/// get the bare URL. A blank filename from ExportText is treated as failure.
		/// </summary>
		internal static string UploadToFileFetchingDownloadDirectory(IAnalyzer analyzer, string data,
			MessageTypes messageType, string extension)
		{
			string result = null;
			//upload the file to export path if configured
			var filename = ExportManager.Instance().ExportText(data, messageType.ToString(), extension, analyzer.CustomerName);
			if (!string.IsNullOrWhiteSpace(filename))
			{
				var exportUrl = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);
				if (analyzer is XmlAnalyzer)
				{
					result = XMLBuilder.BuildExportMessage(messageType, HttpUtility.UrlEncode(exportUrl));
				}
				else
				{
					result = exportUrl;
				}
			}
            else
            {
                // The path in the error message comes from the "none" customer mapping, not from
                // the requesting customer.
                string relativePath = CustomerMapper.Map["none"].Config.Get("fetch_file_download_path");
                var resultsMessage = string.Format("The configured directory [{0}] does not exist, failed to create it .", relativePath);
                // The cast to string requires ResponseBuilder to produce a string for this
                // analyzer; anything else throws here.
                result = (string)ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.InternalError, resultsMessage);

            }
            return result;
		}

		/// <summary>
		/// The stream variant passes the licensing manager's MasterId to ExportStream. Non-XML
		/// callers get a BaseResponse carrying the link with the Link content type. The error
		/// result is returned as the builder's object, without a cast.
		/// </summary>
		internal static object UploadToFileFetchingDownloadDirectory(IAnalyzer analyzer, MemoryStream data,
			MessageTypes messageType, string extension)
		{
			object result = null;
			//upload the file to export path if configured
			var filename = ExportManager.Instance().ExportStream(data, BravaTiaLicensingManager.Instance(analyzer.CustomerName).MasterId, messageType.ToString(), extension, analyzer.CustomerName);
			if (!string.IsNullOrWhiteSpace(filename))
			{
				var exportUrl = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);
				if (analyzer is XmlAnalyzer)
				{
					result = XMLBuilder.BuildExportMessage(messageType, HttpUtility.UrlEncode(exportUrl));
				}
				else
				{
					result = new BaseResponse() { ExportString = exportUrl, ExportContentType = ExportContentType.Link };
				}
			}
			else
			{
				string relativePath = CustomerMapper.Map["none"].Config.Get("fetch_file_download_path");
				var resultsMessage = string.Format("The configured directory [{0}] does not exist, failed to create it .", relativePath);
				result = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.InternalError, resultsMessage);
			}
			return result;
		}

        /// <summary>
        /// The message depends on how the login failed. A null header means the user was not found
        /// or is not allowed, and any other case is reported as an untrusted domain. The
        /// null-conditionals leave the name blank when no identity is present.
        /// </summary>
        private static string GetErrorLoginMessage(IAnalyzer analyzer, UserAuthenticationRequest request,
            UserHeader userHeader)
        {
            if (userHeader == null)
            {
                return "Failed login with windows authentication. The user " + analyzer.Authentication?.Identity?.Name +
                       " is invalid or disabled";
            }

            return "Failed login with windows authentication. Untrusted domain " + analyzer.Authentication?.Identity?.DomainName();
        }

        /// <summary>
        /// Returns false whenever trusted authentication is disabled. Otherwise it returns true
        /// only when an identity exists and its domain equals a configured trusted domain, ignoring
        /// case; for example, "CORP" matches "corp".
        /// </summary>
        private static bool IsTrustedDomain(IAnalyzer analyzer, log4net.ILog logger)
        {
            var configService = GetConfigService(analyzer);

            if (configService.EnabledTrustedAuthentication())
            {
                var res = analyzer.Authentication?.Identity != null && configService.GetTrustedDomains().Any(d =>
                              analyzer.Authentication.Identity.DomainName()
                                  .Equals(d, StringComparison.OrdinalIgnoreCase));

                logger.DebugFormatEx($"User's domain: {analyzer.Authentication.Identity.DomainName()} is {(res ? "" : "not")} defined as trusted in BravaTia config");
                return res;
            }

            logger.DebugFormatEx($"User {analyzer.Authentication.Identity.UserName()} tried to login, but trusted authentication is disabled in BravaTia config");
            return false;
        }

        /// <summary>
        /// Looks up the name in lowercase, so "JDoe" and "jdoe" hit the same cache entry. A header
        /// with ID -1 is returned only when the guest account is enabled in config. A missing or
        /// rejected header gives null, which GetErrorLoginMessage reports as an invalid or disabled
        /// user.
        /// </summary>
        private static UserHeader FindUser(string userName, IAnalyzer analyzer, log4net.ILog logger)
        {
            var userHeaderCache = GetUserHeaderCache(analyzer);
            var configService = GetConfigService(analyzer);
            var username = userName.ToLower();
            var header = userHeaderCache.Get(username);
            if (header != null && (header.ID != -1 || configService.GetEnableGuestAccount()))
            {
                return header;
            }

            return null;
        }

        /// <summary>
        /// Drops every entry from the analyzer's user header cache, not just one user, so later
        /// FindUser calls see none of the old headers.
        /// </summary>
        private static void CleanUserCache(IAnalyzer analyzer)
        {
            var userHeaderCache = GetUserHeaderCache(analyzer);
            userHeaderCache.RemoveAll();
        }
	}
}
