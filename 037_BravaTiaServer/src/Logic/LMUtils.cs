/*
 * Removes licenses in use through license manager plugins, preferring to send remove commands to
 * an active broker on the license manager host and otherwise running the removal through the
 * plugin's executer on this server. RemoveLicenseList groups sessions by server ID, picks a host
 * for each group and records one success flag per group. RemoveLicense does the same for a single
 * session, using the parent server's first configured host. CreateRemoveCommmandData turns a
 * session into broker command data with a normalized checkout policy. The customer name given to
 * the constructor selects the plugin set and customer mapping used by every call.
 */
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared.LicenseServerPlugin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic
{
    public class LMUtils
    {
        /// <summary>
        /// Keys both LMPluginsManager.Instance and CustomerMapper.Map in every method, so one
        /// instance serves exactly one customer.
        /// </summary>
        private string _customerName;

        public LMUtils(string custName)
        {
            _customerName = custName;
        }

        /// <summary>
        /// Returns true only when every server group ends with a true flag; a null or empty list
        /// leaves the dictionary empty, so All returns true. If an exception is thrown, the groups
        /// recorded so far decide the result and unreached groups are ignored.
        /// </summary>
        public bool RemoveLicenseList(List<CurrentSessionHeader> lics, log4net.ILog logger)
        {
            // One entry per license server ID, written once the group's outcome is known.
            Dictionary<int, bool> bGroupedByLmRes = new Dictionary<int, bool>();
            // Accumulates across all groups, not per group, so removeLocally's final check also
            // covers entries added by earlier groups.
            List<Tuple<LicenseInUseHS, LicenseRemovalResponse>> responses = new List<Tuple<LicenseInUseHS, LicenseRemovalResponse>>();
            try
            {
                if (lics != null && lics.Count > 0)
                {
                    var lmGroupedLics = lics.GroupBy(liu => liu.ServerID);
                    foreach (var licInUseLmGroup in lmGroupedLics)
                    {
                        int lmId = licInUseLmGroup.Key;
                        // Marked false before any work, so an exception thrown while handling this
                        // group leaves it counted as a failure.
                        bGroupedByLmRes[lmId] = false;
                        ILicenseManagerPlugin plugin = LMPluginsManager.Instance[_customerName].GetServerPlugin(lmId);
                        if (plugin != null && plugin.Config.SupportsLicenseRemoval)
                        {
                            LicenseInUseRepository licUseRepo = new LicenseInUseRepository(_customerName);
                            var sessions = licUseRepo.GetByIds(licInUseLmGroup.Select(s => s.SessionID));
                            // Local fallback that removes each session through the plugin executer
                            // and stops at the first failure with false. Sessions already removed
                            // stay removed and keep their entries in responses.
                            bool removeLocally()
                            {
                                foreach (var s in sessions)
                                {
                                    logger.DebugFormat("Try executing remove license by BravaTia server (by plugin, since no active broker).... lic in use :{0}", s.ToString());
                                    ILicenseInUse licInUseClone = new LicenseUsage(s.Borrowed, s.Handle, s.HostID, s.IP, s.LicenseUser, s.LicenseVersion, s.LingerTime, s.LmStartTime, s.NumOfLicenses, s.Password, s.ServerName, s.ServerPort, s.StartTimeNotAccurate, s.Workstation, s.ParentLicense.LicenseType);
                                    // A parent license without a DupGroup is removed under
                                    // SiteStacking.
                                    var checkoutPolicy = s.ParentLicense.DupGroup.HasValue ? s.ParentLicense.DupGroup.Value.ToCheckoutPolicy() : CheckoutPolicy.SiteStacking;
                                    LicenseRemovalResponse lRes = plugin.Executer.ExecuteRemoveLicense(licInUseClone, s.ParentLicense.Name, checkoutPolicy, s.ParentLicense.AdditionalKey);
                                    if (!lRes.Succeded)
                                    {
                                        logger.ErrorFormat("Remove license - for license: [{0}] failed", s.ToString());
                                        return false;
                                    }
                                    logger.InfoFormat("Success removing license: [{0}]", s);
                                    responses.Add(new Tuple<LicenseInUseHS, LicenseRemovalResponse>(s, lRes));
                                }
                                // Because responses is shared, a failed broker entry from an
                                // earlier group also makes this check false.
                                return responses.All((remRes => remRes.Item2.Succeded));
                            }

                            // The host is resolved in three steps: the master port handler's host,
                            // then the first session's server name and port, then the first
                            // configured LM host. For a triad there is a warning, since that host
                            // may not be the master.
                            var lm = CustomerMapper.Map[_customerName].LmsSupervisor.GetLMHandlerByLicenseServerID(lmId).MasterPortHandler?.GetHost();
                            if (lm == null)
                            {
                                // failed to find the master lm - pick the first
                                if (sessions[0].ServerName != null && sessions[0].ServerPort != null)
                                {
                                    lm = new LMHost() { Hostname = sessions[0].ServerName, Port = sessions[0].ServerPort.Value };
                                }
                                else
                                {
                                    lm = CustomerMapper.Map[_customerName].LmsSupervisor.GetLMHandlerByLicenseServerID(lmId).ConfigServer.LMHosts[0];
                                    if (CharBool.IsTrue(CustomerMapper.Map[_customerName].LmsSupervisor.GetLMHandlerByLicenseServerID(lmId).ConfigServer.IsTriad))
                                    {
                                        logger.WarnFormat("License Manager is configured as triad. Not sure which is the Master. Choosing {0}@{1} as default", lm.Port, lm.Hostname);
                                    }
                                }
                            }

                            // find host that has active broker
                            bool haveBrokerToHandle = CustomerMapper.Map[_customerName].BrokersMgr.HasActiveBroker(lm);

                            // A single response object is shared by every session in the group, so
                            // all of them report the same outcome and message.
                            LicenseRemovalResponse tempRes = new LicenseRemovalResponse(false, "");
                            if (haveBrokerToHandle)
                            {
                                List<LMRemoveCommandData> cmdsList = new List<LMRemoveCommandData>();

                                foreach (var s in sessions)
                                {
                                    logger.DebugFormat("Try executing remove license command by broker.... lic in use :{0}", s.ToString());
                                    var remCmd = CreateRemoveCommmandData(s, plugin);
                                    cmdsList.Add(remCmd);
                                }
                                // The last argument is true when the whole input list holds more
                                // than one session, even if this group has only one. A task ID of
                                // 0 means no broker command was created.
                                int taskId = CustomerMapper.Map[_customerName].BrokersMgr.AddRemoveLicenseCommand(cmdsList, lm, lics.Count > 1);
                                if (taskId != 0)
                                {
                                    logger.DebugFormat("Remove license - waiting for broker to complete task id :{0}", taskId);
                                    // Blocks until the broker reports the task finished; only OK
                                    // counts as success, which is the only way this group's flag
                                    // becomes true on the broker path.
                                    tempRes.Succeded = CustomerMapper.Map[_customerName].BrokersMgr.WaitTaskCompletion(taskId) == BrokerCommandExecutionStatus.OK;
                                    if (!tempRes.Succeded)
                                    {
                                        logger.ErrorFormat("Remove license - task id :{0} Failed", taskId);
                                        tempRes.Message = "Could not remove license";
                                    }
                                    else
                                    {
                                        bGroupedByLmRes[lmId] = true;
                                        logger.DebugFormat("Remove license - task id :{0} completed successfully", taskId);
                                    }

                                    // add the result for all
                                    foreach (var s in sessions)
                                    {
                                        responses.Add(new Tuple<LicenseInUseHS, LicenseRemovalResponse>(s, tempRes));
                                    }
                                    continue;
                                }
                                else
                                {
                                    logger.DebugFormat("failed to remove license - failed to create a broker command. try to execute by server plugin...");
                                    tempRes.Succeded = false;
                                    tempRes.Message = "Could not send remove license command to license server";
                                    // When the broker command can't be queued, local removal
                                    // decides the flag. tempRes is not added to responses on this
                                    // path.
                                    bGroupedByLmRes[lmId] = removeLocally();
                                }
                            }
                            else
                            {
                                bGroupedByLmRes[lmId] = removeLocally();
                            }

                        }
                        else if (plugin != null && plugin.Config.BaseServer.LicenseManagerType == LMPluginsManager.LicenseServerTypeAppManager)
                        {
                            logger.InfoFormat("AppManager is not relevat for license removal. ignore it");
                            // AppManager servers have nothing to remove and count as success, so
                            // they never fail the overall result.
                            bGroupedByLmRes[lmId] = true;
                        }
                        else
                        {
                            logger.InfoFormat("no plugin, or license removal not supported in this plugin");
                            bGroupedByLmRes[lmId] = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs every input session, not only the group that failed.
                logger.Error(string.Format("Failed to remove used licenses:{0}", string.Join(";", lics.Select(lic => lic.ToString()).ToList())), ex);
            }
            // For example, flags {1: true, 2: false} give false, and {1: true} gives true.
            return bGroupedByLmRes.All(sr => sr.Value); // check that all are true
        }

        /// <summary>
        /// Builds the broker payload from the plugin's command string plus user, workstation and
        /// the session's Password as Display. The checkout policy is reduced to one of three values
        /// the command accepts.
        /// </summary>
        private LMRemoveCommandData CreateRemoveCommmandData(LicenseInUseHS lic, ILicenseManagerPlugin plugin)
        {
            ILicenseInUse licInUseClone = new LicenseUsage(lic.Borrowed, lic.Handle, lic.HostID, lic.IP, lic.LicenseUser, lic.LicenseVersion, lic.LingerTime, lic.LmStartTime, lic.NumOfLicenses, lic.Password, lic.ServerName, lic.ServerPort, lic.StartTimeNotAccurate, lic.Workstation, lic.ParentLicense.LicenseType);
            string remCmdStr = plugin.Config.GetRemoveLicenseCommandData(licInUseClone, lic.ParentLicense.Name);
            // Null when the parent license has no DupGroup, which the next two steps turn into
            // NamedUserStacking. The executer paths use SiteStacking for the same case.
            CheckoutPolicy? policy = lic?.ParentLicense?.DupGroup?.ToCheckoutPolicy();
            // For example, NonDuplicable becomes SiteStacking here and is kept by the next line.
            // SiteStacking and UserHostStacking pass through unchanged, and any other value,
            // including null, becomes NamedUserStacking.
            policy = policy == CheckoutPolicy.NonDuplicable ? CheckoutPolicy.SiteStacking : policy;
            policy = (policy == CheckoutPolicy.SiteStacking) || (policy == CheckoutPolicy.UserHostStacking) ? policy : CheckoutPolicy.NamedUserStacking;
            LMRemoveCommandData remCmd = new LMRemoveCommandData() { Data = remCmdStr, Policy = policy.Value, UserName = lic.LicenseUser?.UserName, Workstation = lic.Workstation, Display = lic.Password };
            _logger.InfoFormatEx($"New LM Remove Broker Command: {remCmd}", null);
            return remCmd;
        }

        /// <summary>
        /// Removes one session and returns the broker or plugin response. Host selection always
        /// takes the parent server's first LMHost, without the master lookup that RemoveLicenseList
        /// does. If an exception is thrown before lRes is replaced, the initial failed response
        /// with an empty message is returned.
        /// </summary>
        public LicenseRemovalResponse RemoveLicense(LicenseInUseHS lic)
        {
            LicenseRemovalResponse lRes = new LicenseRemovalResponse(false, "");
            // Built outside the try block, so an exception while copying the session's fields
            // reaches the caller instead of being logged here.
            ILicenseInUse licInUseClone = new LicenseUsage(lic.Borrowed, lic.Handle, lic.HostID, lic.IP, lic.LicenseUser, lic.LicenseVersion, lic.LingerTime, lic.LmStartTime, lic.NumOfLicenses, lic.Password, lic.ServerName, lic.ServerPort, lic.StartTimeNotAccurate, lic.Workstation, lic.ParentLicense.LicenseType);

            try
            {
                ILicenseManagerPlugin plugin = LMPluginsManager.Instance[_customerName].GetServerPlugin(lic.ParentLicense.ParentServer.ID);
                if (plugin != null && plugin.Config.SupportsLicenseRemoval)
                {
                    LMHost lm = lic.ParentLicense.ParentServer.LMHosts[0];
                    // find host that has active broker
                    bool haveBrokerToHandle = CustomerMapper.Map[_customerName].BrokersMgr.HasActiveBroker(lm);

                    if (haveBrokerToHandle)
                    {
                        _logger.DebugFormat("try execute remove license by broker.... lic in use :{0}", lic.ToString());
                        var remCmd = CreateRemoveCommmandData(lic, plugin);
                        // Always passes false as the third argument, since only one command is
                        // queued.
                        int taskId = CustomerMapper.Map[_customerName].BrokersMgr.AddRemoveLicenseCommand(new List<LMRemoveCommandData> { remCmd }, lm, false);
                        if (taskId != 0)
                        {
                            _logger.DebugFormat("remove license - wait for broker to complete task id :{0}", taskId);
                            // Success depends on the broker finishing with OK; any other status
                            // leaves Succeded false and sets the message below.
                            lRes.Succeded = CustomerMapper.Map[_customerName].BrokersMgr.WaitTaskCompletion(taskId) == BrokerCommandExecutionStatus.OK;
                            if (!lRes.Succeded)
                            {
                                _logger.ErrorFormat("remove license - task id :{0} Failed", taskId);
                                lRes.Message = "Could not remove license ";
                            }
                            else
                            {
                                _logger.DebugFormat("remove license - task id :{0} completed successfully", taskId);
                            }
                        }
                        else
                        {
                            _logger.DebugFormat("failed to remove license - failed to create a broker command. try to execute by server plugin...");
                            lRes.Succeded = false;
                            lRes.Message = "could not send remove license command to license server";
                            var checkoutPolicy = lic.ParentLicense.DupGroup.HasValue ? lic.ParentLicense.DupGroup.Value.ToCheckoutPolicy() : CheckoutPolicy.SiteStacking;
                            // The plugin's response replaces lRes, so the failure message set just
                            // above is discarded when this call returns.
                            lRes = plugin.Executer.ExecuteRemoveLicense(licInUseClone, lic.ParentLicense.Name, checkoutPolicy, lic.ParentLicense.AdditionalKey);
                        }
                    }
                    else
                    {
                        _logger.DebugFormat("try execute remove license by BravaTia server (by plugin, since no active broker).... lic in use :{0}", lic.ToString());
                        var checkoutPolicy = lic.ParentLicense.DupGroup.HasValue ? lic.ParentLicense.DupGroup.Value.ToCheckoutPolicy() : CheckoutPolicy.SiteStacking;
                        lRes = plugin.Executer.ExecuteRemoveLicense(licInUseClone, lic.ParentLicense.Name, checkoutPolicy, lic.ParentLicense.AdditionalKey);
                    }
                }
                else
                {
                    // Only the message is set; Succeded stays false from the initial response.
                    lRes.Message = "no plugin, or license removal not supported in this plugin";
                }

            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed to remove licInUse:{0}", lic.ToString()), ex);
            }
            return lRes;
        }

        /// <summary>
        /// Static and shared by RemoveLicense and CreateRemoveCommmandData; RemoveLicenseList logs
        /// through the logger its caller passes, except for the command message written by
        /// CreateRemoveCommmandData.
        /// </summary>
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(LMUtils));
    }
}
