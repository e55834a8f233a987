/*
 * Handles a set of client requests about option-file permissions, hosts, host groups, users,
 * policies, Active Directory group usage and working hours. Most public handlers take an
 * XmlAnalyzer, parse a typed request from it, build customer-scoped repositories from its
 * CustomerName, and return an XMLBuilder reply string, which many of them pass through Transform
 * with a message type. Per-customer state comes from CustomerMapper.Map (option file manager,
 * active agent service, configuration), and failures are logged through the shared static _logger.
 * The two private update helpers clear existing rows for the feature (and for its previous keyword
 * value) before adding rows from the request, all through the ISession the caller supplies.
 * HandlePolicyAlert runs only after policies have been stored for an option file.
 */
namespace BravaTia.Server
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaTia.Server.Enums;
    using log4net;
    using BravaTia.Server.DAL.Domain;
    using BravaTia.Server.DAL;
    using BravaTia.Server.Logic;
    using BravaTia.Server.Logic.Licensing;
    using BravaTia.Server.VO;
    using BravaTia.Server.Logic.OptionFiles;
    using BravaTia.Server.DAL.Repositories;
    using BravaTia.Server.DAL.ACL.Domain;
    using System.Timers;
    using BravaTia.Server.Logic.Alerts;
    using NHibernate;
    using BravaTia.LicenseManager;
    using BravaTia.Shared.Enums;
    using Utils;
    using System.IO;
    using System.Web.Configuration;
    using BravaTia.LicenseManager.Plugin;
    using static BravaTia.Server.RequestProcessor;
    #endregion


    public static partial class RequestProcessor
    {
        /// <summary>
        /// Rewrites the five per-feature settings (borrow low-water, linger, max borrow hours, max
        /// overdraft, timeout) of one feature in one option file: it first deletes every existing
        /// row for the feature key, then adds one row per request permission whose value is
        /// non-blank. Removal always happens before the adds, so a permission left blank in the
        /// request ends up with no row at all, which clears that setting.
        /// </summary>
        private static void UpdatePerFeaturePermissions(UpdateFeatureDetailsRequest request, ISession session, string custName)
        {
            // A null request leaves every table untouched; no removal is attempted.
            if (request == null)
            {
                return;
            }

            // Each repository is bound to the customer, and every Remove and Add below gets the
            // caller's session, so all writes go through that one session.
            OptBorrowLowwaterRepository repBorrowLowwater = new OptBorrowLowwaterRepository(custName);
            OptLingerRepository repLinger = new OptLingerRepository(custName);
            OptMaxBorrowHoursRepository repMaxBorrowHours = new OptMaxBorrowHoursRepository(custName);
            OptMaxOverdraftRepository repMaxOverdraft = new OptMaxOverdraftRepository(custName);
            OptTimeoutRepository repTimeout = new OptTimeoutRepository(custName);

            // Removes the rows in all five setting tables that match the given feature key
            // (feature name, keyword name, keyword value) for this option file; it is called once
            // for the old key and once for the current key.
            Action<OptionFileFeature> RemovePerFeatureAction = feature =>
                {
                    repBorrowLowwater.Remove(request.OptFileID, feature, session);
                    repLinger.Remove(request.OptFileID, feature, session);
                    repMaxBorrowHours.Remove(request.OptFileID, feature, session);
                    repMaxOverdraft.Remove(request.OptFileID, feature, session);
                    repTimeout.Remove(request.OptFileID, feature, session);
                };

            // When the keyword value was changed, existing rows are still stored under the old
            // value; rebuilding the feature with the old value lets those rows be deleted,
            // otherwise they would stay in the tables beside the new ones.
            if (!string.IsNullOrWhiteSpace(request.OldKeywordValue))
            {
                OptionFileFeature oldFeature = new OptionFileFeature(request.Feature.FeatureName, request.Feature.KeywordName, request.OldKeywordValue);
                RemovePerFeatureAction(oldFeature);
            }
            // Removing the rows of the current key before adding means that saving the same
            // request twice replaces the settings instead of adding a second set of rows.
            RemovePerFeatureAction(request.Feature);

            if (request.PerFeaturePermissions != null)
            {
                foreach (BravaTia.Server.DAL.Domain.PerFeaturePermission permission in request.PerFeaturePermissions)
                {
                    // Names are matched exactly and case-sensitively; a permission whose name
                    // matches none of the five cases writes nothing and is skipped without error.
                    switch (permission.Name)
                    {
                        case "BORROW_LOWWATER":
                            var lowWater = new BravaTia.Server.DAL.Domain.OptBorrowLowwater();
                            lowWater.FeatureName = request.Feature.FeatureName;
                            lowWater.KeywordName = request.Feature.KeywordName;
                            lowWater.KeywordValue = request.Feature.KeywordValue;
                            // Example: a value of "  " trims to empty, so no row is added and the
                            // low-water setting stays removed; a value of "5" stores NLicenses =
                            // 5. A non-numeric value makes Convert.ToInt32 throw FormatException
                            // after the removals above have already run.
                            if (permission.Value.Trim() != "")
                            {
                                lowWater.OptFileId = request.OptFileID;
                                lowWater.NLicenses = Convert.ToInt32(permission.Value);
                                repBorrowLowwater.Add(lowWater, session);
                            }
                            break;

                        // Same pattern as the low-water case, but the parsed number is stored as a
                        // count of seconds.
                        case "LINGER":
                            var linger = new BravaTia.Server.DAL.Domain.OptLinger();
                            linger.FeatureName = request.Feature.FeatureName;
                            linger.KeywordName = request.Feature.KeywordName;
                            linger.KeywordValue = request.Feature.KeywordValue;
                            if (permission.Value.Trim() != "")
                            {
                                linger.OptFileId = request.OptFileID;
                                linger.NSeconds = Convert.ToInt32(permission.Value);
                                repLinger.Add(linger, session);
                            }
                            break;
                        
                        // Same pattern; the parsed number is stored as a count of hours.
                        case "MAX_BORROW_HOURS":
                            var maxBorrowHours = new BravaTia.Server.DAL.Domain.OptMaxBorrowHours();
                            maxBorrowHours.FeatureName = request.Feature.FeatureName;
                            maxBorrowHours.KeywordName = request.Feature.KeywordName;
                            maxBorrowHours.KeywordValue = request.Feature.KeywordValue;
                            if (permission.Value.Trim() != "")
                            {
                                maxBorrowHours.OptFileId = request.OptFileID;
                                maxBorrowHours.NHours = Convert.ToInt32(permission.Value);
                                repMaxBorrowHours.Add(maxBorrowHours, session);
                            }
                            break;

                        // Same pattern; the parsed number is stored as a licence count.
                        case "MAX_OVERDRAFT":
                            var maxOverDraft = new BravaTia.Server.DAL.Domain.OptMaxOverdraft();
                            maxOverDraft.FeatureName = request.Feature.FeatureName;
                            maxOverDraft.KeywordName = request.Feature.KeywordName;
                            maxOverDraft.KeywordValue = request.Feature.KeywordValue;
                            if (permission.Value.Trim() != "")
                            {
                                maxOverDraft.OptFileId = request.OptFileID;
                                maxOverDraft.NLicenses = Convert.ToInt32(permission.Value);
                                repMaxOverdraft.Add(maxOverDraft, session);
                            }
                            break;

                        // Same pattern; the parsed number is stored as a count of seconds.
                        case "TIMEOUT":
                            var timeout = new BravaTia.Server.DAL.Domain.OptTimeout();
                            timeout.FeatureName = request.Feature.FeatureName;
                            timeout.KeywordName = request.Feature.KeywordName;
                            timeout.KeywordValue = request.Feature.KeywordValue;
                            if (permission.Value.Trim() != "")
                            {
                                timeout.OptFileId = request.OptFileID;
                                timeout.NSeconds = Convert.ToInt32(permission.Value);
                                repTimeout.Add(timeout, session);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Update Per Entity permissions
        /// </summary>
        private static void UpdatePerEntityPermissions(OptionFileFeature feature, string oldKeywordValue,
            int optionFileID, IList<PerEntityPermission> lstPerEntity,
            ISession session, OptionEntityType enEntityType, OptRepository optRep)
        {
            // Rewrites per-entity rows (reserved, included, excluded, borrow include, borrow
            // exclude, max) for one feature and one entity type. A blank feature name is logged
            // and the method returns before any cleanup, so the entity's existing rows are left
            // untouched.
            if (string.IsNullOrWhiteSpace(feature.FeatureName))
            {
                _logger.ErrorFormat("Empty feature name for {0}. Will be ignored", enEntityType.ToString());
                return;
            }

            // Cleanup under the old keyword value runs only when the caller passes a non-blank old
            // value, which happens when the keyword value was edited.
            if (!string.IsNullOrWhiteSpace(oldKeywordValue))
            {
                //Remove option file entity without changing feature keyword values to old one  
                OptionFileFeature oldFeature = new OptionFileFeature(feature.FeatureName, feature.KeywordName, oldKeywordValue);
                optRep.CleanOptionFileEntity(optionFileID, oldFeature, enEntityType, session);
            }

            //Clean current setting of this entity
            optRep.CleanOptionFileEntity(optionFileID, feature, enEntityType, session);

            // A null list still leaves the cleanup above in effect, so every per-entity setting of
            // this type is removed for the feature.
            if (lstPerEntity != null)
            {
                foreach (var perEntity in lstPerEntity)
                {
                    //Verify entity exists
                    string sEntityName = optRep.GetEntityName(perEntity.ID, enEntityType);
                    // A null name means the ID is unknown for this entity type; that entry is
                    // logged and skipped while the remaining entries are still written.
                    if (sEntityName == null)
                    {
                        _logger.ErrorFormat("ID: {0} doesn't exist for: {1}", perEntity.ID, enEntityType);
                        continue;
                    }

                    // These converted values decide which of up to six rows this entity gets; each
                    // check below is independent, so one entity can receive several rows in the
                    // same pass.
                    int iReserved = Convert.ToInt32(perEntity.Reserved);
                    bool bIncluded = Convert.ToBoolean(perEntity.Included);
                    bool bExclude = Convert.ToBoolean(perEntity.Excluded);
                    bool bBorrowIncluded = Convert.ToBoolean(perEntity.BorrowIncluded);
                    bool bBorrowExcluded = Convert.ToBoolean(perEntity.BorrowExcluded);
                    int iMax = perEntity.Max;

                    // Only groups and host groups are attached to the option file, before their
                    // rows are added; other entity types get rows without any attach step.
                    if (enEntityType == BravaTia.Server.Enums.OptionEntityType.GROUP)
                    {
                        OptGroupRepository rep = new OptGroupRepository(optRep.CustomerName);
                        rep.AttachGroupToOptionFile(session, perEntity.ID, optionFileID);
                    }
                    else if (enEntityType == BravaTia.Server.Enums.OptionEntityType.HOST_GROUP)
                    {
                        OptComputerGroupRepository groupRepo = new OptComputerGroupRepository(optRep.CustomerName);
                        groupRepo.AttachHostGroupToOptionFile(session, perEntity.ID, optionFileID);
                    }

                    // Zero counts as a value: Reserved = 0 writes a row with NumLic 0, Reserved =
                    // 3 writes NumLic 3, and a negative value such as -1 writes no reserved row.
                    if (iReserved >= 0)
                    {
                        DAL.Domain.OptReserved reserved = new DAL.Domain.OptReserved();
                        reserved.FeatureName = feature.FeatureName;
                        reserved.KeywordName = feature.KeywordName;
                        reserved.KeywordValue = feature.KeywordValue;
                        reserved.EntityType = (int)enEntityType;
                        reserved.EntityId = perEntity.ID;
                        reserved.NumLic = iReserved;
                        reserved.OptFileId = optionFileID;
                        OptReservedRepository repReseved = new OptReservedRepository(optRep.CustomerName);
                        repReseved.Add(reserved, session);
                    }

                    // Included and excluded are checked separately, so when both flags are true
                    // both an include row and an exclude row are written.
                    if (bIncluded)
                    {
                        DAL.Domain.OptIncluded include = new DAL.Domain.OptIncluded();
                        include.FeatureName = feature.FeatureName;
                        include.KeywordName = feature.KeywordName;
                        include.KeywordValue = feature.KeywordValue;
                        include.EntityType = (int)enEntityType;
                        include.EntityId = perEntity.ID;
                        include.OptFileId = optionFileID;
                        OptIncludedRepository rep = new OptIncludedRepository(optRep.CustomerName);
                        rep.Add(include, session);
                    }

                    if (bExclude)
                    {
                        DAL.Domain.OptExcluded exclude = new DAL.Domain.OptExcluded();
                        exclude.FeatureName = feature.FeatureName;
                        exclude.KeywordName = feature.KeywordName;
                        exclude.KeywordValue = feature.KeywordValue;
                        exclude.EntityType = (int)enEntityType;
                        exclude.EntityId = perEntity.ID;
                        exclude.OptFileId = optionFileID;
                        OptExcludedRepository rep = new OptExcludedRepository(optRep.CustomerName);
                        rep.Add(exclude, session);
                    }

                    // The borrow include and borrow exclude flags follow the same independent
                    // checks as the include and exclude flags above.
                    if (bBorrowIncluded)
                    {
                        DAL.Domain.OptIncludeBorrow borrowInclude = new DAL.Domain.OptIncludeBorrow();
                        borrowInclude.FeatureName = feature.FeatureName;
                        borrowInclude.KeywordName = feature.KeywordName;
                        borrowInclude.KeywordValue = feature.KeywordValue;
                        borrowInclude.EntityType = (int)enEntityType;
                        borrowInclude.EntityId = perEntity.ID;
                        borrowInclude.OptFileId = optionFileID;
                        OptIncludeBorrowRepository rep = new OptIncludeBorrowRepository(optRep.CustomerName);
                        rep.Add(borrowInclude, session);
                    }

                    if (bBorrowExcluded)
                    {
                        DAL.Domain.OptExcludeBorrow borrowExclude = new DAL.Domain.OptExcludeBorrow();
                        borrowExclude.FeatureName = feature.FeatureName;
                        borrowExclude.KeywordName = feature.KeywordName;
                        borrowExclude.KeywordValue = feature.KeywordValue;
                        borrowExclude.EntityType = (int)enEntityType;
                        borrowExclude.EntityId = perEntity.ID;
                        borrowExclude.OptFileId = optionFileID;
                        OptExcludeBorrowRepository rep = new OptExcludeBorrowRepository(optRep.CustomerName);
                        rep.Add(borrowExclude, session);
                    }

                    // As with reserved, a max of 0 writes a row with NumLic 0, while any negative
                    // value means no max row.
                    if (iMax >= 0)
                    {
                        DAL.Domain.OptMax max = new DAL.Domain.OptMax();
                        max.FeatureName = feature.FeatureName;
                        max.KeywordName = feature.KeywordName;
                        max.KeywordValue = feature.KeywordValue;
                        max.EntityType = (int)enEntityType;
                        max.EntityId = perEntity.ID;
                        max.NumLic = iMax;
                        max.OptFileId = optionFileID;
                        OptMaxRepository rep = new OptMaxRepository(optRep.CustomerName);
                        rep.Add(max, session);
                    }
                }
            }
        }

        /// <summary>
        /// Returns both permission catalogues in one transformed message. The casts need the
        /// repository to return List instances; any other IList would make them throw
        /// InvalidCastException.
        /// </summary>
        public static string ProcessFullPermissionsListRequest(XmlAnalyzer analyzer)
        {
            PermissionRepository rep = new PermissionRepository(analyzer.CustomerName);
            List<DAL.Domain.Permission> perEntityPermissions = (List<DAL.Domain.Permission>)rep.GetPerEntityPermissions();
            List<DAL.Domain.Permission> perFeaturePermissions = (List<DAL.Domain.Permission>)rep.GetPerFeaturePermissions();

            return Transform(XMLBuilder.BuildFullPermissionsListMessage(perEntityPermissions, perFeaturePermissions), MessageTypes.FULL_PERMISIONS_LIST, analyzer);
        }

        /// <summary>
        /// Lists option files for the customer, with deniedServers passed to the repository as a
        /// filter. The reply also carries whether the customer's licensing manager reports the
        /// option-file feature as licensed, so the client gets both pieces of data in one message.
        /// </summary>
        public static string ProcessOptFilesListRequest(XmlAnalyzer analyzer, List<int> deniedServers)
        {
            analyzer.GetOptFilesListRequest();
            OptionFileRepository rep = new OptionFileRepository(analyzer.CustomerName);
            IList<BravaTia.Server.DAL.Domain.OptionFile> lstOptFiles = rep.GetOptionFilesForEnabledLMs(deniedServers);
            bool optionFileEnabled = BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsOptionFileLicensed;
            return Transform(XMLBuilder.BuildOptFilesListMessage(lstOptFiles, optionFileEnabled), MessageTypes.OPT_FILES_LIST, analyzer);
        }

        /// <summary>
        /// Saves auto-update settings of an option file and reschedules its timer. Unlike most
        /// handlers here, the reply is not passed through Transform, and any exception becomes a
        /// generic failure message.
        /// </summary>
        public static string ProcessUpdateOptFileDetails(XmlAnalyzer analyzer, LoginSession session)
        {
            string msg = "";
            try
            {
                OptionFileDetails detailes = new OptionFileDetails();
                detailes = analyzer.GetUpdateOptFileDetails();
                int optFileId = detailes.OptFileID;
                // An ID of -1 from the parsed details is treated as a missing option file; that
                // branch returns at once with an error.
                if (optFileId != -1)
                {
                    OptionFileRepository repOptionFile = new OptionFileRepository(analyzer.CustomerName);
                    DAL.Domain.OptionFile optionFile = new DAL.Domain.OptionFile();
                    optionFile = repOptionFile.GetById(optFileId, true);

                    optionFile.EnableAutoUpdate = detailes.EnableAutoUpdate;
                    optionFile.UpdateTime = detailes.UpdateTime;
                    // The boolean is stored as a char flag: true becomes '1' and false becomes
                    // '0', the same encoding ProcessUpdatePolicyDetailsRequest checks before
                    // allowing policy edits.
                    optionFile.OverrideOnLicenseServer = detailes.OverrideOnLicenseServer ? '1' : '0';
                    repOptionFile.Update(optionFile);
                    // The timer is changed only after the record is updated, so the option file
                    // manager receives the entity that already holds the new auto-update time and
                    // flag.
                    CustomerMapper.Map[analyzer.CustomerName].OptFileMgr.ChangeSettingOfTimer(optionFile);
                    msg = XMLBuilder.BuildSuccessMessage("Save setting Option File successful");
                }
                else
                {
                    _logger.Error(string.Format("OptFile does not exist. Cannot update"));
                    return XMLBuilder.BuildErrorMessage("OptFile does not exist.");
                }
            }
            catch (Exception ex)
            {
                msg = XMLBuilder.BuildErrorMessage("Save setting Option File failed");
                _logger.Error("Save setting Option File failed", ex);
            }
            return msg;
        }

        /// <summary>
        /// Returns one page of hosts plus the total count. Both queries receive the same request,
        /// so the total matches the filter used for the page. The reply is not transformed.
        /// </summary>
        public static string ProcessGetHostsPerPage(XmlAnalyzer analyzer)
        {
            string msg = "";
            try
            {
                HostsPerPageRequest request = analyzer.GetHostsPerPageRequest();
                ComputerRepository hostRepo = new ComputerRepository(analyzer.CustomerName);
                IList<Computer> lstHosts = hostRepo.GetHostsPerPage(request);
                long totalHosts = hostRepo.GetTotalHosts(request);
                msg = XMLBuilder.BuildHostsPerPage(lstHosts, totalHosts);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get hosts per page", ex);
                msg = XMLBuilder.BuildErrorMessage("Failed to get hosts per page");
            }
            return msg;
        }

        public static string ProcessFullHostGroupsListRequest(XmlAnalyzer analyzer)
        {
            // Reads all groups through GetAll with the given flags and returns them as a
            // transformed host-group list.
            GroupRepository rep = new GroupRepository(analyzer.CustomerName);
            IList<Group> lstHostGroups = rep.GetAll(true, false, false);
            string msg = XMLBuilder.BuildFullHostGroupsMessage(lstHostGroups);
            return Transform(msg, MessageTypes.FULL_HOST_GROUPS_LIST, analyzer);
        }

        public static string ProcessFullIPsListRequest(XmlAnalyzer analyzer)
        {
            // Returns every stored internet/IP option entry as a transformed list.
            OptInternetRepository rep = new OptInternetRepository(analyzer.CustomerName);
            IList<OptInternet> lstIPs = rep.GetAll();
            return Transform(XMLBuilder.BuildFullIPsMessage(lstIPs), MessageTypes.FULL_IPs_LIST, analyzer);
        }

        /// <summary>
        /// Parsing the request happens outside the try, so a malformed request throws to the caller
        /// instead of producing an error reply.
        /// </summary>
        public static string ProcessRemoveOptFileRequest(XmlAnalyzer analyzer)
        {
            RemoveOptFileRequest request = analyzer.GetRemoveOptFileRequest();
            string msg;
            try
            {
                OptionFileRepository rep = new OptionFileRepository(analyzer.CustomerName);
                DAL.Domain.OptionFile optFile = rep.GetById(request.OptFileID, false);

                // Earlier results of the option file are cleaned before the option file itself is
                // removed, so dependent data is gone before its parent row.
                OptRepository.CleanPrevOptionFileResults(optFile, true, analyzer.CustomerName);

                rep.Remove(optFile);
                msg = XMLBuilder.BuildOptionFileRemovedMessage(request.OptFileID);
            }
            catch (Exception ex)
            {
                msg = XMLBuilder.BuildErrorMessage("Could not remove option file");
                _logger.Error("Could not remove option file id: " + request.OptFileID.ToString(), ex);
            }
            // Success and error replies both go through Transform with the same message type.
            msg = Transform(msg, MessageTypes.REMOVE_OPT_FILE, analyzer);
            return msg;
        }

        /// <summary>
        /// Deletes a user by ID. On failure the exception's own message is sent back to the client,
        /// not a fixed text.
        /// </summary>
        public static string ProcessRemoveUserRequest(XmlAnalyzer analyzer)
        {
            RemoveUserRequest request = analyzer.GetRemoveUserRequest();
            string msg;
            try
            {
                UserRepository rep = new UserRepository(analyzer.CustomerName);
                DAL.Domain.User user = rep.GetById(request.ID, false, false);
                rep.Remove(user);
                msg = XMLBuilder.BuildUserRemovedMessage(request.ID);
            }
            catch (Exception ex)
            {
                msg = XMLBuilder.BuildErrorMessage(ex.Message);
                _logger.Error("Could not remove user", ex);
            }
            msg = Transform(msg, MessageTypes.REMOVE_USER, analyzer);
            return msg;
        }

        /// <summary>
        /// Retires a host through the customer's active agent service using its host name; no
        /// repository delete is called here.
        /// </summary>
        public static string ProcessRemoveHostRequest(XmlAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            RemoveHostRequest request = analyzer.GetRemoveHostRequest();
            string msg = null;
            try
            {
                ComputerRepository hostRepo = new ComputerRepository(analyzer.CustomerName);
                DAL.Domain.Computer host = hostRepo.GetById(request.ID);

                // When no host has the ID, nothing is sent to the service and a "removed" reply is
                // still built.
                if (host != null)
                {
                    var serviceResult = CustomerMapper.Map[analyzer.CustomerName].ActiveAgentUserService.DeleteComputers(new[] { host.Hostname });

                    // The service reports host names whose agent is still sending data; any such
                    // entry becomes an exception, and its message goes back to the client through
                    // the catch below.
                    if (serviceResult.AgentIsStillReporting.Any())
                    {
                        throw new InvalidOperationException("This workstation can not be retired since active agent is still reporting");
                    }
                }

                msg = XMLBuilder.BuildHostRemovedMessage(request.ID);
            }
            catch (Exception ex)
            {
                msg = XMLBuilder.BuildErrorMessage(ex.Message);
                _logger.Error("Could not remove host");
            }
            msg = Transform(msg, MessageTypes.REMOVE_USER, analyzer);
            return msg;
        }

        /// <summary>
        /// Adds a host unless one with the same name already exists; the reply is not transformed.
        /// </summary>
        public static string ProcessAddHostRequest(XmlAnalyzer analyzer)
        {
            string msg;
            try
            {

                Computer host = analyzer.GetAddHostRequest();
                ComputerRepository repHost = new ComputerRepository(analyzer.CustomerName);
                Computer existingHost = repHost.GetByComputerName(host.Hostname);
                if (existingHost == null)
                {
                    // The host is added with a null session, and the ID in the reply is read from
                    // the entity after Add, so the repository must fill in the ID during Add.
                    repHost.Add(host, null);
                    msg = XMLBuilder.BuildHostAddedMessage(Convert.ToInt32(host.ID));
                }
                else
                {
                    _logger.Error($"Computer {existingHost.Hostname} already exists in Computers table. Request is denied");
                    msg = XMLBuilder.BuildErrorMessage($"Computer {existingHost.Hostname} already exists");
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error adding host", e);
                msg = XMLBuilder.BuildErrorMessage("Error adding host");
            }

            return msg;
        }

        /// <summary>
        /// Deletes several host groups. The reply starts as success and becomes an error if any
        /// Delete returns false, but the loop keeps going. Example: IDs [4, 7] where Delete(4)
        /// returns false and Delete(7) returns true gives an error reply while group 7 is still
        /// deleted; the reply does not say which group failed.
        /// </summary>
        public static string ProcessRemoveHostGroupRequest(XmlAnalyzer analyzer)
        {
            string msg = XMLBuilder.BuildSuccessMessage();

            try
            {
                List<int> hostGroupIDs = analyzer.GetHostGroupsIDsToDelete();
                GroupRepository rep = new GroupRepository(analyzer.CustomerName);
                foreach (int groupId in hostGroupIDs)
                {
                    if (!rep.Delete(groupId, false, true))
                    {
                        msg = XMLBuilder.BuildErrorMessage("Failed to remove host groups");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not remove host groups", ex);
                msg = XMLBuilder.BuildErrorMessage("Could not remove host groups");
            }

            return msg;
        }

        /// <summary>
        /// If host group with the given name already exists in the db - return its ID. Otherwise, add new host group 
        /// to the db and return its ID
        /// </summary>
        public static string ProcessAddHostGroupRequest(XmlAnalyzer analyzer)
        {
            // The incoming group is marked as a computer group with manual-editing source before
            // lookup. The lookup passes only the name, and there is no try/catch, so repository
            // exceptions reach the caller.
            string msg = "";

            Group hostGroup = analyzer.GetAddHostGroupRequest();
            hostGroup.IsComputersGroup = '1';
            hostGroup.CreationSource = BravaTia.Server.Enums.EntityCreationSource.ManualEditing;
            GroupRepository rep = new GroupRepository(analyzer.CustomerName);
            Group existingHostGroup = rep.GetByNameSource(hostGroup.GroupName, null, false, null);

            if (existingHostGroup != null)
            {
                _logger.Debug($"Group: {hostGroup.GroupName} already exists");
                if (existingHostGroup.IsComputersGroup == '0') //If the existing group is not a workstation group, flag it as one
                {
                    existingHostGroup.IsComputersGroup = '1';
                    rep.Update(existingHostGroup);
                }
                msg = XMLBuilder.BuildHostGroupAddedMessage(Convert.ToInt32(existingHostGroup.ID));
            }
            else
            {
                rep.Add(hostGroup, false, false);
                msg = XMLBuilder.BuildHostGroupAddedMessage(Convert.ToInt32(hostGroup.ID));
            }

            return msg;
        }

        #region Policies

        /// <summary>
        /// Returns every known policy together with the ones active for the option file, so the
        /// client can mark which entries are on. A missing option file gets an untransformed error
        /// reply.
        /// </summary>
        public static string ProcessGetFullPolicyListRequest(XmlAnalyzer analyzer)
        {
            string msg;
            FullPolicyListRequest request = analyzer.GetFullPolicyListRequest();
            OptionFileRepository rep = new OptionFileRepository(analyzer.CustomerName);
            if (rep.GetById(request.OptFileID, false) == null)
            {
                msg = XMLBuilder.BuildErrorMessage("No option file was set! Please set option file first.");
            }
            else
            {
                OptPolicyRepository policyRep = new OptPolicyRepository(analyzer.CustomerName);
                IList<OptionPolicy> fullPoliciesList = policyRep.GetPoliciesLists();
                IList<OptionPolicy> activatedPolicies = policyRep.GetByOptionFileID(request.OptFileID);
                msg = XMLBuilder.BuildFullPoliciesListMessage(fullPoliciesList, activatedPolicies);
                msg = Transform(msg, MessageTypes.FULL_POLICIES_LIST, analyzer);
            }
            return msg;
        }

        /// <summary>
        /// Stores policy values for an option file and flags the file as modified. The read-only
        /// check returns early, before any write and without Transform; any exception becomes a
        /// generic failure reply.
        /// </summary>
        public static string ProcessUpdatePolicyDetailsRequest(XmlAnalyzer analyzer)
        {
            string msg;
            try
            {
                UpdatePolicyDetailsRequest request = analyzer.GetUpdatePolicyDetailsRequest();
                OptionFileRepository rep = new OptionFileRepository(analyzer.CustomerName);
                OptRepository optRep = new OptRepository(analyzer.CustomerName);
                DAL.Domain.OptionFile currentOptFile = rep.GetById(request.OptFileID, false);

                if (currentOptFile != null)
                {
                    // '0' is the value ProcessUpdateOptFileDetails stores when override on the
                    // licence server is off; in that case nothing is changed.
                    if (currentOptFile.OverrideOnLicenseServer == '0')
                    {
                        return XMLBuilder.BuildErrorMessage("BravaTia is configured to only read the Options file.\r\nPlease contact your system administrator.");
                    }

                    OptPolicyRepository policyRep = new OptPolicyRepository(analyzer.CustomerName);
                    policyRep.UpdatePolicies(request.Policies, request.OptFileID);
                    // Alerts are raised after the policies are stored, so a failure while raising
                    // them lands in the catch with the new policies already saved.
                    HandlePolicyAlert(request.Policies, currentOptFile.ParentServer, analyzer.CustomerName);
                    // The option file is marked modified only after its policies and alerts have
                    // been handled.
                    currentOptFile.IsModified = '1';
                    rep.Update(currentOptFile);
                    msg = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    msg = XMLBuilder.BuildErrorMessage("Failed to update policy details");
                    _logger.ErrorFormat("Failed to update policy details because option file with id {0} is not found", request.OptFileID);
                }
                msg = Transform(msg, MessageTypes.UPDATE_POLICY_DETAIS, analyzer);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update policies", ex);
                msg = XMLBuilder.BuildErrorMessage("Failed to update policies");
            }
            return msg;
        }

        /// <summary>
        /// Raises one console alert per entry of the NOLOG policy, tied to the option file's parent
        /// server. The dictionary must hold a NOLOG key; if it does not, the indexer throws
        /// KeyNotFoundException to the caller.
        /// </summary>
        private static void HandlePolicyAlert(Dictionary<string, List<string>> dictPolicies, DAL.Domain.LicenseServer parentServer, string customerName)
        {
            List<string> lstNoLog = dictPolicies["NOLOG"];
            // A null or empty NOLOG list creates no alert at all.
            if (lstNoLog == null || lstNoLog.Count == 0)
            {
                return;
            }
            
            // Example: NOLOG entries ["A", "", "B"] skip the empty string and give two log lines
            // and two console alerts, one naming A and one naming B.
            foreach (var msgKey in lstNoLog)
            {
                if (string.IsNullOrEmpty(msgKey))
                {
                    continue;
                }
               
                string desc = $"Options is set to file: Not logging {msgKey} messages for {parentServer.Description}, see attached debug log";
                _logger.Error(desc);
                ConsoleAlertHelper.AddConsoleAlert(parentServer, desc, null, BravaTia.Server.Enums.AlertSeverity.Alert, BravaTia.Server.Enums.AlertSource.OptionsFile, customerName);                
            }
        }
        #endregion

        #region Active directory

        /// <summary>
        /// Collect AD group usage and send results back to client.
        /// For CSV format the message is transformed at server
        /// </summary>
        public static string ProcessADGroupUsageRequest(XmlAnalyzer analyzer, bool isLightVersion)
        {
            // The request's start and end times, groups and aggregation are all passed to the
            // usage query; non-CSV replies go back as raw XML without Transform.
            string msg;
            try
            {
                bool isCsv = analyzer.ReqHeader.XslFormat == CsvFormat;

                ADGroupsUsageRequest request = analyzer.GetADGroupsUsageRequest();
                LicenseInUseRepository repLiu = new LicenseInUseRepository(analyzer.CustomerName);
                msg = XMLBuilder.BuildADGroupsUsageMessage(repLiu.GetADGroupsUsage(request.StartTimeUTC, request.EndTimeUTC, request.Groups, request.Aggrigation));

                if (isCsv)
                {
                    msg = Transform(msg, MessageTypes.ACTIVE_DIRECTORY_GROUP_USAGE_LIST, analyzer);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to Process ActiveDirectory Group Usage", ex);
                msg = XMLBuilder.BuildErrorMessage("Failed to Process ActiveDirectory Group Usage");
            }
            return msg;
        }

        public static string ProcessGetWorkingHours(XmlAnalyzer analyzer)
        {
            // Returns the stored working-hour rows and the configured first day of the week; the
            // reply is not transformed.
            JALDERENWeekDayRepository rep = new JALDERENWeekDayRepository(analyzer.CustomerName);

            IList<JALDERENWeekDay> workingHours = rep.GetList();
            // When the configuration has no usable first_day_of_week value, Sunday is used.
            DayOfWeek firstDayOfWeek = CustomerMapper.Map[analyzer.CustomerName].Config.GetEnum<DayOfWeek>("first_day_of_week", DayOfWeek.Sunday);
            return XMLBuilder.BuildWorkingHoursMessage(workingHours, firstDayOfWeek);
        }

        public static string ProcessSetWorkingHours(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // The permission check runs before any parsing, so a user without configuration update
            // rights changes nothing.
            if (!CheckPermissionAllowed("configuration_form_update", session, useACL))
            {
                _logger.Error($"User {session.SessionUser.UserName} does not have permissions to set working hours");

                return XMLBuilder.BuildErrorMessage($"You do not have permissions to set working hours");
            }

            Tuple<List<JALDERENWeekDay>, DayOfWeek?> updateDetails = analyzer.GetUpdateWorkingHoursRequest();
            List<JALDERENWeekDay> workingHours = updateDetails.Item1;
            DayOfWeek? firstDayOfWeek = updateDetails.Item2;
            // A null list means the request could not be parsed; the first day value is not looked
            // at.
            if (workingHours == null)
            {
                return XMLBuilder.BuildErrorMessage("Cannot parse working hours");
            }

            string msg;

            // Only the first row's hours are checked, and the list must hold at least one row or
            // the index throws. Example: "09:00" to "17:00" passes and all rows are saved; "18:00"
            // to "08:00" fails and nothing is saved.
            if (DateTime.Parse(workingHours[0].FromHour) < DateTime.Parse(workingHours[0].ToHour))
            {
                JALDERENWeekDayRepository rep = new JALDERENWeekDayRepository(analyzer.CustomerName);
                foreach (DAL.Domain.JALDERENWeekDay day in workingHours)
                {
                    rep.Update(day);
                }

                // The rows are already saved when this is checked, so a missing first day still
                // leaves the new hours stored while the reply reports an error.
                if (firstDayOfWeek != null)
                {
                    CustomerMapper.Map[analyzer.CustomerName].Config.SetValue("first_day_of_week", firstDayOfWeek.ToString(), null);
                    msg = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    msg = XMLBuilder.BuildErrorMessage("Cannot parse first day of week");
                }
            }
            else
            {
                msg = XMLBuilder.BuildErrorMessage("Start time should be earlier than end time");
            }

            return msg;
        }

        #endregion
    }
}
