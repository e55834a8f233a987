/*
 * Decides whether an incoming request may go on by checking its session against the stored login
 * sessions. The check runs only when access control is on. CheckSessionAndIP exempts a fixed set
 * of message types. For any other type it gets the session reference from the analyzer, finds the
 * customer's mapper by customer name, loads the stored session by ID and compares its recorded IP
 * with the sender's. Missing data, an IP mismatch or any exception during the check turns the
 * result into a denial. The caller gets a bool plus the matched session.
 */
using log4net;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic
{
    public class ACLSessionHelper
    {
        /// <summary>
        /// Message types that pass without any session lookup; adding a type here lets it through
        /// with true and a null session. A HashSet keeps the per-request membership test
        /// constant-time.
        /// </summary>
        private static readonly ISet<MessageTypes> MessageTypesWithoutSessionId = new HashSet<MessageTypes>
        {
            MessageTypes.NamedUsersUpdateNamedUserSettings,
            MessageTypes.CSdom_LicenseHour,
            MessageTypes.CSdom_ProductUtilizationGraph,
            MessageTypes.CSdom_LicenseUsageByDepartmentOrUser,
            MessageTypes.CSdom_ModuleWithTotalLicences,
            MessageTypes.CSdom_MachineUsageDetailed,
            MessageTypes.CSdom_PermissionConflict,
            MessageTypes.CSdom_FeatureHours,
            MessageTypes.CSdom_FeatureName,
            MessageTypes.CSdom_GetProjectTree,
            MessageTypes.CSdom_ProductInfo2,
            MessageTypes.CSdom_ProjectInfo,
            MessageTypes.CSdom_RequestRepeats,
            MessageTypes.CSdom_RetrieveLastGlobalSettingsUpdate,
            MessageTypes.CSdom_GetLicenceStackTraceDate,
            MessageTypes.CSProduct_ProductClicked,
            MessageTypes.CSdom_RequestDataForGantt,
            MessageTypes.CSdom_GetCapacityInfo,
            MessageTypes.CSdom_TodayAverageDataGC,
            MessageTypes.CSdom_UsageSummaryGraph,
            MessageTypes.CSdom_UserForUserId,
            MessageTypes.CSdom_GetUsersGroups,
            MessageTypes.CSMenu_Login,
            MessageTypes.CSMessagePanel_SaveMessageSettings,
            MessageTypes.CSMessagePanelRequestMessageSettings,
            MessageTypes.CSMenu_GetPanelsChange,
            MessageTypes.CSdom_RetrieveLicenseFileCollection,
            MessageTypes.CSMenu_RetrieveLicenseFile,
            MessageTypes.CSMenu_RetrieveLicenseFileHeaders,
            MessageTypes.CSMenu_RetrieveLicenseFileActiveHeaders,
            MessageTypes.CSMenu_RetrieveLicenseFileChangedHeaders,
            MessageTypes.CSMenu_SaveLicenseFileHeader,
            MessageTypes.CSDom_RetrieveOptionsFile,
            MessageTypes.CSdom_UpdateServer,
            MessageTypes.CSMenu_ClearServedData,
            MessageTypes.CSMenu_RefreshServedData,
            MessageTypes.CSMenu_RetrieveServedInformation,
            MessageTypes.CSDom_GetLicenseUsageInfo,
            MessageTypes.CSdom_AddGroups,
            MessageTypes.CSMenu_SaveGlobalSettings,
            MessageTypes.CSMenu_GetGlobalSettings,
            MessageTypes.CSMenu_AddAdministratorEmail,
            MessageTypes.CSMenu_SendDummyMessgeToAdministrator,
            MessageTypes.CSMenu_GetAdministratorEmails,
            MessageTypes.CSMenu_RemvoeAdministratorEmail,
            MessageTypes.CSMenu_MakeAdministratorEmailPrimary,
            MessageTypes.CSMenu_GetDBPath,
            MessageTypes.CSMenu_GetEmailTemplate,
            MessageTypes.CSMenu_GetNotifierDataPaths,
            MessageTypes.CSMenu_GetNotifierData,
            MessageTypes.CSMenu_SaveNotifierData,
            MessageTypes.CSMenu_CleanBackup,
            MessageTypes.CSMenu_RestoreBackup,
            MessageTypes.CSMenu_Backup,
            MessageTypes.CSMenu_RetrieveBackupUtilSettings,
            MessageTypes.CSMenu_SaveBackupUtilSettings,
            MessageTypes.CSMenu_SaveSMTPSettings,
            MessageTypes.CSMenu_RetrieveSMTPSettings,
            MessageTypes.CSMenu_GetAdvancedServerSettings,
            MessageTypes.CSMenu_SaveAdvancedServerSettings,
            MessageTypes.CSMenu_UpdatedAdvancedSettingsEventLogFlags,
            MessageTypes.CSMenu_RestartServer,
            MessageTypes.CSMenu_ResetStatistics,
            MessageTypes.CSMenu_GetFiltersFromServer,
            MessageTypes.CSMenu_SaveFilterVisuals,
            MessageTypes.CSMenu_GetDownloadOptions,
            MessageTypes.CSMenu_GetServersDownload,
            MessageTypes.CSMenu_LoginAuto,
            MessageTypes.CSMenu_GetTimeZoneConfiguration,
            MessageTypes.CSMenu_GetIsWindowsLogin,
            MessageTypes.CSMenu_GetLicenseKeepAliveSettings,
            MessageTypes.CSMenu_SetLicenseKeepAliveSettings,
            MessageTypes.CSMenu_GetServerHost,
            MessageTypes.CSMenu_GetSuperLogSettings,
            MessageTypes.CSMenu_SetSuperLogSettings,
            MessageTypes.CSMenu_GetGraphSettings,
            MessageTypes.CSMenu_GetLicenseFileFormatting,
            MessageTypes.CSMenu_GetOptionFileFormatting,
            MessageTypes.CSMenu_GetAllHolidays,
            MessageTypes.CSMenu_GetHoliday,
            MessageTypes.CSMenu_UpdateHoliday,
            MessageTypes.CSMenu_AddHoliday,
            MessageTypes.CSMenu_DeleteHoliday
        };

        /// <summary>
        /// Returns true to let the request through. The out session is null when ACL is off, the
        /// type is exempt or the lookup fails. It is set whenever a stored session is found, even
        /// if the IP then mismatches and the result is false.
        /// </summary>
        public static bool CheckSessionAndIP(IAnalyzer analyzer, string senderIP, bool useACL, ILog logger, out LoginSession session)
        {
            // This check sits outside the useACL branch and the try, so a null analyzer throws
            // even with ACL off; it is the only exception that escapes this method.
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            // The out parameter must be assigned on every path; null stays the value whenever no
            // stored session is found.
            session = null;

            // Starts as allowed, so the ACL-off and exempt paths return true without touching the
            // flag.
            bool result = true;
            if (useACL)
            {
                try
                {
                    // Exempt types skip the whole block below, keeping result true and session
                    // null.
                    if (!MessageTypesWithoutSessionId.Contains(analyzer.TypeOfMessage))
                    {
                        SessionRefresh sessionRefresh = analyzer.GetSession(logger);
                        // The mapper is looked up before sessionRefresh is checked for null. If
                        // the indexer throws for an unknown customer name, the catch below turns
                        // that into false.
                        CustomerMapper customerMapper = CustomerMapper.Map[analyzer.CustomerName];
                        if (sessionRefresh != null)
                        {
                            session = customerMapper.LoginSessions.GetById(sessionRefresh.SessionID);
                            if (session != null)
                            {
                                if (session.IPAddress?.Trim() != senderIP.Trim())
                                {
                                    result = false;
                                }
                                else if (sessionRefresh.Refresh)
                                {
                                    // Touching the UTC modify time happens only after the IP
                                    // matched and only when the refresh flag asks for it.
                                    session.LastModifyDate = DateTime.UtcNow;
                                }
                            }
                            else
                            {
                                // Unknown or expired session IDs are logged with the ID and
                                // denied.
                                logger.ErrorFormat("ACL Session ID: [{0}] not found. Session is either missing or expired", sessionRefresh.SessionID);
                                result = false;
                            }

                        }
                        else
                        {
                            // No session reference at all for a non-exempt type is a denial.
                            logger.Error("Session data is missing");
                            result = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in lookup or comparison is logged and reported as false rather
                    // than rethrown, so callers only need to test the bool.
                    logger.Error("Failed to check the session and ip of the sender request", e);
                    result = false;
                }
            }

            return result;
        }
    }
}
