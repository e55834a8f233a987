/*
 * Handles SOAP requests for the router feature and for subscription licensing, one request type
 * per method. Each method reads its request through the analyzer, works against the
 * customer-specific licensing manager and NHibernate session, and always returns a response
 * object, with failures reported in its Error field instead of being thrown. The router methods
 * first check that the router feature is licensed for the customer. The two methods that write
 * data do all their changes inside one transaction. They commit only after checking that the
 * customer's count of unique route destinations is within the licensed RouterRule quantity.
 */
using NHibernate;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.Router;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Export.Csv.Mapping;
using BravaTia.Server.Logic.Import;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Properties;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Services.DataContracts.Subscription;
using BravaTia.Server.VO.Licensing;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using RouterGroup = BravaTia.Server.DAL.Domain.Router.RouterGroup;
using RouteInstruction = BravaTia.Server.DAL.Domain.Router.RouteInstruction;
using RouterStatus = BravaTia.Shared.Public.Enums.RouterStatus;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Applies a batch of add, delete and update actions to router groups and to the routers
        /// and route instructions they hold, all in one transaction. Item-level problems are
        /// written to response.Error, but processing carries on with the next item. Each new error
        /// overwrites the previous one, so only the last survives. These errors do not stop the
        /// final commit either.
        /// </summary>
        internal static BaseResponse ProcessUpdateRouterGroupsAndComponents(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                // The license gate comes before the request is read, so an unlicensed customer
                // never touches the database.
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRouterLicensed)
                {
                    _logger.Error("The router is not licensed");
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "The router is not licensed").Error;
                    return response;
                }

                var request = analyzer.GetRequest<UpdateRouterGroupsAndComponentsRequest>();

                var routeInstructionsRepository = new RouteInstructionRepository(analyzer.CustomerName);
                var routerGroupsRepository = new RouterGroupsRepository(analyzer.CustomerName);

                // The session and transaction are disposed together at the end of the block, and
                // nothing is saved unless the Commit further down is reached.
                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                using (var transaction = session.BeginTransaction())
                {
                    // A null or empty group list skips straight to the destination-count check,
                    // which then decides whether the empty transaction is committed.
                    if (request.UpdatedGroups != null && request.UpdatedGroups.Count > 0)
                    {
                        foreach (var group in request.UpdatedGroups)
                        {
                            if (group.UpdateAction == UpdateAction.Delete)
                            {
                                // The group is loaded by primary key through the session. An
                                // unknown ID gives null, which is reported as a validation error
                                // rather than thrown.
                                var groupToDelete = session.Get<RouterGroup>(group.ID);
                                if (groupToDelete != null)
                                {
                                    routerGroupsRepository.Delete(session, groupToDelete);
                                }
                                else
                                {
                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Can't find a router group with id: {group.ID} and name: { (group.Name ?? String.Empty) }").Error;
                                    _logger.ErrorFormat("Can't find a router group with id:{0} and name: {1}", group.ID, (group.Name ?? String.Empty));
                                }
                            }
                            else if (group.UpdateAction == UpdateAction.Add)
                            {
                                var newGroup = new RouterGroup();
                                // For a new group the incoming data is copied onto a fresh entity.
                                // The two true flags are the ones this Add path uses, while the
                                // Update path below passes false, false.
                                group.CopyTo(newGroup, true, true);
                                // A return of -1 from Add is treated as a name clash with an
                                // existing group, and the group is not added.
                                if (routerGroupsRepository.Add(session, newGroup) == -1)
                                {
                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"A router group with same name already exists: {newGroup.Name}").Error;
                                    _logger.ErrorFormat("A router group with same name already exists: {0}", newGroup.Name);
                                }
                            }
                            else if (group.UpdateAction == UpdateAction.Update || group.UpdateAction == UpdateAction.None)
                            {
                                // None is handled together with Update. For None the group's own
                                // fields are left alone, but its routers and instructions lists
                                // are still processed below.
                                var existingGroups = routerGroupsRepository.GetByIds(session, new List<int> { group.ID }, true, true);
                                var existingGroup = existingGroups.FirstOrDefault();

                                if (existingGroup != null)
                                {
                                    if (group.UpdateAction == UpdateAction.Update)
                                    {
                                        // The duplicate-name lookup only runs when the name
                                        // actually changes, and it excludes the group's own ID.
                                        // Keeping an unchanged name therefore never counts as a
                                        // clash.
                                        if (group.Name != existingGroup.Name && routerGroupsRepository.CheckIfOtherGroupWithSameNameExists(session, group.Name, group.ID))
                                        {
                                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"A router group with same name already exists: {group.Name}").Error;
                                            _logger.ErrorFormat("A router group with same name already exists: {0}", group.Name);

                                            // set the name back to the old one in-order to continue the updating process
                                            group.Name = existingGroup.Name;
                                        }

                                        // Group fields are copied only after any rejected name has
                                        // been restored. A name clash still lets the rest of the
                                        // group's changes through.
                                        group.CopyTo(existingGroup, false, false);
                                    }
                                    // Router changes are applied to the loaded group's own Routers
                                    // collection. Removing or adding items there is what later
                                    // changes the stored routers when the group is updated.
                                    if (group.Routers != null && group.Routers.Count > 0)
                                    {
                                        foreach (var routerItem in group.Routers)
                                        {
                                            if (routerItem.UpdateAction == UpdateAction.Delete)
                                            {
                                                // A missing Routers collection is the only case
                                                // reported as an error for a router delete. A router
                                                // ID that is not in an existing collection is
                                                // skipped without an error.
                                                if (existingGroup.Routers != null)
                                                {
                                                    var itemToRemove = existingGroup.Routers.FirstOrDefault(r => r.ID == routerItem.ID);
                                                    if (itemToRemove != null)
                                                    {
                                                        existingGroup.Routers.Remove(itemToRemove);
                                                    }
                                                }
                                                else
                                                {
                                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Can't find a router with id: {routerItem.ID}").Error;
                                                    _logger.ErrorFormat("Can't find a router with id: {0}", routerItem.ID);
                                                }
                                            }
                                            else if (routerItem.UpdateAction == UpdateAction.Add)
                                            {
                                                var newRouter = new Router();
                                                // The new router is tied to the group during the
                                                // copy, and the true flag matches the one used for
                                                // other new entities in this file.
                                                routerItem.CopyTo(newRouter, existingGroup, true);

                                                // The collection is created on demand, so a group
                                                // that had no routers can still receive its first
                                                // one.
                                                if (existingGroup.Routers == null)
                                                {
                                                    existingGroup.Routers = new List<Router>();
                                                }

                                                existingGroup.Routers.Add(newRouter);
                                            }
                                            else if (routerItem.UpdateAction == UpdateAction.Update)
                                            {
                                                // As with deletes, an update for a router ID that is
                                                // not found in an existing collection does nothing
                                                // and reports nothing.
                                                if (existingGroup.Routers != null)
                                                {
                                                    var existingRouter = existingGroup.Routers.FirstOrDefault(r => r.ID == routerItem.ID);
                                                    if (existingRouter != null)
                                                    {
                                                        routerItem.CopyTo(existingRouter, existingGroup, false);
                                                    }
                                                }
                                                else
                                                {
                                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Can't find a router with id: {routerItem.ID}").Error;
                                                    _logger.ErrorFormat("Can't find a router with id: {0}", routerItem.ID);
                                                }
                                            }
                                        }

                                        // The configuration timestamp is set whenever the request
                                        // carries at least one router item, even if none of the
                                        // items changed anything.
                                        existingGroup.LastConfigurationUpdatedUTC = DateTime.UtcNow;
                                    }

                                    // Route instructions follow the same add, delete and update
                                    // pattern as routers. Here, however, an update for an unknown
                                    // ID inside an existing collection is reported.
                                    if (group.RouteInstructions != null && group.RouteInstructions.Count > 0)
                                    {
                                        foreach (var instructionItem in group.RouteInstructions)
                                        {
                                            if (instructionItem.UpdateAction == UpdateAction.Delete)
                                            {
                                                if (existingGroup.Instructions != null)
                                                {
                                                    var instructionToRemove = existingGroup.Instructions.FirstOrDefault(i => i.ID == instructionItem.ID);
                                                    if (instructionToRemove != null)
                                                    {
                                                        existingGroup.Instructions.Remove(instructionToRemove);
                                                    }
                                                }
                                                else
                                                {
                                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Can't find route instruction with id: {instructionItem.ID}").Error;
                                                    _logger.ErrorFormat("Can't find route instruction with id: {0}", instructionItem.ID);
                                                }
                                            }
                                            else if (instructionItem.UpdateAction == UpdateAction.Add)
                                            {
                                                var newinstruction = new RouteInstruction();
                                                instructionItem.CopyTo(newinstruction, existingGroup, true);

                                                if (existingGroup.Instructions == null)
                                                {
                                                    existingGroup.Instructions = new List<RouteInstruction>();
                                                }

                                                existingGroup.Instructions.Add(newinstruction);
                                            }
                                            else if (instructionItem.UpdateAction == UpdateAction.Update)
                                            {
                                                if (existingGroup.Instructions != null)
                                                {
                                                    var existingInstruction = existingGroup.Instructions.FirstOrDefault(i => i.ID == instructionItem.ID);
                                                    if (existingInstruction != null)
                                                    {
                                                        // Builds the incoming target hosts in the same
                                                        // "host:port" form, joined by semicolons, that is
                                                        // compared with the stored string. For example,
                                                        // hosts a on 80 and b on 443 give "a:80;b:443". With
                                                        // no hosts the string is empty.
                                                        var tmpTargetHosts = instructionItem.TargetHosts != null ? string.Join(";", instructionItem.TargetHosts.Select(x => $"{x.Host}:{x.Port}")) : string.Empty;
                                                        // Only a real change to the target-host list marks
                                                        // the instruction with IsLicensed '1'. Any other
                                                        // edit leaves the flag as stored.
                                                        if (existingInstruction.TargetHosts != tmpTargetHosts)
                                                        {
                                                            existingInstruction.IsLicensed = '1';
                                                        }

                                                        // The copy runs after the flag has been set, so the
                                                        // comparison above uses the old stored TargetHosts
                                                        // value.
                                                        instructionItem.CopyTo(existingInstruction, existingGroup, false);
                                                    }
                                                    else
                                                    {
                                                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Can't find route instruction with id: {instructionItem.ID}").Error;
                                                        _logger.ErrorFormat("Can't find route instruction with id: {0}", instructionItem.ID);
                                                    }
                                                }
                                            }
                                        }

                                        // The timestamp is refreshed again for instruction
                                        // changes, so a request that touches only instructions
                                        // still marks the group as reconfigured.
                                        existingGroup.LastConfigurationUpdatedUTC = DateTime.UtcNow;
                                    }

                                    // The group is written back whether its own fields changed or
                                    // not, so changes to its routers and instructions are saved
                                    // with it.
                                    routerGroupsRepository.Update(session, existingGroup);
                                }
                                else
                                {
                                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Can't find a router group with id: {group.ID} and name: { (group.Name ?? String.Empty) }").Error;
                                    _logger.ErrorFormat("Can't find a router group with id:{0} and name: {1}", group.ID, (group.Name ?? String.Empty));
                                }
                            }
                        }
                    }

                    // The destination count is read inside the same session after all changes, so
                    // it reflects the pending, uncommitted state. It is compared with the licensed
                    // RouterRule quantity.
                    var numOfUniqueDestinationsPerCustomer = routeInstructionsRepository.GetUniqueNumberOfDestinations(session);
                    var usedAmount = BravaTiaLicensingManager.Instance(analyzer.CustomerName).UsageInfo[BravaTiaFeatures.RouterRule].Quantity;
                    // If the pending changes would go over the licensed quantity, no commit
                    // happens. For example, 12 unique destinations against a quantity of 10 leaves
                    // the whole batch unsaved, and the transaction ends uncommitted when it is
                    // disposed.
                    if (numOfUniqueDestinationsPerCustomer > usedAmount)
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "The number of unique router destinations exceeds the licensed number of " + usedAmount + ".").Error;
                        _logger.ErrorFormat("The number of unique router destinations exceeds the licensed number of {0}.", usedAmount);
                    }
                    else if (transaction.IsActive)
                    {
                        // The commit depends only on the destination check. Item errors recorded
                        // earlier in response.Error do not block it.
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the session or the commit, is turned into a
                // generic validation error. The transaction is left uncommitted.
                _logger.Error("Failed to process Update Router Groups And Components request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, "Failed to process Update Router Groups And Components request").Error;
            }

            return response;
        }

        /// <summary>
        /// Builds a monitoring view of the requested router groups. Each router's details and
        /// status come from RouterMonitoringDetails, and the group status is then derived from
        /// those router statuses.
        /// </summary>
        internal static RouterMonitoringResponse ProcessGetRouterMonitoring(SoapAnalyzer analyzer)
        {
            var response = new RouterMonitoringResponse();

            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRouterLicensed)
                {
                    _logger.Error("The router is not licensed");
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "The router is not licensed").Error;
                    return response;
                }

                // The request's group IDs go straight to the repository. Which groups are returned
                // depends entirely on GetByIds.
                var request = analyzer.GetRequest<RouterMonitoringRequest>();

                var routerGroupsRepository = new RouterGroupsRepository(analyzer.CustomerName);

                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    // This is a read-only path, so the session is opened without a transaction.
                    var groups = routerGroupsRepository.GetByIds(session, request.GroupIDs, true, false);

                    // When no groups are found, RouterGroupMonitors stays null rather than being
                    // set to an empty list.
                    if (groups != null && groups.Count > 0)
                    {
                        response.RouterGroupMonitors = new List<RouterGroupMonitoring>();
                        foreach (var groupItem in groups)
                        {
                            var groupMonitoring = new RouterGroupMonitoring
                            {
                                RouterGroupID = groupItem.ID,
                                RouterGroupName = groupItem.Name,
                                RouterDescription = groupItem.Description,
                            };

                            if (groupItem.Routers != null && groupItem.Routers.Count > 0)
                            {
                                // Each router's monitoring details are built from the router, the
                                // open session and the request header. They are built here, while
                                // the session is still open.
                                groupMonitoring.RoutersMonitoringDetails = groupItem.Routers
                                    .Select(r => new RouterMonitoringDetails(r, session, analyzer.ReqHeader))
                                    .ToList();

                                // Group status rules. If every router is Blocked, the group is
                                // Blocked. If every router is Pass or Blocked, the group is Pass.
                                // Otherwise the group is Fail. For example, Pass plus Blocked
                                // gives Pass, Blocked plus Blocked gives Blocked, and Pass plus
                                // Fail gives Fail.
                                if (groupMonitoring.RoutersMonitoringDetails.All(d => d.Status == RouterStatus.Blocked))
                                {
                                    groupMonitoring.Status = RouterStatus.Blocked;
                                }
                                else if (groupMonitoring.RoutersMonitoringDetails.All(d => d.Status == RouterStatus.Pass || d.Status == RouterStatus.Blocked))
                                {
                                    groupMonitoring.Status = RouterStatus.Pass;
                                }
                                else
                                {
                                    groupMonitoring.Status = RouterStatus.Fail;
                                }
                            }

                            // A group with no routers is still added to the response, with its
                            // Status left at the default value and no router details.
                            response.RouterGroupMonitors.Add(groupMonitoring);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process Get Router Monitoring request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, "Failed to process Get Router Monitoring request").Error;
            }

            return response;
        }

        /// <summary>
        /// Exports one router group's route instructions to a CSV file and returns a download link
        /// to it instead of the file contents.
        /// </summary>
        internal static BaseResponse ProcessExportRouteInstructions(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRouterLicensed)
                {
                    _logger.Error("The router is not licensed");
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "The router is not licensed").Error;
                    return response;
                }

                var request = analyzer.GetRequest<ExportRouteInstructionsRequest>();

                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    var routerGroupsRepository = new RouterGroupsRepository(analyzer.CustomerName);
                    // SingleOrDefault throws if the lookup returns more than one group. That
                    // exception ends up in the outer catch as a generic failure.
                    var routeGroup = routerGroupsRepository.GetByIds(session, new List<int> { request.RouterGroupID }, true, true).SingleOrDefault();
                    if (routeGroup != null)
                    {
                        var instructions = new List<RouteInstructionDisplay>();

                        // A group with no instructions still produces an export. The exportable
                        // simply wraps an empty list.
                        if (routeGroup.Instructions != null && routeGroup.Instructions.Count > 0)
                        {
                            foreach (var instructionItem in routeGroup.Instructions)
                            {
                                instructions.Add(new RouteInstructionDisplay(instructionItem));
                            }
                        }

                        var exportable = new ExportRouteInstructionsExportable(instructions);
                        // The CSV layout comes from RouteInstructionMap. The import method below
                        // parses with the same map, so an exported file has the layout that import
                        // reads.
                        var filePath = ExportManager.Instance().ExportCsv(exportable, new RouteInstructionMap(), "RouteInstructions", analyzer.ReqHeader, analyzer.CustomerName);
                        var downloadUrl = ExportManager.Instance().CreateDownloadLink(filePath, analyzer.CustomerName);

                        // The response carries the download link, and ExportContentType.Link tells
                        // the caller that ExportString is a link and not the data.
                        response.ExportString = downloadUrl;
                        response.ExportContentType = ExportContentType.Link;
                    }
                    else
                    {
                        _logger.ErrorFormat("Group with id {0} does not exist", request.RouterGroupID);
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, string.Format("Group with id {0} does not exist", request.RouterGroupID)).Error;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process ExportRouteInstructions request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, "Failed to process ExportRouteInstructions request").Error;
            }

            return response;
        }

        /// <summary>
        /// Replaces a router group's route instructions with rows parsed from an uploaded CSV file.
        /// The destination-count license check then decides whether the replacement is committed.
        /// </summary>
        internal static BaseResponse ProcessImportRouteInstructions(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsRouterLicensed)
                {
                    _logger.Error("The router is not licensed");
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "The router is not licensed").Error;
                    return response;
                }

                var request = analyzer.GetRequest<ImportRouteInstructionsRequest>();

                List<RouteInstructionDisplay> imports = null;

                // Parsing has its own try block so that a bad file gives a specific parse error
                // instead of the generic failure, and the database is never opened for it.
                try
                {
                    imports = ImportHelper.ParseCsv<RouteInstructionDisplay>(request.FileContent,
                                false,
                                typeof(RouteInstructionMap),
                                analyzer.ReqHeader);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to parse the CSV file.", ex);
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, $"Failed to parse the CSV file.").Error;
                }

                // Database work happens only when parsing set no error on the response.
                if (response.Error == null)
                {
                    using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    using (var transaction = session.BeginTransaction())
                    {
                        var routerGroupsRepository = new RouterGroupsRepository(analyzer.CustomerName);
                        var routeInstructionsRepository = new RouteInstructionRepository(analyzer.CustomerName);
                        var routeGroup = routerGroupsRepository.GetByIds(session, new List<int> { request.RouterGroupID }, true, true).SingleOrDefault();

                        if (routeGroup != null)
                        {
                            // Existing instructions are cleared before the imported ones are
                            // added. The import replaces the list rather than merging into it, so
                            // a file with no rows removes all of the group's instructions.
                            if (routeGroup.Instructions != null)
                            {
                                routeGroup.Instructions.Clear();
                            }

                            if (imports != null && imports.Count > 0)
                            {
                                if (routeGroup.Instructions == null)
                                {
                                    // The collection is created only when there is something to
                                    // add. A group that had no collection and gets an empty import
                                    // keeps a null list.
                                    routeGroup.Instructions = new List<RouteInstruction>();
                                }

                                foreach (var instructionItem in imports)
                                {
                                    var newInstruction = new RouteInstruction();
                                    // Every imported row becomes a new instruction linked to this
                                    // group. Any ID in the file does not match rows to existing
                                    // instructions, since all existing ones were already cleared.
                                    instructionItem.CopyTo(newInstruction, routeGroup, true);
                                    routeGroup.Instructions.Add(newInstruction);
                                }
                            }

                            // The group is updated before the destination count is read, so the
                            // count includes the imported instructions.
                            routerGroupsRepository.Update(session, routeGroup);

                            var numOfUniqueDestinationsPerCustomer = routeInstructionsRepository.GetUniqueNumberOfDestinations(session);
                            var usedAmount = BravaTiaLicensingManager.Instance(analyzer.CustomerName).UsageInfo[BravaTiaFeatures.RouterRule].Quantity;
                            // If the imported destinations push the customer over the licensed
                            // RouterRule quantity, the clear and the import are both left
                            // uncommitted. The error text says the import was cancelled.
                            if (numOfUniqueDestinationsPerCustomer > usedAmount)
                            {
                                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, string.Format("An Import was cancelled because the number of unique router destinations exceeds the licensed number of {0}.", usedAmount)).Error;
                                _logger.ErrorFormat("An Import was cancelled because the number of unique router destinations exceeds the licensed number of {0}.", usedAmount);
                            }
                            else if (transaction.IsActive)
                            {
                                transaction.Commit();
                            }
                        }
                        else
                        {
                            _logger.ErrorFormat("Group with id {0} does not exist", request.RouterGroupID);
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, string.Format("Group with id {0} does not exist", request.RouterGroupID)).Error;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process ImportRouteInstructions request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.ValidationOperationFailed, "Failed to process ImportRouteInstructions request").Error;
            }

            return response;
        }

        /// <summary>
        /// Reacts to a license change for one customer. It reloads that customer's licenses from
        /// the SaaS manager and refreshes the customer only if the licensing manager then reports
        /// the customer as licensed.
        /// </summary>
        internal static BaseResponse ProcessSubscriptionLicenseChanged(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            // A blank customer name and the literal "none" are both treated as missing.
            if (!string.IsNullOrWhiteSpace(analyzer.CustomerName) && analyzer.CustomerName != "none")
            {
                // this request comes from sass manager so we need to uptake the customer's id
                CustomerMapper.GetCustomersLicensesFromSaasManager(Settings.Default.saasManager, analyzer.CustomerName);

                var customerLicensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
                if (!customerLicensingManager.IsLicensed)
                {
                    _logger.Error("Failed to update license content.");
                    // Unlike the router methods, this replaces the whole response with the built
                    // error message instead of setting only its Error field.
                    response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "Failed to update license content.");
                }
                else
                {
                    // The customer is refreshed only after a successful license check. A failed
                    // update leaves the customer's mapped state unchanged.
                    CustomerMapper.RefreshCustomer(analyzer.CustomerName);
                }
            }
            else
            {
                _logger.Error("The CustomerId is required");
                response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, "The CustomerId is required");
            }

            return response;
        }

        /// <summary>
        /// Reports how many named users and connection ports each customer is using. It covers
        /// either the one named customer or every customer known to CustomerMapper.
        /// </summary>
        internal static SubscriptionUtilizationResponse ProcessGetSubscriptionUtilization(SoapAnalyzer analyzer)
        {
            var response = new SubscriptionUtilizationResponse();
            response.Utilizations = new List<SubscriptionUtilization>();

            string[] customerNames;

            // A blank name or "none" means all customers. Any other name limits the report to that
            // one customer, even if CustomerMapper does not list it.
            if (!string.IsNullOrWhiteSpace(analyzer.CustomerName) && analyzer.CustomerName != "none")
            {
                customerNames = new string[] { analyzer.CustomerName };
            }
            else
            {
                customerNames = CustomerMapper.CustomerNames;
            }

            // A null or empty customer list returns an empty Utilizations list and no error.
            if (customerNames != null && customerNames.Count() > 0)
            {
                foreach (var customer in customerNames)
                {
                    // The null-conditional access with a false fallback means a customer without a
                    // licensing manager is treated as unlicensed and falls through to the error
                    // branch below.
                    var lmIsLicensed = BravaTiaLicensingManager.Instance(customer)?.IsLicensed ?? false;
                    var lmUsageInfo = BravaTiaLicensingManager.Instance(customer)?.UsageInfo;

                    if (lmIsLicensed && lmUsageInfo != null)
                    {
                        FeatureUsageInformation storage;

                        // Counts start at zero, so a feature missing from the usage information is
                        // reported as zero in use.
                        int numOfUsers = 0;
                        int numOfPorts = 0;

                        // The same storage variable is reused for both lookups. Each lookup reads
                        // InUse only when its own TryGetValue succeeds.
                        if (lmUsageInfo.TryGetValue(BravaTiaFeatures.NetworkNamedUsersPool, out storage))
                        {
                            numOfUsers = storage.InUse;
                        }

                        if (lmUsageInfo.TryGetValue(BravaTiaFeatures.ConnectionPorts, out storage))
                        {
                            numOfPorts = storage.InUse;
                        }

                        response.Utilizations.Add(new SubscriptionUtilization()
                        {
                            CustomerName = customer,
                            NumOfPorts = numOfPorts,
                            NumOfUsers = numOfUsers
                        });
                    }
                    else
                    {
                        // A customer whose license cannot be read is left out of Utilizations. The
                        // loop carries on with the others.
                        var message = $"Failed to get license information for customer {customer}, because of license initialization error";

                        _logger.Error(message);
                        // When several customers fail, each failure overwrites the previous one,
                        // so only the last failing customer's message is returned, next to the
                        // utilizations that did succeed.
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.OperationFailed, message).Error;
                    }
                }
            }

            return response;
        }
    }
}
