/*
 * Serves the logs-uploader SOAP requests: start, end and keep-alive signals from an uploading
 * client, plus requests that add license definitions and license usage. Each of the five entry
 * points first asks the customer's licensing manager whether License Usage Monitoring is licensed,
 * and returns a LicenseNotFound error at once if it is not. The three signal methods turn the
 * request into a message object, look up the customer's handler by the sending host and port, and
 * pass the message on; only the start signal reads a reply back. The two add methods log the
 * request as JSON, build domain objects, and write them inside database transactions. Their
 * exceptions are caught and reported in the response's Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Enums;
using BravaTia.Server.VO;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Enums;
using BravaTia.Server.VO.BrokerMessages;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {

        #region Logs Uploader

        /// <summary>
        /// Reports the completion status the matching handler returns for a start signal. If the
        /// request has the wrong type or anything throws, the error is only logged, and the
        /// response comes back with neither Status nor Error set by this method.
        /// </summary>
        internal static LogsUploadingStartResponse ProcessStartLogsUploading(SoapAnalyzer receivedMessage)
        {
            var uploadingStartResponse = new LogsUploadingStartResponse {};
            var licensing = BravaTiaLicensingManager.Instance(receivedMessage.CustomerName);

            // Checked before the request is even read, so an unlicensed customer never reaches a
            // handler.
            if (licensing.IsLicenseUsageMonitoringLicensed == false)
            {
                string error = "License Usage Monitoring is not licensed.";
                _logger.Error(error);

                // return error message in response        
                uploadingStartResponse.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseNotFound, error).Error;

                return uploadingStartResponse;
            }

            try
            {
                // A request of another type only logs, and returns the empty response with no
                // Error, so the caller is not told what went wrong.
                if (receivedMessage.Request is LogsUploadingStartRequest)
                {
                    LogsUploadingStartRequest req = (LogsUploadingStartRequest) receivedMessage.Request;
                    var logsUploaderStart = new LogsUploaderStart();
                    logsUploaderStart.Init(req);

                    string response = null;
                    // The handler is chosen by the host and port the message carries. A failure in
                    // this per-customer lookup lands in the catch below and is only logged.
                    var lmHandler = CustomerMapper.Map[receivedMessage.CustomerName].LmsSupervisor.FetchLMHandlerByHostPort(logsUploaderStart.SendingHost, logsUploaderStart.SendingPort);
                    // With no handler for that host and port, response stays null, and the else
                    // branch below sets Status to Unknown.
                    if (lmHandler != null)
                    {
                        response = lmHandler.HandlePortMessage(logsUploaderStart);
                    }
                    // A null or empty reply also gives Unknown, so a handler that answers with
                    // nothing looks the same as a missing handler.
                    if (!String.IsNullOrEmpty(response))
                    {
                        // The reply is parsed as XML with AuthenticationDto.NullObject, and the
                        // status is taken from that parsed reply.
                        var analyzer = new XmlAnalyzer(response, receivedMessage.CustomerName, AuthenticationDto.NullObject);
                        uploadingStartResponse.Status = analyzer.GetPortDataCompletionStatus();
                    } 
                    else
                    {
                        uploadingStartResponse.Status = PortDataCompletionStatus.Unknown;
                        _logger.Info("No explicit response from server. Status is unknown");
                    }
                }
                else
                {
                    _logger.Error("Wrong message type sent");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process Start Logs Uploading request.", ex);
            }

            return uploadingStartResponse;
        }

        /// <summary>
        /// Passes an end signal to the matching handler and ignores whatever it returns, so the
        /// response carries only the licensing error, if there is one.
        /// </summary>
        internal static LogsUploadingBaseResponse ProcessEndLogsUploading(SoapAnalyzer receivedMessage)
        {
            var uploadingEndResponse = new LogsUploadingBaseResponse { };
            var licensing = BravaTiaLicensingManager.Instance(receivedMessage.CustomerName);

            if (licensing.IsLicenseUsageMonitoringLicensed == false)
            {
                string error = "License Usage Monitoring is not licensed.";
                _logger.Error(error);

                // return error message in response   
                uploadingEndResponse.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseNotFound, error).Error;

                return uploadingEndResponse;
            }

            try
            {
                if (receivedMessage.Request is LogsUploadingEndRequest)
                {
                    LogsUploadingEndRequest req = (LogsUploadingEndRequest)receivedMessage.Request;
                    var logsUploaderEnd = new LogsUploaderEnd();
                    logsUploaderEnd.Init(req);

                    var lmHandler = CustomerMapper.Map[receivedMessage.CustomerName].LmsSupervisor.FetchLMHandlerByHostPort(logsUploaderEnd.SendingHost, logsUploaderEnd.SendingPort);
                    // If no handler matches the host and port, the message is dropped and nothing
                    // is logged.
                    if (lmHandler != null)
                    {
                        lmHandler.HandlePortMessage(logsUploaderEnd);
                    }
                }
                else
                {
                    _logger.Error("Wrong message type sent");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process End Logs Uploading request.", ex);
            }

            return uploadingEndResponse;
        }

        /// <summary>
        /// Handles a keep-alive signal the same way as the end signal: the message goes to the
        /// handler found by host and port, and its reply is not used.
        /// </summary>
        internal static LogsUploadingBaseResponse ProcessLogsUploaderKeepAlive(SoapAnalyzer receivedMessage)
        {
            var uploaderKeepAliveResponse = new LogsUploadingBaseResponse { };
            var licensing = BravaTiaLicensingManager.Instance(receivedMessage.CustomerName);

            if (licensing.IsLicenseUsageMonitoringLicensed == false)
            {
                string error = "License Usage Monitoring is not licensed.";
                _logger.Error(error);

                // return error message in response   
                uploaderKeepAliveResponse.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseNotFound, error).Error;

                return uploaderKeepAliveResponse;
            }

            try
            {
                if (receivedMessage.Request is LogsUploadingKeepAliveRequest)
                {
                    LogsUploadingKeepAliveRequest req = (LogsUploadingKeepAliveRequest)receivedMessage.Request;
                    var uploaderKeepAlive = new LogsUploaderKeepAlive();
                    uploaderKeepAlive.Init(req);

                    var lmHandler = CustomerMapper.Map[receivedMessage.CustomerName].LmsSupervisor.FetchLMHandlerByHostPort(uploaderKeepAlive.SendingHost, uploaderKeepAlive.SendingPort);
                    if (lmHandler != null)
                    {
                        lmHandler.HandlePortMessage(uploaderKeepAlive);
                    }
                }
                else
                {
                    _logger.Error("Wrong message type sent");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process Logs Uploader keep alive request.", ex);
            }

            return uploaderKeepAliveResponse;
        }
        

        /// <summary>
        /// Adds a license definition sent by the uploader. The feature is validated first, then
        /// converted into a license and its quantities, and these are saved together. The new
        /// license ID is returned in the response.
        /// </summary>
        internal static AddLicenseInfoResponse ProcessAddLicenseInfo(SoapAnalyzer receivedMessage)
        {
            var addLicenseInfoResponse = new AddLicenseInfoResponse();
            var licensing = BravaTiaLicensingManager.Instance(receivedMessage.CustomerName);
            if (licensing.IsLicenseUsageMonitoringLicensed == false)
            {
                string error = "License Usage Monitoring is not licensed.";
                _logger.Error(error);

                // return error message in response        
                addLicenseInfoResponse.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseNotFound, error).Error;

                return addLicenseInfoResponse;
            }

            using (new Utils.LogStageNamer("LogsUploader API"))
            {
                try
                {
                    if (receivedMessage.Request is AddLicenseInfoRequest)
                    {
                        var req = (AddLicenseInfoRequest)receivedMessage.Request;
                        var feature = new Logic.Licenses.UploaderFeature(req);

                        // The whole request is written to the debug log before validation, so
                        // rejected requests are logged as well.
                        var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        string messageJson = jss.Serialize(req);

                        _logger.Debug("================ Start AddLicenseInfoRequest message =================");
                        _logger.Debug(messageJson);

                        // Throws on the first rule broken. The catch below puts that exception's
                        // message into the response's Error. The customer ID is passed as
                        // ValidateInput's customerName argument.
                        ValidateInput(feature, req.BaseInfo.CustomerId);

                        var licenseBuilder = new Logic.Licenses.UploaderFeatureBuilder(feature, _logger, req.BaseInfo.CustomerId);

                        DAL.Domain.License license = licenseBuilder.Build();
                        // The quantities are built from the license object already built, and are
                        // tied to it again below before they are saved.
                        IList<DAL.Domain.LicenseQuantity> licenseQuantities = licenseBuilder.BuildQuantities(license);

                       

                        // The license and all of its quantities share one session and one
                        // transaction. If any Add throws, Commit is never reached.
                        using (var session = DAL.Repositories.SessionProducer.Instance.OpenSession(req.BaseInfo.CustomerId))
                        using (var transaction = session.BeginTransaction())
                        {
                            var licenseRepo = new LicenseRepository(req.BaseInfo.CustomerId);
                            licenseRepo.Add(license, false, session);

                            if (licenseQuantities != null && licenseQuantities.Count > 0)
                            {
                                foreach (DAL.Domain.LicenseQuantity licenseQuantity in licenseQuantities)
                                {
                                    // Each quantity gets its parent set to the license added just
                                    // before it in the same session.
                                    licenseQuantity.ParentLicense = license;
                                    licenseRepo.AddQuantity(session, licenseQuantity);
                                }
                            }

                            transaction.Commit();
                        }

                        // Read after the commit, so the ID is the one given to the license when it
                        // was saved.
                        addLicenseInfoResponse.LicenseID = license.ID;
                        _logger.Debug("================ End AddLicenseInfoRequest message ===================");
                    }
                    else
                    {
                        _logger.Error("Wrong message type sent");
                    }
                }
                catch (Exception ex)
                {
                    string errMessage = "Failed to process Add License Info request.";
                    _logger.Error(errMessage, ex);
                    // The fixed text is joined to the exception text. For example: "Failed to
                    // process Add License Info request., ex:Feature does not have any Expiration
                    // object. Feature not added".
                    addLicenseInfoResponse.Error = new Error() {Message = $"{errMessage}, ex:{ex.Message}"};
                }
            }
            return addLicenseInfoResponse;
        }

        /// <summary>
        /// Runs the checks in order. The first one that fails logs the reason and throws. If all
        /// pass, the method simply returns, and only the last two checks read the database.
        /// </summary>
        private static void ValidateInput(Logic.Licenses.UploaderFeature feature, string customerName)
        {
            // A feature needs at least one expiration. A null list and an empty list are both
            // rejected.
            if (feature.ExpirationDates == null || feature.ExpirationDates.Count == 0)
            {
                _logger.ErrorFormat("Feature: {0} does not have any Expiration object. Feature not added", feature.Name);
                throw new Exception("Feature does not have any Expiration object. Feature not added");
            }

            // PackageID is nullable, so both null and 0 count as "no package". A Component feature
            // with either one is rejected.
            if (feature.FeatureKind == FeatureKind.Component && (feature.PackageID == null || feature.PackageID == 0))
            {
                _logger.ErrorFormat("Feature: {0} is declared component but package id was not attached. Feature not added", feature.Name);
                throw new Exception("Feature is declared component but package id was not attached. Feature not added");
            }

            // The license server the feature targets must already exist for this customer.
            var licenseServerRepo = new LicenseServerRepository(customerName, null);
            if (licenseServerRepo.GetById(feature.LicenseServerID) == null)
            {
                _logger.ErrorFormat("License server id: {0} does not exist. Feature not added", feature.LicenseServerID);
                throw new Exception($"License server id: {feature.LicenseServerID} does not exist. Feature not added");
            }

            // Any feature that carries a non-zero package ID, whatever its kind, must point to an
            // existing license on the same server.
            if(feature.PackageID != null && feature.PackageID != 0)
            {
                var licenseRepo = new LicenseRepository(customerName);
                var license = licenseRepo.GetById((int) feature.PackageID, false);
                if (license == null)
                {
                    _logger.ErrorFormat("Package id id: {0} does not exist. Feature not added", (int) feature.PackageID);
                    throw new Exception($"Package id id: {(int)feature.PackageID} does not exist. Feature not added");
                }

                // For example, package 12 that belongs to server 3 fails for a feature aimed at
                // server 5.
                if (license.ParentServer.ID != feature.LicenseServerID)
                {
                    _logger.ErrorFormat("Package id: {0} belongs to license server: {1} which is different from destination license server: {2}. Feature not added",
                        (int) feature.PackageID, license.ParentServer.ID, feature.LicenseServerID);
                    throw new Exception($"Package id: {(int)feature.PackageID} belongs to license server: {license.ParentServer.ID} which is different from destination license server: {feature.LicenseServerID}. Feature not added");
                }
            }
        }

        /// <summary>
        /// Adds license usage to one license. Sessions are saved first and denials second, and each
        /// kind uses its own transaction. The counts of rows that got IDs are returned in
        /// SessionsAdded and DenialsAdded.
        /// </summary>
        internal static AddLicenseUsageResponse ProcessAddLicenseUsage(SoapAnalyzer receivedMessage)
        {
            var addLicenseUsageResponse = new AddLicenseUsageResponse();
            var licensing = BravaTiaLicensingManager.Instance(receivedMessage.CustomerName);

            if (licensing.IsLicenseUsageMonitoringLicensed == false)
            {
                string error = "License Usage Monitoring is not licensed.";
                _logger.Error(error);

                // return error message in response        
                addLicenseUsageResponse.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LicenseNotFound, error).Error;

                return addLicenseUsageResponse;
            }

            using (new Utils.LogStageNamer("LogsUploader API"))
            {
                try
                {
                    if (receivedMessage.Request is AddLicenseUsageRequest)
                    {
                        var req = (AddLicenseUsageRequest)receivedMessage.Request;

                        #region Log Request

                        var jss = new System.Web.Script.Serialization.JavaScriptSerializer();
                        string messageJson = jss.Serialize(req);

                        _logger.Debug("================ Start AddLicenseUsageRequest message =================");
                        _logger.Debug(messageJson);

                        #endregion

                        // One timestamp, taken in UTC, is passed to both AddUsage and AddDenials.
                        // Sessions and denials from the same request therefore share the same
                        // upload time.
                        var uploadTime = DateTime.UtcNow;

                        # region Update License In Use & Historic Session & Denials

                        // A LicenseID of zero or less is answered with an error and the database
                        // is never touched.
                        if (req.LicenseID > 0)
                        {
                            // If no license has this ID, the result is null and AddUsage throws.
                            // The catch below reports this, and no denials are processed.
                            var license = new LicenseRepository(req.BaseInfo.CustomerId).GetById(req.LicenseID, false);

                            addLicenseUsageResponse.SessionsAdded = AddUsage(req, uploadTime, license);
                            // AddUsage has already committed before this runs. If AddDenials
                            // throws, the response holds both SessionsAdded and an Error.
                            addLicenseUsageResponse.DenialsAdded = AddDenials(req, uploadTime, license);
                        }
                        else
                        {
                            string error = string.Format("Invalid license in request. id:{0}", req.LicenseID);
                            _logger.Error(error);
                            addLicenseUsageResponse.Error = new Error() {Message = error};
                        }

                        #endregion

                        _logger.Debug("================ End AddLicenseUsageRequest message ===================");
                    }
                    else
                    {
                        _logger.Error("Wrong message type sent");
                    }
                }
                catch (Exception ex)
                {
                    string errMessage = "Failed to process Add License Usage request.";
                    _logger.Error(errMessage, ex);
                    addLicenseUsageResponse.Error = new Error() { Message = $"{errMessage}, ex:{ex.Message}" };
                }
            }

            return addLicenseUsageResponse;
        }

        /// <summary>
        /// Saves the request's denials against one license and returns how many got a database ID.
        /// A null license, or one whose ID is zero or less, throws before any work is done.
        /// </summary>
        private static int AddDenials(AddLicenseUsageRequest request, DateTime uploadingTime, DAL.Domain.License license)
        {
            if (license == null || license.ID <= 0)
            {
                throw new Exception("License is not defined");
            }

            _logger.DebugFormat("Request contains {0} denials to upload at uploadingTime:{1}", request.Denials.Count, uploadingTime);
            // With no denials, 0 is returned and no database session is opened.
            if (request.Denials.Count > 0)
            {
                var denialBuilder =
                    new Logic.LicenseUsageLogic.UploaderSessionBuilder(_logger, request.BaseInfo.CustomerId, license);

                // The builder turns the uploaded denials into domain denials stamped with
                // uploadingTime. Its result may hold a different number of items than
                // request.Denials, which is why both counts are logged.
                IList < DAL.Domain.Denial> denials = denialBuilder.BuildDenials(request.Denials, uploadingTime);

                _logger.DebugFormat("There are {0} denials to upload", denials.Count);
                int denialsAdded = 0;
                var denialRepo = new DenialRepository(request.BaseInfo.CustomerId);
                using (var session = DAL.Repositories.SessionProducer.Instance.OpenSession(request.BaseInfo.CustomerId))
                using (var transaction = session.BeginTransaction())
                {
                    foreach (DAL.Domain.Denial denial in denials)
                    {
                        // A new persistence handler is made for each denial and runs on the shared
                        // session before that denial is added.
                        var handler = new Logic.LicenseUsageLogic.UploaderDenialPersistenceHandler(request.BaseInfo.CustomerId, _logger, denial);
                        handler.HandleDenial(session);

                        // Each denial is linked only to the license named in the request.
                        denialRepo.Add(session, denial, new List<DAL.Domain.License> { license });

                        // Only denials that have a positive DenialID after Add are counted. If 5
                        // are built and 4 get IDs, the method returns 4.
                        if (denial.DenialID > 0)
                        {
                            denialsAdded++;
                        }
                    }

                    // All denials are committed together, so a throw part-way through leaves none
                    // of them committed.
                    transaction.Commit();
                }
                _logger.DebugFormat("{0} denials added to DB", denialsAdded);
                return denialsAdded;
            }

            return 0;
        }

        /// <summary>
        /// Saves the request's sessions as historic sessions of one license and returns how many
        /// got a database ID. Only a null license is rejected here.
        /// </summary>
        private static int AddUsage(AddLicenseUsageRequest request, DateTime uploadingTime, DAL.Domain.License license)
        {
            if (license == null)
            {
                throw new Exception("License is not defined");
            }

            _logger.DebugFormat("Request contains {0} sessions to upload at uploadingTime:{1}", request.Sessions.Count, uploadingTime);
            // An empty Sessions list returns 0 without opening a database session.
            if (request.Sessions.Count > 0)
            {
                var liuRepo = new LicenseInUseRepository(request.BaseInfo.CustomerId);
                var sessionBuilder =
                    new Logic.LicenseUsageLogic.UploaderSessionBuilder(_logger, request.BaseInfo.CustomerId, license);
                // Every session built here gets uploadingTime, and it is this built list that is
                // saved and counted below.
                var historicSessions = sessionBuilder.BuildHistoricSessions(request.Sessions, uploadingTime);
                _logger.DebugFormat("There are {0} sessions to upload", historicSessions.Count);

                int sessionsAdded = 0;
                using (var session = DAL.Repositories.SessionProducer.Instance.OpenSession(request.BaseInfo.CustomerId))
                using (var transaction = session.BeginTransaction())
                {
                    foreach (DAL.Domain.LicenseInUseHS historicSession in historicSessions)
                    {
                        // The persistence handler is chosen by each session's CreationSource. Its
                        // HandleStart runs on the same session before the row is added.
                        var sessionHandled = Logic.UsagePersistenceHandler.Create(historicSession.CreationSource, historicSession, request.BaseInfo.CustomerId, _logger);
                        sessionHandled.HandleStart(historicSession, session);

                        liuRepo.Add(session, historicSession);

                        // Only rows that came back with a positive ID are counted.
                        if (historicSession.ID > 0)
                        {
                            sessionsAdded++;
                        }
                    }

                    // One commit covers every session in the request. The count is logged only
                    // after that commit succeeds.
                    transaction.Commit();
                    _logger.DebugFormat("{0} sessions added to DB", sessionsAdded);
                }
                return sessionsAdded;
            }

            return 0;
        }
        #endregion
    }
}
