/*
 * Serves a group of SOAP requests: TokenFlex queries and exports, a one-day TokenFlex computation,
 * unique users and workstations per vendor, user anonymization, LDAP sync reset, license manager
 * file listing, fetching and fetch status, file fetch configuration, and the unmanaged vendor
 * list. Each method receives a SoapAnalyzer that carries the customer name and the typed request,
 * and builds a response object. The TokenFlex methods first check the customer's TokenFlex license
 * and then the vendor, before reaching a repository. Per-customer state comes from
 * CustomerMapper.Map and the licensing manager, while ExportManager and SyncManager are reached
 * through Instance(). Most methods catch exceptions and report them in the response's Error
 * instead of throwing.
 */
using log4net;
using Newtonsoft.Json;
using NHibernate;
using BravaTia.LicenseManager.MitaRex;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.TokenFlex;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BravaTia.Server.Logic;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Export.Csv.Mapping;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Utils;
using BravaTia.Shared.Enums;
using BravaTia.Shared;
using System.Drawing.Text;
using BravaTia.Server.Logic.Licensing;
using Newtonsoft.Json.Linq;
using BravaTia.Server.Logic.TokenFlex;
using BravaTia.Server.Logic.LDAP;
using BravaTia.Server.DAL.Repositories.LDAP;
using CsvHelper.Configuration.Attributes;
using System.Data;
using System.IO.Compression;
using System.ComponentModel;
using System.Data.Common;
using FluentNHibernate.Testing.Values;
using FirebirdSql.Data.FirebirdClient;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using BravaTia.Server.Logic.Export.Csv;
using NHibernate.Linq;
using System.ServiceModel.Channels;
using BravaTia.Server.Services;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Returns the vendor's license servers as ID, name and enabled entries. They are read from
        /// the customer's in-memory features statistics cache, and the repository is used only to
        /// reject an unknown vendor.
        /// </summary>
        internal static Server.Services.DataContracts.TokenFlex.TokenFlexLicenseServersResponse GetTokenFlexLicenseServers(SoapAnalyzer analyzer, List<int> deniedServers)
        {
            var res = new Server.Services.DataContracts.TokenFlex.TokenFlexLicenseServersResponse();
            try
            {
                // License gate shared by the TokenFlex methods here: without TokenFlex in the
                // customer's license the call returns at once with an Unlicensed error and opens
                // no repository.
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.Unlicensed, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return res;
                }

                // This is a direct cast, so a request of another type throws InvalidCastException,
                // which the catch below reports as the generic DbException error.
                TokenFlexLicenseServersRequest req = ((TokenFlexLicenseServersRequest)analyzer.Request);

                var tflexRepo = new TokenFlexRepository(analyzer.CustomerName);
                var existingVendor = tflexRepo.GetVendor(req.Vendor);
                // An unknown vendor is reported under the DbException code with the vendor name in
                // the message, and LicenseServers stays unset.
                if (existingVendor == null)
                {
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, $"Vendor {req.Vendor} doesn't exist").Error;
                    return res;
                }

                var cache = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;
                // deniedServers and the true flag go to the cache lookup unchanged.
                // LicenseServerEnabled is a character flag, turned into a bool by CharBool.IsTrue.
                res.LicenseServers = cache.GetTokenFlexLicenseServersOfVendor(req.Vendor, true, deniedServers).Select(fs => new TokenFlexLicenseServer()
                    {
                        ID = fs.LicenseServerId,
                        Name = fs.Server,
                        Enabled = CharBool.IsTrue(fs.LicenseServerEnabled),
                    }).ToList();
            }
            catch (Exception e)
            {
                res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, "Failed to Get TokenFlex License Servers").Error;
                _logger.Error("Failed to run GetTokenFlexLicenseServers", e);
            }
            return res;
        }

        /// <summary>
        /// Returns aggregated TokenFlex usage for a vendor, grouped as the request asks. For an
        /// export request it writes the same rows to a CSV file and returns only a download link.
        /// </summary>
        internal static Server.Services.DataContracts.TokenFlex.TokenFlexUsageResponse GetTokenFlexUsage(SoapAnalyzer analyzer, List<int> deniedServers)
        {
            var res = new Server.Services.DataContracts.TokenFlex.TokenFlexUsageResponse();

            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.Unlicensed, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return res;
                }

                var req = analyzer.GetTokenFlexUsageRequest();

                var tflexRepo = new TokenFlexRepository(analyzer.CustomerName);
                var existingVendor = tflexRepo.GetVendor(req.Vendor);
                if (existingVendor == null)
                {
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, $"Vendor {req.Vendor} doesn't exist").Error;
                    return res;
                }

                var usageRepo = new TFlexUsageRepository(analyzer.CustomerName);

                // The repository reports the full match count through totalResults, which may be
                // null. The builder then replaces res, so any later exception sets Error on the
                // built response.
                int? totalResults;
                res = SoapBuilder.BuildTokenFlexUsageResponse(usageRepo.GetTokenUsage(deniedServers, req, out totalResults), totalResults, req, analyzer.ReqHeader);

                // In the export branch the rows already in res feed the CSV writer, so the file
                // holds what the call would otherwise return. The map formats cells with
                // DateFormat, while the file name uses DateFormatFilename.
                if (req.BaseInfo.IsExport)
                {
                    string format = analyzer.ReqHeader.DateFormatFilename;
                    TFlexUsageExportMap map = new TFlexUsageExportMap(req, analyzer.ReqHeader.DateFormat);
                    // The file name joins the grouping type, the grouping period and the invariant
                    // start and end dates, so exports with different parameters get different
                    // names.
                    var filename = ExportManager.Instance().ExportCsv<TokenFlexAggregatedUsage>(res, map, $"TokenFlex_Usage_Export_By_{req.GroupByType}_By_{req.GroupByPeriod}_From_{req.StartDateInvariant.ToString(format)}_To_{req.EndDateInvariant.ToString(format)}",
                            analyzer.ReqHeader,
                            analyzer.CustomerName);
                    string link = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);
                    res.ExportString = link;
                    // Usages is cleared so that an export response carries only the link in
                    // ExportString, not the data set as well.
                    res.Usages = null;
                }
            }
            catch (Exception e)
            {
                res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, "Failed to Get TokenFlex Usage").Error;
                _logger.Error("Failed to run GetTokenFlexUsage", e);
            }
            return res;
        }

        /// <summary>
        /// Returns the vendor's double-consumption records for the requested period, or, when
        /// exporting, a download link to a CSV of them, in the same way as GetTokenFlexUsage.
        /// </summary>
        internal static Server.Services.DataContracts.TokenFlex.TokenFlexDoubleConsumptionResponse GetTokenFlexDoubleConsumption(SoapAnalyzer analyzer, List<int> deniedServers)
        {
            var res = new Server.Services.DataContracts.TokenFlex.TokenFlexDoubleConsumptionResponse();

            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.Unlicensed, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return res;
                }

                var req = analyzer.GetTokenFlexDoubleConsumptionRequest();

                var tflexRepo = new TokenFlexRepository(analyzer.CustomerName);
                var existingVendor = tflexRepo.GetVendor(req.Vendor);
                if (existingVendor == null)
                {
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, $"Vendor {req.Vendor} doesn't exist").Error;
                    return res;
                }

                var usageRepo = new TFlexUsageRepository(analyzer.CustomerName);

                int? totalResults;
                // Unlike the usage builder, this builder receives the vendor's GraceTime from the
                // looked-up vendor record instead of the request, so the vendor lookup above also
                // provides data.
                res = SoapBuilder.BuildTokenFlexDoubleConsumptionResponse(usageRepo.GetDoubleConsumption(deniedServers, req, out totalResults), totalResults, existingVendor.GraceTime, analyzer.ReqHeader);

                if (req.BaseInfo.IsExport)
                {
                    string format = analyzer.ReqHeader.DateFormatFilename;
                    TFlexDoubleConsumptionExportMap map = new TFlexDoubleConsumptionExportMap(req, analyzer.ReqHeader.DateFormat);
                    var filename = ExportManager.Instance().ExportCsv<TokenFlexDoubleConsumption>(res, map, $"TokenFlex_Double_Consumption_Export_From_{req.StartDateInvariant.ToString(format)}_To_{req.EndDateInvariant.ToString(format)}",
                            analyzer.ReqHeader,
                            analyzer.CustomerName);
                    string link = ExportManager.Instance().CreateDownloadLink(filename, analyzer.CustomerName);
                    res.ExportString = link;
                    // DoubleConsumptions is cleared after the export so that only the download
                    // link is returned.
                    res.DoubleConsumptions = null;
                }
            }
            catch (Exception e)
            {
                res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, "Failed to Get TokenFlex Usage").Error;
                _logger.Error("Failed to run GetTokenFlexUsage", e);
            }
            return res;
        }

        /// <summary>
        /// Runs the TokenFlex statistics build for one vendor and one day on request. Beyond the
        /// license gate it requires a WhoAMI marker and an initialized vendor.
        /// </summary>
        internal static async Task<Server.Services.DataContracts.BaseResponse> RunTokenFlexComputation(SoapAnalyzer analyzer)
        {
            var res = new Server.Services.DataContracts.BaseResponse();

            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.Unlicensed, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return res;
                }

                var req = (TokenFlexComputationRequest)analyzer.Request;

                // WhoAMI must be non-empty and contain "olmdev". string.Contains is ordinal, so
                // the match is case-sensitive, and any other caller gets NotAuthorized.
                if (req.WhoAMI.IsNullOrEmpty() || !req.WhoAMI.Contains("olmdev"))
                {
                    _logger.Error("This method is for internal use");
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.NotAuthorized, "Nope, bye bye....").Error;
                    return res;
                }

                var tflexRepo = new TokenFlexRepository(analyzer.CustomerName);
                // Only initialized vendors qualify, so a vendor that exists but is not initialized
                // is refused with the same message as an unknown one. SingleOrDefault throws if
                // two initialized entries share the name, and that lands in the catch.
                var initializedVendors = await tflexRepo.GetInitializedVendors();
                var vendor = initializedVendors.Where(v => v.Vendor == req.Vendor).SingleOrDefault();
                if (vendor == null)
                {
                    _logger.Error($"Vendor {req.Vendor} doesn't exist or not initialized");
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, $"Vendor {req.Vendor} doesn't exist or not initialized").Error;
                    return res;
                }

                TokenFlexLogic tFlextLogic = new TokenFlexLogic(analyzer.CustomerName, _logger);
                // The request date is cut to the start of its day, so any time given on that date
                // runs the same one-day computation. The call is awaited so that its exceptions
                // reach the catch below.
                await tFlextLogic.BuildTokensStatisticsForOneDay(req.StartDate.StartOfDayDateTime, vendor);
            }
            catch (Exception e)
            {
                res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, "Failed to run day computation").Error;
                _logger.Error("Failed to run day computation", e);
            }
            return res;
        }


        /// <summary>
        /// Returns the distinct families recorded for the requested vendor, after the license and
        /// vendor checks.
        /// </summary>
        internal static Services.DataContracts.TokenFlex.VendorDistinctFamiliesResponse GetVendorDistinctFamilies(SoapAnalyzer analyzer)
        {
            var res = new Services.DataContracts.TokenFlex.VendorDistinctFamiliesResponse();
            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.Unlicensed, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return res;
                }

                Services.DataContracts.TokenFlex.GetVendorDistinctFamiliesRequest req = ((Services.DataContracts.TokenFlex.GetVendorDistinctFamiliesRequest)analyzer.Request);
                var tflexRepo = new TokenFlexRepository(analyzer.CustomerName);
                var existingVendor = tflexRepo.GetVendor(req.Vendor);
                if (existingVendor == null)
                {
                    res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, $"Vendor {req.Vendor} doesn't exist").Error;
                    return res;
                }

                var familyRepo = new TFlexFamilyRepository(analyzer.CustomerName);
                // The builder's result replaces res, so a later failure would set Error on the
                // built response.
                res = SoapBuilder.BuildVendorDistinctFamiliesResponse(familyRepo.GetVendorDistinctFamilies(req.Vendor), analyzer.ReqHeader);
            }
            catch (Exception e)
            {
                res.Error = SoapBuilder.BuildErrorMessage(BravaTia.Shared.Enums.MessageErrorCodes.DbException, "Failed to Get Vendor Distinct Families").Error;
                _logger.Error("Failed to run GetVendorDistinctFamilies", e);
            }
            return res;
        }

        /// <summary>
        /// Lists the unique user and workstation pairs seen for a vendor from a recent start time,
        /// with an optional end time.
        /// </summary>
        internal static Services.DataContracts.UniqueUsersWorkStationsPerVendorResponse ProcessGetUniqueUsersWorkStationsPerVendorRequest(SoapAnalyzer analyzer)
        {
            var response = new Services.DataContracts.UniqueUsersWorkStationsPerVendorResponse();
            // The repository and the request cast are set up before the try block, so an exception
            // here reaches the caller instead of becoming a response Error.
            UserRepository userRepository = new UserRepository(analyzer.CustomerName);
            Services.DataContracts.GetUniqueUsersWorkStationsPerVendorRequest request = ((Services.DataContracts.GetUniqueUsersWorkStationsPerVendorRequest)analyzer.Request);
            List<UserWorkstation> uniqueUsersAndWorkstations = new List<UserWorkstation>();

            try
            {
                _logger.InfoFormatEx($"GetUniqueUsersWorkStationsPerVendor request. Vendor: [{request.Vendor}] Start time: {request.StartTimeUTC}, End time: {request.EndTimeUTC}");
                // An unset start (DateTime.MinValue) or a start more than 30 days before now is
                // rejected. For example, a start 45 days ago gives TotalDays 45, which is over 30
                // and is refused, while 29.5 passes.
                if (request.StartTimeUTC == DateTime.MinValue || (DateTime.UtcNow - request.StartTimeUTC).TotalDays > 30)
                {
                    _logger.ErrorFormatEx($"Start date: {request.StartTimeUTC} is too early");
                    response.Error = new Services.DataContracts.Error() { Message = $"Start date: {request.StartTimeUTC} is too early" };
                    return response;
                }
                // With no EndTimeUTC the overload without an end bound is used, and the repository
                // decides the upper limit.
                if (request.EndTimeUTC.HasValue)
                {
                    uniqueUsersAndWorkstations = userRepository.GetUniqueUsersWorkStationsPerVendor(request.StartTimeUTC, request.EndTimeUTC.Value, request.Vendor);
                }
                else
                {
                    uniqueUsersAndWorkstations = userRepository.GetUniqueUsersWorkStationsPerVendor(request.StartTimeUTC, request.Vendor);
                }
                response.UsersAndWorkstationsList = uniqueUsersAndWorkstations;
            }
            catch (Exception e)
            {
                // The exception text is appended to the client message, and nothing is logged on
                // this path.
                response.Error = new Services.DataContracts.Error() { Message = "Failed to get unique user/workstation list per vendor. " + e.Message };
                return response;
            }
            return response;
        }

        /// <summary>
        /// Replaces a user's identifying details with a generated name across the user, alert rule,
        /// query and custom LDAP attribute records, and removes the user's deleted-LDAP-object
        /// entries, all within one transaction.
        /// </summary>
        internal static Services.DataContracts.BaseResponse ProcessAnonymizeUser(SoapAnalyzer analyzer)
        {
            var response = new Services.DataContracts.BaseResponse();
            // The request is read outside the try block, so a failure to read it is not turned
            // into a response Error here.
            var req = analyzer.GetRequest<Services.DataContracts.AnonymizeUserRequest>();

            try
            {
                // Every repository call below takes this same session, so all changes share the
                // single transaction committed at the end.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, defaultTimeout: 120))
                using (var tr = session.BeginTransaction())
                {
                    // Format "N" gives 32 hex digits without hyphens, so newName becomes "GDPR_"
                    // followed by 32 hex characters, which is new for each call.
                    var id = Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture);
                    var newName = $"GDPR_{id}";
                    var user = new DAL.Repositories.UserRepository(analyzer.CustomerName).Anonymize(session, req.UserID, newName);
                    if (user == null)
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.DbException, $"The user with id {req.UserID} doesn't exist.").Error;
                        // Returning here skips Commit, so nothing in this transaction is committed
                        // before the using blocks dispose it.
                        return response;
                    }
                    //AnonyimizeAlertRules
                    new AlertRuleRepository(analyzer.CustomerName).AnonymizeUserDetails(session, user, newName);
                    //AnonyimizeQueries
                    new QueryRepository(analyzer.CustomerName).AnonymizeUserDetails(session, user, newName);
                    //Delete LDAP objects from deleted objects table
                    new LdapEntityRepository(analyzer.CustomerName).DeleteDeletedBravaTiaEntity(session, req.UserID, BravaTiaObjectTypes.User);
                    //AnonymizeCustomAttributes
                    new ConfigLdapDomainRepository(analyzer.CustomerName).AnonymizeUserDetails(session, user, newName);
                    // Commit is reached only after all four repository steps succeed. An exception
                    // in any step skips it and is reported as "Failed to Anonymize User".
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.DbException, "Failed to Anonymize User").Error;
                _logger.Error("Failed to Anonymize User", ex);
            }

            return response;
        }

        /// <summary>
        /// Queues an LDAP sync reset for the given sync id and reports whether SyncManager accepted
        /// it.
        /// </summary>
        internal static Services.DataContracts.LDAPResetSyncResponse ProcessLdapResetSync(SoapAnalyzer sa)
        {
            var response = new Services.DataContracts.LDAPResetSyncResponse();
            try
            {
                // A request of another type gets an empty response with no error.
                if (sa.Request is Services.DataContracts.LDAPResetSyncRequest)
                {
                    // The tuple's first item tells whether the reset was queued, and the second
                    // holds the message returned as the Error when it was not.
                    var res = SyncManager.Instance().AddResetSyncRequest(((Services.DataContracts.LDAPResetSyncRequest)sa.Request).SyncId);
                    response.ResetRequestAdded = res.Item1;
                    if (!response.ResetRequestAdded)
                    {
                        response.Error = new Services.DataContracts.Error() { Message = res.Item2 };
                    }
                }

                return response;
            }
            catch (Exception e)
            {
                // The exception is only logged, so the caller gets the response as it stood,
                // without an Error.
                _logger.Error("Failed to process Ldap reset sync request. ", e);
            }

            return response;
        }

        /// <summary>
        /// Lists the files stored for download for one license manager host id.
        /// </summary>
        internal static Services.DataContracts.LMFilesResponse ProcessGetLmFiles(SoapAnalyzer a)
        {
            var resp = new Services.DataContracts.LMFilesResponse();
            try
            {
                // Any other request type returns an empty response.
                if (a.Request is Services.DataContracts.GetLmFilesRequest)
                {
                    var lmHostId = ((Services.DataContracts.GetLmFilesRequest)a.Request).LMHostId;
                    var filesRepo = new LmFilesForDownloadRepository(a.CustomerName);
                    // The builder's response replaces resp, so the repository query runs before
                    // any response content is set.
                    resp = SoapBuilder.BuildLmFilesResponse(filesRepo.GetByLmHostId(lmHostId));
                }
            }
            catch (Exception ex)
            {
                // The raw exception message is passed to the client, and the failure is also
                // logged.
                resp.Error = new Services.DataContracts.Error() { Message = ex.Message };
                _logger.Error("Failed to process request ProcessGetLmFiles ", ex);
            }

            return resp;
        }

        /// <summary>
        /// Queues a fetch of one license manager file through the customer's brokers manager and
        /// returns the task id, which GetFileFetchStatus can later query.
        /// </summary>
        internal static Services.DataContracts.DownloadLmFileResponse ProcessDownloadFile(SoapAnalyzer a)
        {
            var resp = new Services.DataContracts.DownloadLmFileResponse();
            try
            {
                if (a.Request is Services.DataContracts.DownloadLmFileRequest)
                {
                    var fileForDownload = ((Services.DataContracts.DownloadLmFileRequest)a.Request).FileToDownload;
                    // A missing CustomerId falls back to the key "none" for the CustomerMapper
                    // lookup, so requests without a customer id use that entry.
                    var customerId = string.IsNullOrEmpty(a.Request.BaseInfo.CustomerId) ? "none" : a.Request.BaseInfo.CustomerId;

                    var taskId = CustomerMapper.Map[customerId].BrokersMgr.AddFileFetchCommand(fileForDownload);
                    // A task id of 0 means the command was not added, and the response gets an
                    // error naming the file instead of a TaskId.
                    if (taskId == 0)
                    {
                        resp.Error = new Services.DataContracts.Error() { Message = $"File fetch task for file: [{fileForDownload.FileName}] could not be added to server " };
                    }
                    else
                    {
                        _logger.Debug($"file fetch response, set taskId:{taskId}");
                        resp.TaskId = taskId;
                    }
                }
            }
            catch (Exception ex)
            {
                resp.Error = new Services.DataContracts.Error() { Message = ex.Message };
                _logger.Error("Failed to process request ProcessDownloadFile ", ex);
            }

            return resp;
        }

        /// <summary>
        /// Returns the progress of a file task by its id, sending Upload commands to the license
        /// file upload status and every other command to the fetch status.
        /// </summary>
        internal static Services.DataContracts.FileFetchStatusResponse GetFileFetchStatus(SoapAnalyzer a)
        {
            // Both are declared null outside the try block so that the catch can still see them
            // after a partial failure.
            Services.DataContracts.FileFetchStatusRequest req = null;
            Services.DataContracts.FileFetchStatusResponse resp = null;
            try
            {
                req = a.GetRequest<Services.DataContracts.FileFetchStatusRequest>();
                var customerId = string.IsNullOrEmpty(a.Request.BaseInfo.CustomerId) ? "none" : a.Request.BaseInfo.CustomerId;
                // Only FileFetchCommand.Upload goes to GetUploadLicenseFileStatus. Any other
                // command value is treated as a fetch.
                if (req.Command == FileFetchCommand.Upload)
                {
                    resp = CustomerMapper.Map[customerId].BrokersMgr.GetUploadLicenseFileStatus(req.TaskId);
                }
                else
                {
                    resp = CustomerMapper.Map[customerId].BrokersMgr.GetFetchFileStatus(req.TaskId);
                }
            }
            catch (Exception ex)
            {
                // resp is still null when the request read or the broker lookup threw, so an empty
                // response is created to carry the error.
                if (resp == null)
                {
                    resp = new Services.DataContracts.FileFetchStatusResponse();
                }
                resp.Error = new BravaTia.Server.Services.DataContracts.Error() { Message = ex.Message };
                // The null-conditional access covers the case where GetRequest itself threw and
                // req was never set.
                _logger.ErrorFormatEx($"Failed to process request GetFileFetchStatus for command: {req?.Command}, task id: {req?.TaskId} ", ex);
            }

            return resp;
        }

        /// <summary>
        /// Returns the file download configuration held by the ExportManager instance. It reads
        /// neither the request nor the customer.
        /// </summary>
        internal static Services.DataContracts.GetFileFetchConfigResponse GetFileFetchConfig(SoapAnalyzer a)
        {
            var resp = new Services.DataContracts.GetFileFetchConfigResponse();
            try
            {
                FileFetchConfig setting = ExportManager.Instance().GetDownloadConfig();
                resp.FileFetchConfigSetting = setting;
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, so the response comes back with no setting
                // and no Error.
                _logger.Error("Failed to process request GetFileFetchConfig ", ex);
            }

            return resp;
        }

        /// <summary>
        /// Passes the configuration sent in the request to ExportManager.UpdateConfig.
        /// </summary>
        internal static Services.DataContracts.UpdateFileFetchConfigResponse UpdateFileFetchConfig(SoapAnalyzer a)
        {
            var resp = new Services.DataContracts.UpdateFileFetchConfigResponse();
            try
            {
                // A request of another type is a no-op and returns a response with no error.
                if (a.Request is Services.DataContracts.UpdateFileFetchConfigRequest)
                {
                    BravaTia.Server.VO.FileFetchConfig setting = ((Services.DataContracts.UpdateFileFetchConfigRequest)a.Request).FileFetchSettingToUpdate;
                    ExportManager.Instance().UpdateConfig(setting);
                }
            }
            catch (Exception ex)
            {
                var err = "Failed UpdateFileFetchConfig ";
                _logger.Error(err, ex);
                // The client gets a fixed message without the exception's detail, which goes only
                // to the log.
                resp.Error = new Server.Services.DataContracts.Error() { Message = err };
            }

            return resp;
        }



        /// <summary>
        /// Lists the license servers enabled for unmanaged processes, with the licensed limit and
        /// the current count of unmanaged processes. The user needs the administration permission,
        /// and the request's vendorId must be 0.
        /// </summary>
        internal static Services.DataContracts.GetUnmanagedVendorResponse GetUnmanagedVendor(SoapAnalyzer analyzer, DAL.ACL.Domain.LoginSession loginSession, bool useACL)
        {
            var response = new Services.DataContracts.GetUnmanagedVendorResponse();
            // The permission check runs first, so a user without control_panel_menu_administration
            // gets only the permission error.
            if (CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
            {
                _logger.DebugFormat("Processing request: get unmanaged vendor list");
                var licenseServerRepo = new LicenseServerRepository(analyzer.CustomerName);
                var monitoredProcessRepository = new MonitoredProcessRepository(analyzer.CustomerName);
                // Only vendorId 0 asks for the list, and any other value returns the instructional
                // error without touching the repositories.
                if (analyzer.GetUnlicensedVendorRequest().vendorId == 0)
                {
                    try
                    {
                        int monitoredProcessesCounter = monitoredProcessRepository.GetNumberOfUnmanagedProcesses();
                        // The limit stays 0 unless unmanaged processes are licensed. For example,
                        // a licensed quantity of 50 with 12 monitored processes returns a limit of
                        // 50 and a count of 12, and without the license it returns 0 and 12.
                        int unlicensedLimit = 0;

                        if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsUnmanagedProcessesLicensed)
                        {
                            unlicensedLimit = BravaTiaLicensingManager.Instance(analyzer.CustomerName).UsageInfo[BravaTia.LicenseManager.MitaRex.Enums.BravaTiaFeatures.UnmanagedProcesses].Quantity;
                        }

                        List<Services.DataContracts.UnmanagedVendor> unlicensedVendorsResp = new List<Services.DataContracts.UnmanagedVendor>();

                        // Each server becomes an UnmanagedVendor built from its ID and
                        // Description, in the order the repository returns them.
                        var licenseServerList = licenseServerRepo.GetUnmanagedEnabledServers();
                        foreach (LicenseServer licenseServer in licenseServerList)
                        {
                            Services.DataContracts.UnmanagedVendor unlicensedObj = new Services.DataContracts.UnmanagedVendor(licenseServer.ID, licenseServer.Description);
                            unlicensedVendorsResp.Add(unlicensedObj);
                        }

                        response = SoapBuilder.BuildGetUnlicensedVendorResponse(unlicensedVendorsResp, unlicensedLimit, monitoredProcessesCounter);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed get unmanaged vendor", ex);
                        response.Error = new Services.DataContracts.Error { Message = $"Failed to process getUnmanagedVendor request" };
                    }
                }
                else
                {
                    // The try and catch cover only the vendorId 0 branch. This branch sets its
                    // error directly.
                    response.Error = new Services.DataContracts.Error { Message = $"In order to receive vendor list, enter vendor Id='0'" };
                    _logger.ErrorFormat($"In order to get vendor list, init vendorId with numeric value=0");
                }

            }
            else
            {
                _logger.Error($"User {loginSession.SessionUser.UserName} does not have permissions to remove users from projects");
                response.Error = new Services.DataContracts.Error { Message = $"You do not have permissions to view Unmanaged configuration" };
            }
            return response;
        }
    }
}
