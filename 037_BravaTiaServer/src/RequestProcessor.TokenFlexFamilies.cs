/*
 * Handles the SOAP requests that manage TokenFlex product families for one vendor: adding, editing
 * and closing families, setting the vendor grace time, re-rating families, exporting them to CSV
 * and importing default families from CSV. Every handler first checks that the customer's license
 * covers TokenFlex, then casts analyzer.Request to its request type and works through
 * TFlexFamilyRepository and TokenFlexRepository. Failures come back in response.Error, not as
 * thrown exceptions: validation errors carry their own message, and any other exception is logged
 * and reported as GENERAL_ERROR. The rate, export and default-family handlers pass one explicit
 * session to every repository call.
 */
using log4net;
using NHibernate.Linq;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.TokenFlex;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Import;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// AddTokenFlexProductFamily
        /// </summary>
        internal static UpdateTokenFlexProductFamilyResponse AddTokenFlexProductFamily(SoapAnalyzer analyzer)
        {
            // The response is created before the try so that the catch block can fill in its Error
            // and still return it.
            var response = new UpdateTokenFlexProductFamilyResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                // An unlicensed customer gets LICENSE_ERROR before the request is cast or any
                // repository is touched.
                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                // The cast assumes the analyzer holds this request type; any other type throws
                // InvalidCastException, which the catch block below reports as GENERAL_ERROR.
                var req = (UpdateTokenFlexProductFamilyRequest)analyzer.Request;

                var tFlexFamilyRepo = new TFlexFamilyRepository(customerName);

                // If a family with this name is found for the vendor, nothing is added and the
                // response carries ALREADY_EXISTS.
                var byName = tFlexFamilyRepo.GetOpenFamilyByName(req.Vendor, req.ProductFamily.FamilyName);
                if (byName != null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ALREADY_EXISTS, $"Product Family {req.ProductFamily.FamilyName} already exists for vendor {req.Vendor}").Error;
                    return response;
                }

                // All three flags are set to the char '0', so a family added here is a regular
                // one. Elsewhere these flags are tested with IsOne. The vendor comes from the
                // request, not from the converted family.
                var family = req.ProductFamily.AsDomain();
                family.IsDefault = '0';
                family.IsPending = '0';
                family.IsUnassigned = '0';
                family.Vendor = req.Vendor;
                var famID = tFlexFamilyRepo.AddFamily(family);
                // The family is read back by the ID that AddFamily returned, so the response shows
                // the stored state. If the read finds nothing, First throws and the client gets
                // the generic error.
                var updatedFam = tFlexFamilyRepo.GetOpenVendorFamilies(req.Vendor, true, new List<int> { famID }).First();

                response.UpdatedFamily = new TokenFlexProductFamily().FromDomain(updatedFam);
            }
            catch (Exception e)
            {
                // The exception detail goes only to the log; the client sees this fixed text.
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Failed to Add TokenFlex Product Family").Error;
                _logger.Error("Failed to run AddTokenFlexProductFamily", e);
            }
            return response;
        }

        /// <summary>
        /// UpdateTokenFlexProductFamily
        /// </summary>
        internal static UpdateTokenFlexProductFamilyResponse UpdateTokenFlexProductFamily(SoapAnalyzer analyzer)
        {
            var response = new UpdateTokenFlexProductFamilyResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var req = (UpdateTokenFlexProductFamilyRequest)analyzer.Request;

                var tFlexFamilyRepo = new TFlexFamilyRepository(customerName);

                // ID.Value throws if the request has no family ID, and that ends as GENERAL_ERROR.
                // SingleOrDefault gives null when the ID is not among the vendor's families, which
                // is handled just below.
                var currentFamily = tFlexFamilyRepo.GetOpenVendorFamilies(req.Vendor, true, new List<int> { req.ProductFamily.ID.Value }).SingleOrDefault();
                if (currentFamily == null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Product Family ID {req.ProductFamily.ID} doesn't exist for vendor {req.Vendor}").Error;
                    return response;
                }

                var byName = tFlexFamilyRepo.GetOpenFamilyByName(req.Vendor, req.ProductFamily.FamilyName);
                // The name check is skipped when the name is unchanged, so a family found under
                // its own name does not conflict with itself. For example, renaming family "A" to
                // "A" passes, while renaming it to "B" when "B" exists returns ALREADY_EXISTS.
                // This holds even for families whose name the next step will not change.
                if (byName != null && req.ProductFamily.FamilyName != currentFamily.FamilyName)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ALREADY_EXISTS, $"Product Family {req.ProductFamily.FamilyName} already exists for vendor {req.Vendor}").Error;
                    return response;
                }

                // Default and unassigned families keep their stored name. Their token rate and
                // pending flag are still updated.
                if (!currentFamily.IsDefault.IsOne() && !currentFamily.IsUnassigned.IsOne())
                {
                    currentFamily.FamilyName = req.ProductFamily.FamilyName;
                }
                currentFamily.TokenRate = req.ProductFamily.TokenRate;
                // Saving through this handler always clears the pending flag.
                currentFamily.IsPending = '0';
                //update features
                var reqFeatIDs = req.ProductFamily.Features?.Where(f => f.ID.HasValue).Select(f => f.ID);
                // When the request names no existing feature IDs, every current feature is removed
                // from the family.
                if (reqFeatIDs.IsNullOrEmpty())
                {
                    currentFamily.Features.Clear();
                }
                else
                {
                    //remove not requested existing features
                    var featuresToRemove = currentFamily.Features?.Where(cf => !reqFeatIDs.Contains(cf.ID)).ToList();
                    foreach (var fToRm in featuresToRemove.OrEmpty())
                    {
                        currentFamily.Features?.Remove(fToRm);
                    }
                }
                // New features come from a second AsDomain conversion, filtered to those without
                // an ID. Each one is linked back to currentFamily before it joins the collection.
                // The Select runs only when AddRange enumerates it.
                currentFamily.Features?.AddRange(req.ProductFamily.AsDomain().Features?.Where(f => !f.ID.HasValue).Select(f =>
                {
                    f.Family = currentFamily;
                    return f;
                }).OrEmpty());

                tFlexFamilyRepo.UpdateFamily(currentFamily);
                // The family is read back after saving, as in AddTokenFlexProductFamily, so the
                // response reflects what was stored.
                var updatedFam = tFlexFamilyRepo.GetOpenVendorFamilies(req.Vendor, true, new List<int> { currentFamily.ID.Value }).First();

                response.UpdatedFamily = new TokenFlexProductFamily().FromDomain(updatedFam);
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Failed to Update TokenFlex Product Family").Error;
                _logger.Error("Failed to run UpdateTokenFlexProductFamily", e);
            }
            return response;
        }

        /// <summary>
        /// DeleteTokenFlexProductFamily
        /// </summary>
        internal static BaseResponse DeleteTokenFlexProductFamily(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var req = (DeleteTokenFlexProductFamilyRequest)analyzer.Request;

                var tFlexRepo = new TokenFlexRepository(customerName);
                var tFlexFamilyRepo = new TFlexFamilyRepository(customerName);
                // The family must be one of the vendor's families; otherwise the response reports
                // that the ID doesn't exist.
                var famToDel = tFlexFamilyRepo.GetOpenVendorFamilies(req.Vendor, true, new List<int> { req.ProductFamilyID }).SingleOrDefault();
                if (famToDel == null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Product Family ID {req.ProductFamilyID} doesn't exist for vendor {req.Vendor}").Error;
                    return response;
                }

                // Regular families are closed through CloseFamily rather than deleted. Default or
                // unassigned families are refused with an error and left unchanged.
                if (!famToDel.IsDefault.IsOne() && !famToDel.IsUnassigned.IsOne())
                {
                    tFlexFamilyRepo.CloseFamily(famToDel);
                }
                else
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Default or Unassigned families can not be deleted").Error;
                    return response;
                }
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Failed to Delete TokenFlex Product Family").Error;
                _logger.Error("Failed to run DeleteTokenFlexProductFamily", e);
            }
            return response;
        }

        /// <summary>
        /// UpdateTokenFlexTokensSettings
        /// </summary>
        internal static BaseResponse UpdateTokenFlexTokensSettings(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var req = (UpdateTokenFlexTokensSettingsRequest)analyzer.Request;

                var tFlexRepo = new TokenFlexRepository(customerName);

                // The vendor record is loaded, only its GraceTime is replaced from the request,
                // and the record is saved with UpdateVendor.
                var tFlexFam = tFlexRepo.GetVendor(req.Vendor);
                if (tFlexFam == null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Vendor " + req.Vendor + " doesn't exist").Error;
                    return response;
                }

                tFlexFam.GraceTime = req.GraceTime;

                tFlexRepo.UpdateVendor(tFlexFam);
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Failed to Update TokenFlex Tokens Settings").Error;
                _logger.Error("Failed to run UpdateTokenFlexTokensSettings", e);
            }
            return response;
        }

        /// <summary>
        /// UpdateTokenRates
        /// </summary>
        internal static UpdateTokenRatesResponse UpdateTokenRates(SoapAnalyzer analyzer)
        {
            var response = new UpdateTokenRatesResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var req = (UpdateTokenRatesRequest)analyzer.Request;

                var tFlexRepo = new TokenFlexRepository(customerName);
                var tFlexFamilyRepo = new TFlexFamilyRepository(customerName);

                // All rate changes share one session and one transaction. An early return leaves
                // the ReopenFamily calls already made uncommitted, because Commit runs only after
                // the loop.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, false))
                using (var tran = session.BeginTransaction())
                {
                    var tFlexFam = tFlexRepo.GetVendor(session, req.Vendor);
                    if (tFlexFam == null)
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Vendor " + req.Vendor + " doesn't exist").Error;
                        return response;
                    }
                    // An empty rate list changes nothing and commits nothing, and FamiliesIDs
                    // stays unset.
                    if (!req.ProductFamilesTokenRates.IsNullOrEmpty())
                    {
                        //update all families
                        var currentFams = tFlexFamilyRepo.GetOpenVendorFamilies(session, req.Vendor, true, null).ToDictionary(f => f.ID.Value, f => f);
                        response.FamiliesIDs = new List<UpdatedFamilyID>();
                        foreach (var famToUpdate in req.ProductFamilesTokenRates)
                        {
                            DAL.Domain.TokenFlex.TFlexFamily currentFam;
                            // One unknown family ID stops the whole request, including families
                            // listed before it.
                            if (currentFams.TryGetValue(famToUpdate.FamilyID, out currentFam)) //check existing
                            {
                                currentFam.TokenRate = famToUpdate.TokenRate;
                                // ReopenFamily returns a new ID for the re-rated family. The
                                // response pairs old and new IDs so the client can update its
                                // references; for example, re-rating family 12 adds {OldID = 12,
                                // NewID = the returned ID}.
                                var newID = tFlexFamilyRepo.ReopenFamily(session, currentFam);
                                response.FamiliesIDs.Add(new UpdatedFamilyID
                                {
                                    OldID = famToUpdate.FamilyID,
                                    NewID = newID
                                });
                            }
                            else
                            {
                                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Family ID {famToUpdate.FamilyID} doesn't exist for vendor {req.Vendor}").Error;
                                return response;
                            }
                        }
                        // Commit is reached only when every listed family was found and reopened.
                        tran.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Failed to Update Token Rates").Error;
                _logger.Error("Failed to run UpdateTokenRates", e);
            }
            return response;
        }

        /// <summary>
        /// ExportTokenFlexProductsFamilies
        /// </summary>
        internal static BaseResponse ProcessExportTokenFlexProductsFamilies(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var req = (ExportTokenFlexProductsFamiliesRequest)analyzer.Request;

                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, true))
                using (var tran = session.BeginTransaction())
                {
                    var tFlexRepo = new TokenFlexRepository(customerName);
                    var tFlexFamilyRepo = new TFlexFamilyRepository(customerName);

                    // Export stops with an error when the vendor is unknown, before any file is
                    // written.
                    var vendor = tFlexRepo.GetVendor(session, req.Vendor);
                    if (vendor == null)
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Vendor " + req.Vendor + " doesn't exist").Error;
                        return response;
                    }
                    // The asynchronous family query is awaited synchronously with
                    // GetAwaiter().GetResult(), so its exceptions reach the catch block directly.
                    var exportHelper = new ExportTokenFlexFamiliesExportable(tFlexFamilyRepo.GetOpenVendorFamilies(session, req.Vendor).GetAwaiter().GetResult().ToList());
                    // The vendor's families are written as CSV with TFlexFamilyMap to a file whose
                    // name starts with the vendor. The response returns a download link for that
                    // file, marked as ExportContentType.Link, instead of the file contents.
                    var filePath = ExportManager.Instance().ExportCsv<DAL.Domain.TokenFlex.TFlexFamily>(exportHelper, new Logic.Export.Csv.Mapping.TFlexFamilyMap(), req.Vendor + "_TokenFlexProductsFamilies", analyzer.ReqHeader, analyzer.CustomerName);
                    var link = ExportManager.Instance().CreateDownloadLink(filePath, analyzer.CustomerName);
                    response.ExportString = link;
                    response.ExportContentType = ExportContentType.Link;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to Export TokenFlex Products Families request", e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Failed to process ExportTokenFlexProductsFamilies request").Error;
            }
            return response;
        }

        /// <summary>
        /// UpdateTokenFlexProductsDefaultFamilies
        /// </summary>
        internal static BaseResponse UpdateTokenFlexProductsDefaultFamilies(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                var customerName = analyzer.CustomerName;
                var license = BravaTiaLicensingManager.Instance(customerName);

                if (!license.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.LICENSE_ERROR, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var request = (UpdateTokenFlexProductsDefaultFamiliesRequest)analyzer.Request;

                // The default-family import runs in one session and transaction, committed only
                // after every row has passed validation and the update has run.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName, false))
                using (var tran = session.BeginTransaction())
                {
                    var tFlexRepo = new TokenFlexRepository(customerName);

                    var vendor = tFlexRepo.GetVendor(session, request.Vendor);
                    if (vendor == null)
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Vendor " + request.Vendor + " doesn't exist").Error;
                        return response;
                    }

                    // The CSV sent in the request is used unless an online update replaces it with
                    // downloaded text.
                    var csvContent = request.FileContent;

                    if (request.IsOnlineUpdate)
                    {
                        // Connectivity is checked before the download is tried; without it the
                        // client gets NO_INTERNET_CONNECTION.
                        if (!BravaTia.Shared.Tools.HasInternetConnection)
                        {
                            var errorMessage = "Internet connection is not available";
                            _logger.Error(errorMessage);
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NO_INTERNET_CONNECTION, errorMessage).Error;
                            return response;
                        }
                        // The URL comes from the customer's configuration, with the {vendor}
                        // placeholder replaced by the requested vendor, so one template serves
                        // every vendor.
                        var url = CustomerMapper.Map[customerName].Config.Get(TFLEX_DEFAULT_FAMILES_URL)?.Replace("{vendor}", request.Vendor);
                        // This inner try gives a failed download its own message naming the URL,
                        // instead of the generic error from the outer catch.
                        try
                        {
                            using (var wc = new System.Net.WebClient())
                            {
                                csvContent = wc.DownloadString(url);
                            }
                        }
                        catch (Exception e)
                        {
                            string errMessage = $"An error occurred while downloading the file {url}";
                            _logger.Error(errMessage, e);
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, errMessage).Error;
                            return response;
                        }
                    }

                    List<TFlexFamilyDefault> parsedData = null;
                    try
                    {
                        // Rows are mapped to TFlexFamilyDefault through TFlexFamilyDefaultMap. A
                        // parse failure gets its own error message and nothing is written.
                        parsedData = ImportHelper.ParseCsv<TFlexFamilyDefault>(csvContent, false, typeof(Logic.Export.Csv.Mapping.TFlexFamilyDefaultMap), analyzer.ReqHeader);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Failed to parse the CSV data.", e);
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, $"Failed to parse the CSV data.").Error;
                        return response;
                    }

                    // When the CSV yields no rows, nothing is updated or committed and no error is
                    // returned.
                    if (!parsedData.IsNullOrEmpty())
                    {
                        // The checks run over every row before any write, in this order: vendor
                        // match, family name, features. One bad row rejects the whole file. For
                        // example, a file with one row for a different vendor updates nothing.
                        if (parsedData.Any(f => f.Vendor != request.Vendor))
                        {
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Vendor " + request.Vendor + " doesn't match in all rows").Error;
                            return response;
                        }
                        if (parsedData.Any(f => f.FamilyName.IsNullOrEmpty()))
                        {
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Family name can not be empty").Error;
                            return response;
                        }
                        if (parsedData.Any(f => f.FeaturesString.IsNullOrEmpty()))
                        {
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Features value can not be empty").Error;
                            return response;
                        }
                        // If UpdateVendorDefaultFamilies throws, Commit is skipped and the outer
                        // catch reports the general error.
                        tFlexRepo.UpdateVendorDefaultFamilies(session, request.Vendor, parsedData);

                        tran.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to Update TokenFlex Products Default Families request", e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GENERAL_ERROR, "Failed to process UpdateTokenFlexProductsDefaultFamilies request").Error;
            }

            return response;
        }
    }
}
