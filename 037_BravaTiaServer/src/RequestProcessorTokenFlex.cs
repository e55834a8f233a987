/*
 * Serves four token flex SOAP requests for one customer: listing vendors, reading a vendor's
 * license servers and product families, rebuilding a vendor's families, and saving edits to a
 * vendor's families. Each handler first checks that the customer's token flex license is active.
 * Failures are reported through the response's Error field rather than thrown: caught exceptions
 * are logged and turned into an OTHER_EXCEPTION error. The customer name taken from the
 * SoapAnalyzer selects the repositories, configuration and statistics cache used. The update
 * handler applies deletions, additions and edits in one NHibernate transaction and marks the
 * vendor initialized; after the commit it may raise a console alert about unmapped features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.TokenFlex;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.TokenFlex;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.TokenFlex;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared.Enums;
using log4net;
using NHibernate;
using SeltaNo.Shared;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /* TOKEN FLEX */

        internal static TokenFlexVendorsResponse ProcessGetTokenFlexVendors(SoapAnalyzer analyzer)
        {
            // The response is created before the try block so the catch block can set its Error
            // and still return it.
            var response = new TokenFlexVendorsResponse();
            try
            {
                var licensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
                // Without a token flex license, the handler logs the reason and returns an
                // INVALID_REQ error with no data. The other handlers below use the same guard.
                if (!licensingManager.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.INVALID_REQ, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }
                // This configured URL is a template, and each vendor's name replaces its
                // "{vendor}" placeholder. For example, "base/{vendor}" becomes "base/V1" for
                // vendor V1. If the setting is null, DefaultFamiliesURL is left null for every
                // vendor.
                var defaultFamilesUrl = CustomerMapper.Map[analyzer.CustomerName].Config.Get(TFLEX_DEFAULT_FAMILES_URL);
                var tFlexRepository = new TokenFlexRepository(analyzer.CustomerName);

                // If GetVendors returns null, the null-conditional chain skips both Select and
                // ToList, so TokenFlexVendors is null rather than an empty list. The vendor's
                // character flag is converted to a bool through IsOne.
                response.TokenFlexVendors = tFlexRepository.GetVendors()
                    ?.Select(v => new TokenFlexVendor
                    {
                        VendorName = v.Vendor,
                        Description = v.Description,
                        IsInitialized = v.IsInitialized.IsOne(),
                        GraceTime = v.GraceTime,
                        DefaultFamiliesURL = defaultFamilesUrl?.Replace("{vendor}", v.Vendor)
                    })
                    .ToList();
            }
            catch (Exception e)
            {
                // The client gets only a generic message. The exception details go to the log
                // only.
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Failed to Get TokenFlex Vendors").Error;
                _logger.Error("Failed to run GetTokenFlexVendors", e);
            }
            return response;
        }

        /// <summary>
        /// deniedServersIds is passed unchanged to GetTokenServers, which filters the servers this
        /// request may see.
        /// </summary>
        internal static TokenFlexStructureResponse ProcessGetTokenFlexStructure(SoapAnalyzer analyzer, List<int> deniedServersIds)
        {
            var response = new TokenFlexStructureResponse();
            try
            {
                var licensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
                if (!licensingManager.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.INVALID_REQ, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                // The request must be a TokenFlexStructureRequest. Any other type throws
                // InvalidCastException, which the catch block reports as an OTHER_EXCEPTION error.
                var request = (TokenFlexStructureRequest)analyzer.Request;
                var vendorRepo = new TokenFlexRepository(analyzer.CustomerName);
                var tFlexFamilyRepo = new TFlexFamilyRepository(analyzer.CustomerName);
                // An unknown vendor returns an error before the cache or the server list is read.
                if (vendorRepo.GetVendor(request.Vendor) == null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Vendor " + request.Vendor + " doesn't exist").Error;
                    return response;
                }
                var serversRepo = new LicenseServerRepository(analyzer.CustomerName);

                var featureStatisticsCache = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;

                // The vendor's feature statistics come from the customer's statistics cache, not
                // from the database.
                IList<FeatureStatistics> vendorFeatures = featureStatisticsCache.GetByVendor(request.Vendor);

                // A token server is kept only if at least one of the vendor's feature statistics
                // refers to its ID. For example, servers 1, 2 and 3 with statistics only on
                // servers 1 and 3 leave servers 1 and 3.
                response.LicenseServers = serversRepo.GetTokenServers(deniedServersIds)
                    ?.Where(s => vendorFeatures.Any(f => f.LicenseServerId == s.ID))
                    ?.ToList();

                // Families are loaded only when at least one server remains. Otherwise
                // ProductFamilies is left unset.
                if (!response.LicenseServers.IsNullOrEmpty())
                {
                    // ExcludeFamiliesFeatures is inverted to become the repository's
                    // includeFeatures flag.
                    response.ProductFamilies = tFlexFamilyRepo.GetOpenVendorFamilies(
                            request.Vendor, includeFeatures: !request.ExcludeFamiliesFeatures)
                        ?.Select(f => new TokenFlexProductFamily().FromDomain(f))
                        .ToList();
                }
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Failed to Get TokenFlex Structure").Error;
                _logger.Error("Failed to run GetTokenFlexStructure", e);
            }
            return response;
        }

        internal static BaseResponse ResetTokenFlexTree(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();
            try
            {
                var licensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
                if (!licensingManager.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.INVALID_REQ, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var request = (ResetTokenFlexTreeRequest)analyzer.Request;
                var vendorRepo = new TokenFlexRepository(analyzer.CustomerName);
                if (vendorRepo.GetVendor(request.Vendor) == null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Vendor " + request.Vendor + " doesn't exist").Error;
                    return response;
                }

                var tFlexLogic = new TokenFlexLogic(analyzer.CustomerName);
                // The async rebuild is awaited synchronously. The response is returned only after
                // the rebuild finishes, and its exception reaches the catch block unwrapped rather
                // than inside an AggregateException.
                tFlexLogic.RebuildActualFamiliesForVendor(request.Vendor).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Failed to Reset TokenFlex Tree").Error;
                _logger.Error("Failed to run ResetTokenFlexTree", e);
            }
            return response;
        }

        internal static BaseResponse UpdateTokenFlexStructure(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();
            try
            {
                var licensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
                if (!licensingManager.IsTokenFlexLicensed)
                {
                    _logger.Error(TOKENFLEX_NOT_LICENSED_TEXT);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.INVALID_REQ, TOKENFLEX_NOT_LICENSED_TEXT).Error;
                    return response;
                }

                var request = (UpdateTokenFlexStructureRequest)analyzer.Request;
                var vendorRepo = new TokenFlexRepository(analyzer.CustomerName);
                var familyRepo = new TFlexFamilyRepository(analyzer.CustomerName);
                // Open families referenced by the request, keyed by family ID, for lookup during
                // deletes and updates.
                var existingFamilies = new Dictionary<int, BravaTia.Server.DAL.Domain.TokenFlex.TFlexFamily>();

                // All reads and writes share one session and transaction. Every early return below
                // leaves the using blocks without Commit, so the transaction is disposed
                // uncommitted and changes made earlier in the request, such as closed families,
                // are not saved.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    using (var tx = session.BeginTransaction())
                    {
                        // The vendor is loaded through the same session so that its update at the
                        // end joins this transaction.
                        var domainVendor = vendorRepo.GetVendor(session, request.Vendor);
                        if (domainVendor == null)
                        {
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Vendor " + request.Vendor + " doesn't exist").Error;
                            return response;
                        }

                        // Union removes duplicates, so updated IDs 4 and 7 plus deleted IDs 7 and
                        // 9 give 4, 7 and 9.
                        var existingReqFamiliesIds = request.UpdatedProductFamilies.OrEmpty().Select(f => f.ID.Value).Union(request.DeletedProductFamilies.OrEmpty()).ToList();
                        if (existingReqFamiliesIds.Any())
                        {
                            // Only this vendor's open families with these IDs are loaded. An ID
                            // belonging to another vendor or to a closed family is missing from
                            // the dictionary and fails the lookups below.
                            existingFamilies = familyRepo.GetOpenVendorFamilies(session, request.Vendor, includeFeatures: true, familiesIds: existingReqFamiliesIds)
                                .ToDictionary(f => f.ID.Value, f => f);
                        }
                        else
                        {
                            existingFamilies = new Dictionary<int, BravaTia.Server.DAL.Domain.TokenFlex.TFlexFamily>();
                        }

                        // Deletions are applied first. Each ID must have been loaded above and
                        // must be neither the default nor the unassigned family. The first ID that
                        // fails either check ends the request with an error.
                        if (!request.DeletedProductFamilies.IsNullOrEmpty())
                        {
                            foreach (var familyId in request.DeletedProductFamilies)
                            {
                                if (existingFamilies.TryGetValue(familyId, out BravaTia.Server.DAL.Domain.TokenFlex.TFlexFamily family))
                                {
                                    if (!family.IsDefault.IsOne() && !family.IsUnassigned.IsOne())
                                    {
                                        familyRepo.CloseFamily(session, family);
                                    }
                                    else
                                    {
                                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Default or Unassigned families can not be deleted").Error;
                                        return response;
                                    }
                                }
                                else
                                {
                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Family ID " + familyId + " doesn't exist for vendor " + request.Vendor).Error;
                                    return response;
                                }
                            }
                        }

                        if (!request.AddedProductFamilies.IsNullOrEmpty())
                        {
                            foreach (var domainFamily in request.AddedProductFamilies)
                            {
                                // The flags are set regardless of what the client sent. Each new
                                // family becomes an ordinary family: not default, not pending, not
                                // unassigned, and owned by the request's vendor.
                                var family = domainFamily.AsDomain();

                                family.IsDefault = '0';
                                family.IsPending = '0';
                                family.IsUnassigned = '0';
                                family.Vendor = request.Vendor;

                                familyRepo.AddFamily(session, family);
                            }
                        }

                        if (!request.UpdatedProductFamilies.IsNullOrEmpty())
                        {
                            foreach (var requestFam in request.UpdatedProductFamilies)
                            {
                                if (existingFamilies.TryGetValue(requestFam.ID.Value, out BravaTia.Server.DAL.Domain.TokenFlex.TFlexFamily currentFamily))
                                {
                                    // A rename is rejected if another open family of this vendor
                                    // already uses the new name. Keeping the current name passes.
                                    // For example, renaming "A" to "B" while "B" exists gives
                                    // FAMILY_ALREADY_EXISTS.
                                    if (familyRepo.GetOpenFamilyByName(session, request.Vendor, requestFam.FamilyName) != null && requestFam.FamilyName != currentFamily.FamilyName)
                                    {
                                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FAMILY_ALREADY_EXISTS, $"Product Family {requestFam.FamilyName} already exists for vendor {request.Vendor}").Error;
                                        return response;
                                    }

                                    // The default and unassigned families keep their names, but
                                    // their token rate and pending flag are still updated.
                                    if (!currentFamily.IsDefault.IsOne() && !currentFamily.IsUnassigned.IsOne())
                                    {
                                        currentFamily.FamilyName = requestFam.FamilyName;
                                    }
                                    currentFamily.TokenRate = requestFam.TokenRate;
                                    currentFamily.IsPending = '0';

                                    // Request features that carry an ID are existing features to
                                    // keep. Features without an ID are new and are added below.
                                    var reqFeatIDs = requestFam.Features?.Where(f => f.ID.HasValue).Select(f => f.ID);
                                    // If the request lists no existing feature IDs, all current
                                    // features are removed. Otherwise only features missing from
                                    // the request are removed. For example, current features 1, 2
                                    // and 3 with request IDs 1 and 3 lose feature 2.
                                    if (reqFeatIDs.IsNullOrEmpty())
                                    {
                                        currentFamily.Features.Clear();
                                    }
                                    else
                                    {
                                        // ToList copies the features to remove before the loop, so
                                        // the Features collection is not changed while it is being
                                        // enumerated.
                                        foreach (var cf in (currentFamily.Features?.Where(cf => !reqFeatIDs.Contains(cf.ID)).ToList()).OrEmpty())
                                        {
                                            currentFamily.Features?.Remove(cf);
                                        }
                                    }

                                    // New features are converted and given a back-reference to
                                    // currentFamily before they join its collection, so they are
                                    // saved under this family.
                                    currentFamily.Features?.AddRange(requestFam.AsDomain().Features?.Where(f => !f.ID.HasValue)
                                        .Select(f =>
                                        {
                                            f.Family = currentFamily;
                                            return f;
                                        }).OrEmpty());

                                    familyRepo.UpdateFamily(session, currentFamily);
                                }
                                else
                                {
                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Family ID " + requestFam.ID + " doesn't exist for vendor " + request.Vendor).Error;
                                    return response;
                                }
                            }
                        }

                        // The vendor is marked initialized only after every family change has
                        // passed validation. Its recent computation date is cleared.
                        domainVendor.GraceTime = request.GraceTime;
                        domainVendor.IsInitialized = '1';
                        domainVendor.LastInitDate = DateTime.UtcNow;
                        domainVendor.RecentSuccessfulComputationDateUTC = null;
                        vendorRepo.UpdateVendor(session, domainVendor);

                        // Commit is reached only when no validation check returned early.
                        tx.Commit();
                    }
                }

                // This runs after the commit. It checks the request's own IsUnassigned flags, not
                // the stored ones, for any added or updated family flagged unassigned that has at
                // least one feature.
                if ((request.AddedProductFamilies != null && request.AddedProductFamilies.Any(f => f.IsUnassigned && f.Features?.Count > 0)) ||
                    (request.UpdatedProductFamilies != null && request.UpdatedProductFamilies.Any(f => f.IsUnassigned && f.Features?.Count > 0)))
                {
                    string additionalMessage = null;

                    var addedUnassignedFamily = request.AddedProductFamilies.OrEmpty().Where(f => f.IsUnassigned)
                        .SingleOrDefault();
                    // If the unassigned family has exactly one feature, the alert names that
                    // feature. For example, one feature "F" gives a message about F, while two or
                    // more features give the generic plural message. The added families are
                    // checked before the updated ones.
                    if (addedUnassignedFamily?.Features?.Count == 1)
                    {
                        additionalMessage = request.AddedProductFamilies.Where(f => f.IsUnassigned)
                            .Single().Features.First().FeatureName;
                    }
                    else
                    {
                        var updatedUnassignedFamily = request.UpdatedProductFamilies.OrEmpty().Where(f => f.IsUnassigned)
                            .SingleOrDefault();
                        if (updatedUnassignedFamily?.Features?.Count == 1)
                        {
                            additionalMessage = request.UpdatedProductFamilies.Where(f => f.IsUnassigned)
                                .Single().Features.First().FeatureName;
                        }
                    }

                    // The warning is raised with TokenFlex as its source and the customer name, so
                    // the console shows that the token flex wizard is incomplete.
                    ConsoleAlertHelper.AddConsoleAlert(
                        null, "Token Flex wizard wasn\u2019t completed.", 
                        (!additionalMessage.IsNullOrEmpty()) ? $"Unknown feature, failed to map feature {additionalMessage}. Please access the Token Flex panel & assigned it manually." : "Unknown features, some features failed to be mapped. Please access the Token Flex panel & assigned them manually.", 
                        AlertSeverity.Warning, 
                        AlertSource.TokenFlex, 
                        analyzer.CustomerName);
                }
            }
            catch (Exception e)
            {
                // An exception thrown after the commit, for example while the alert is added,
                // still produces this error even though the family changes were already saved.
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OTHER_EXCEPTION, "Failed to Update TokenFlex Structure").Error;
                _logger.Error("Failed to run UpdateTokenFlexStructure", e);
            }
            return response;
        }
    }
}
