/*
 * Works out which administration panel items a user may see for one customer, and serves that
 * customer's role, guest-account and default time zone settings, together with the shared state
 * that request handling relies on. The permission method first reads the customer's license type
 * and then applies a single gate. That gate is either ACL permission on the administration menu or
 * no ACL at all. It then decides each item in a switch on license flags and on hosted (SaaS) mode,
 * and returns the result as XML. The settings methods and the small helpers all reach per-customer
 * services by looking up the analyzer's customer name in CustomerMapper.Map. Nested helper types
 * hold a downloadable product stream, partly received file data and pending email verifications,
 * and each of the last two expires after a set time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Principal;
using System.Net.Sockets;
using System.Net;
using log4net;
using log4net.Repository.Hierarchy;
using FluentNHibernate.Mapping;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.LicenseManager;
using BravaTia.Server;
using OnlineLicenseGeneratorConsumer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using NHibernate.Criterion;
using NHibernate;
using ISession = NHibernate.ISession;
using BravaTia.LicenseManager.MitaRex;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Import;
using BravaTia.Server.VO;
using BravaTia.Server.Logic.Licensing;
using System.ServiceModel.Web;
using log4net.Config;
using BravaTia.Server.Utils;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.Logic;
using NCrontab;
using BravaTia.Server.Logic.Router;
using BravaTia.Server.Enums;
using System.ServiceModel;

namespace BravaTia.Server
{
    // Handles all incoming requests
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Builds one entry for every AdministrationItems value. Each entry pairs a permission with
        /// an optional reason, and the set is returned as an XML message. When useACL is false,
        /// aclSession is not consulted for the gate or for Roles. Any exception thrown anywhere in
        /// the method yields a generic error message instead of a partial result.
        /// </summary>
        internal static string ProcessGetAdministrationItemsPermissions(bool useACL , LoginSession aclSession, string custName)
        {
            string retparam = string.Empty;

            // Keyed by item, so each enum value gets exactly one permission and reason pair.
            Dictionary<AdministrationItems, Tuple<ACLPermissionType, PermissionRestrictionReason?>> permissions = new Dictionary<AdministrationItems, Tuple<ACLPermissionType, PermissionRestrictionReason?>>();
            try
            {
                // Declared once outside the loop. Every switch branch assigns it, so no value from
                // a previous item leaks into the next.
                ACLPermissionType permissionType = ACLPermissionType.NONE;

                // The license type and the usage-monitoring flag are read once per request, while
                // the feature-specific flags are read inside the cases that need them.
                BravaTiaLicenseTypes bravaTiaLicenseType = BravaTiaLicensingManager.Instance(custName).BravaTiaLicenseType;
                bool isLicenseUsageLicensed = BravaTiaLicensingManager.Instance(custName).IsLicenseUsageMonitoringLicensed;

                // The session and transaction serve only the ResourcePermitted ACL lookups made
                // below.
                using (var session = SessionProducer.Instance.OpenSession(custName))
                using (var trans = session.BeginTransaction())
                {
                    // Without ACL this is always true. With ACL it is true only when the session
                    // user has an ID and the "control_panel_menu_administration" resource resolves
                    // to Allow. A missing ID or any other result blocks every item.
                    bool hasAdminPanelMenuPermission = useACL? (aclSession.SessionUser?.ID != null ? BravaTia.Server.DAL.ACL.Domain.ResourceManager.ResourcePermitted("control_panel_menu_administration", aclSession.SessionUser.ID.Value, session) == BravaTia.Server.Enums.ACLPermissionType.Allow : false) : true;

                    foreach (AdministrationItems administrationItem in Enum.GetValues(typeof(AdministrationItems)))
                    {
                        // Reset for each item, so items that end up allowed carry a null reason.
                        PermissionRestrictionReason? permissionRestrictionReason = null;
                        // An undefined license or a failed menu gate denies every item with
                        // NotLicensed, even when the real cause is the missing menu permission.
                        // The switch is then skipped.
                        if (bravaTiaLicenseType == BravaTiaLicenseTypes.Undefined || !hasAdminPanelMenuPermission)
                        {
                            permissionType = ACLPermissionType.Deny;
                            permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                            permissions.Add(administrationItem, Tuple.Create(permissionType, permissionRestrictionReason));
                            continue;
                        }

                        // For example, take a TSM license, non-SaaS mode, usage monitoring
                        // licensed and project billing licensed. Projects becomes Allow because
                        // only CEM is excluded there. ProcessFeatures becomes Disable with
                        // NotLicensed because TSM is excluded. FileFetching becomes Allow.
                        switch (administrationItem)
                        {
                            case AdministrationItems.CleanupManager:
                            case AdministrationItems.AlertsManagement:
                                // Only CEM is disabled here. Every other defined license type, TSM
                                // included, gets Allow.
                                if (bravaTiaLicenseType != BravaTiaLicenseTypes.CEM) // CEM should not be seen as ICSM
                                {
                                    permissionType = ACLPermissionType.Allow; // FSC is always allowd
                                }
                                else // there is license (not FSC), so just make the UI disabled, otherwise the UI will ask to configure ACL prem to do it
                                {
                                    permissionType = ACLPermissionType.Disable; // FSC is always allowd without line in ACL
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;
                            case AdministrationItems.Roles:
                                // In hosted mode Roles, UnmanagedProcess, AgentPolicy,
                                // ActiveAgent, BravaTiaLicenseManager, Security, SyncDefinitions,
                                // Entities, Relations and FileFetching are denied outright, ahead
                                // of any license check.
                                if (CustomerMapper.SaasMode) // it contains only History manager and Alert creator, no need to show roles.
                                {
                                    // The hosted-mode deny sets no reason, so the reason stays
                                    // null.
                                    permissionType = ACLPermissionType.Deny;
                                }
                                else
                                {
                                    // With a CEM or TSM license, Roles is greyed out as unlicensed
                                    // before any ACL check.
                                    if (bravaTiaLicenseType == BravaTiaLicenseTypes.CEM || bravaTiaLicenseType == BravaTiaLicenseTypes.TSM) // TSM is the old TFlex
                                    {
                                        permissionType = ACLPermissionType.Disable;
                                        permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                    }
                                    else if (!useACL || aclSession.SessionUser == null)
                                    {
                                        // Reached when ACL is off or there is no session user. The
                                        // item is disabled as NotConfigured rather than denied.
                                        permissionType = ACLPermissionType.Disable;
                                        permissionRestrictionReason = PermissionRestrictionReason.NotConfigured;
                                    }
                                    else
                                    {
                                        // If useACL is true, the gate above already guaranteed a
                                        // non-null user ID, so the conversion has a value. Any
                                        // result other than Allow on "admin_panel_roles" becomes
                                        // Deny.
                                        permissionType = BravaTia.Server.DAL.ACL.Domain.ResourceManager.ResourcePermitted("admin_panel_roles", Convert.ToInt32(aclSession.SessionUser.ID), session) == BravaTia.Server.Enums.ACLPermissionType.Allow ? ACLPermissionType.Allow : ACLPermissionType.Deny;
                                    }
                                }
                                break;
                            case AdministrationItems.UnmanagedProcess:
                                if (CustomerMapper.SaasMode)
                                {
                                    permissionType = ACLPermissionType.Deny;
                                }
                                else
                                {
                                    // All three conditions must hold: the license is neither CEM
                                    // nor TSM, and unmanaged processes are licensed. Failing any
                                    // one gives Disable with NotLicensed.
                                    if (bravaTiaLicenseType != BravaTiaLicenseTypes.CEM && bravaTiaLicenseType != BravaTiaLicenseTypes.TSM && BravaTiaLicensingManager.Instance(custName).IsUnmanagedProcessesLicensed)
                                    {
                                        permissionType = ACLPermissionType.Allow;
                                    }
                                    else
                                    {
                                        permissionType = ACLPermissionType.Disable;
                                        permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                    }
                                }
                                break;

                            case AdministrationItems.RouterManagement:
                                if (bravaTiaLicenseType != BravaTiaLicenseTypes.CEM && bravaTiaLicenseType != BravaTiaLicenseTypes.TSM && BravaTiaLicensingManager.Instance(custName).IsRouterLicensed)
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;

                            case AdministrationItems.OptionFileSettings:
                                if (bravaTiaLicenseType != BravaTiaLicenseTypes.CEM && bravaTiaLicenseType != BravaTiaLicenseTypes.TSM && BravaTiaLicensingManager.Instance(custName).IsOptionFileLicensed)
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;

                            case AdministrationItems.Projects:
                                // Unlike the neighbouring cases, only CEM is excluded here, so a
                                // TSM license with project billing is allowed.
                                if ((bravaTiaLicenseType != BravaTiaLicenseTypes.CEM) && (BravaTiaLicensingManager.Instance(custName).IsProjectBillingLicensed))
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;

                            case AdministrationItems.WorkingHours:
                            case AdministrationItems.AgentPolicy:
                            case AdministrationItems.ShowHideFeatures:
                            case AdministrationItems.Denials:
                                // Of the four grouped items, only AgentPolicy is denied in hosted
                                // mode. WorkingHours, ShowHideFeatures and Denials go straight to
                                // the license test.
                                if (CustomerMapper.SaasMode && administrationItem == AdministrationItems.AgentPolicy)
                                {
                                    permissionType = ACLPermissionType.Deny;
                                }
                                else if ((bravaTiaLicenseType != BravaTiaLicenseTypes.CEM) && (isLicenseUsageLicensed))
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;
                            case AdministrationItems.EmailSmsSetting:
                                // In hosted mode this item gets NONE with a null reason rather
                                // than Deny. Otherwise it is allowed regardless of license type.
                                permissionType = CustomerMapper.SaasMode ? ACLPermissionType.NONE : ACLPermissionType.Allow;
                                break;
                            case AdministrationItems.ActiveAgent:
                            case AdministrationItems.BravaTiaLicenseManager:
                            case AdministrationItems.Security:
                                // In hosted mode these three are denied outright. Otherwise they
                                // need a license type other than CEM or TSM plus usage monitoring.
                                if (CustomerMapper.SaasMode)
                                {
                                    permissionType = ACLPermissionType.Deny;
                                }
                                else if ((bravaTiaLicenseType != BravaTiaLicenseTypes.CEM && bravaTiaLicenseType != BravaTiaLicenseTypes.TSM) && (isLicenseUsageLicensed))
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;

                            case AdministrationItems.ProcessFeatures:
                            case AdministrationItems.AgentProcedureTemplates:
                            case AdministrationItems.CheckoutPolicy:
                            case AdministrationItems.Tokens:
                                // These items have no hosted-mode branch, so in SaaS they follow
                                // the same license test as anywhere else.
                                if ((bravaTiaLicenseType != BravaTiaLicenseTypes.CEM && bravaTiaLicenseType != BravaTiaLicenseTypes.TSM) && (isLicenseUsageLicensed))
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;

                            case AdministrationItems.SyncDefinitions:
                            case AdministrationItems.Entities:
                            case AdministrationItems.Relations:
                                // These three items need LDAP licensing and a license type other
                                // than CEM or TSM, unless hosted mode has already denied them.
                                if (CustomerMapper.SaasMode)
                                {
                                    permissionType = ACLPermissionType.Deny;
                                }
                                else if ((BravaTiaLicensingManager.Instance(custName).IsLDAPLicensed) && (bravaTiaLicenseType != BravaTiaLicenseTypes.CEM && bravaTiaLicenseType != BravaTiaLicenseTypes.TSM))
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;

                            case AdministrationItems.FileFetching:
                                // Only hosted mode and CEM block file fetching. TSM is allowed.
                                if (CustomerMapper.SaasMode)
                                {
                                    permissionType = ACLPermissionType.Deny;
                                }
                                else if (bravaTiaLicenseType != BravaTiaLicenseTypes.CEM)
                                {
                                    permissionType = ACLPermissionType.Allow;
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;
                            case AdministrationItems.ProductsPackages:
                                // This case depends only on usage monitoring, so even a CEM
                                // license is allowed when that flag is set.
                                if (isLicenseUsageLicensed)
                                {
                                    permissionType = ACLPermissionType.Allow; // product packages only need to be covered for reporting, 
                                                                              // in configurations we need only to add the patched that are not EULA
                                }
                                else
                                {
                                    permissionType = ACLPermissionType.Disable;
                                    permissionRestrictionReason = PermissionRestrictionReason.NotLicensed;
                                }
                                break;
                            default:
                                // Any item not listed above is allowed whenever the gate has
                                // passed.
                                permissionType = ACLPermissionType.Allow;
                                break;
                        }

                        // Dictionary.Add throws if two enum names share one value. That exception
                        // would turn the whole reply into the error message.
                        permissions.Add(administrationItem, Tuple.Create(permissionType, permissionRestrictionReason));
                    }
                }

                // The XML is built after the session is disposed, from the completed dictionary.
                retparam = XMLBuilder.BuildAdministrationItemsPermissionsMessage(permissions);
            }
            catch (Exception e)
            {
                // Any failure, whether in licensing, the session or an ACL lookup, collapses into
                // this single generic error.
                _logger.Error("Failed to get administration items permissions", e);
                retparam = XMLBuilder.BuildErrorMessage("Failed to get administration items permissions");
            }
            return retparam;
        }


        /// <summary>
        /// Soft-deletes a monitored process. It flags the row as deleted and disabled, renames it,
        /// detaches its agent procedure and persists everything in a single Update call.
        /// </summary>
        private static void UpdateDeletedProcess(MonitoredProcessRepository repository, MonitoredProcess proc)
        {
            proc.IsDeleted = '1';
            proc.Enabled = '0';
            // For example, "notepad" with ID 42 becomes "notepad~~~42", so the deleted row no
            // longer carries the plain name.
            proc.ProcName += string.Format("~~~{0}", proc.ID);
            // Clears the link to the agent procedure before saving, so the deleted process no
            // longer references it.
            proc.AgentProcedure = null;
            repository.Update(proc);
        }


        /// <summary>
        /// Returns whether the guest role setting should be shown. A null login session is answered
        /// with an error message instead of the value.
        /// </summary>
        internal static string ProcessGetRoleSetting(XmlAnalyzer analyzer, LoginSession session)
        {
            string retparam = "";
            // This runs outside the try, so a failing customer lookup propagates to the caller
            // instead of producing an error message.
            var configService = GetConfigService(analyzer);
            try
            {
                if (session != null)
                {
                    // The guest option shows only when usage monitoring is licensed and the guest
                    // account is enabled. The && skips the config read when the feature is
                    // unlicensed.
                    retparam = XMLBuilder.BuildShowGuestRoleSettingMessage(BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsLicenseUsageMonitoringLicensed && configService.GetEnableGuestAccount());
                }
                else
                {
                    _logger.Error("Failed to get enable guest account because login session is null");
                    retparam = XMLBuilder.BuildErrorMessage("Failed to get enable guest account");
                }
            }
            catch (Exception exc)
            {
                _logger.Error("Failed to get enable guest account", exc);
                retparam = XMLBuilder.BuildErrorMessage("Failed to get enable guest account");
            }
            return retparam;
        }


        /// <summary>
        /// Stores the guest-account flag from the request. There is no try block, so an exception
        /// from the lookup or the save reaches the caller.
        /// </summary>
        internal static string ProcessUpdateRoleSetting(XmlAnalyzer analyzer)
        {
            string retparam = "";
            var configService = GetConfigService(analyzer);

            bool val;
            // TryParse accepts "true" or "false" in any case and surrounding whitespace. Null or
            // any other text fails and leaves the stored setting untouched.
            if (bool.TryParse(analyzer.GetEnableGuestAccount(), out val))
            {
                configService.SetEnableGuestAccount(val);
                retparam = XMLBuilder.BuildSuccessMessage();
            }
            else
            {
                _logger.Error("Can not save update role setting");
                retparam = XMLBuilder.BuildErrorMessage("Failed save role setting");
            }
            return retparam;
        }

        /// <summary>
        /// Reads the customer's default time zone settings and wraps them in XML. Read failures
        /// inside the try become an error message.
        /// </summary>
        internal static string ProcessGetDefaultTimeZoneSettingsRequest(XmlAnalyzer analyzer)
        {
            string retparam = "";
            var configService = GetConfigService(analyzer);
            try
            {
                retparam = XMLBuilder.BuildDefaultTimeZoneSettingMessage(configService.GetDefaultTimeZoneSettings());
            }
            catch (Exception exc)
            {
                _logger.Error("Failed to get Default Time Zone setting", exc);
                retparam = XMLBuilder.BuildErrorMessage("Failed to get Default Time Zone setting");
            }
            return retparam;
        }


        /// <summary>
        /// Parsing happens before saving, so a request that fails to parse leaves the stored
        /// setting unchanged.
        /// </summary>
        internal static string ProcessUpdateDefaultTimeZoneSettingsRequest(XmlAnalyzer analyzer)
        {
            string retparam = "";
            var configService = GetConfigService(analyzer);
            try
            {
                var defaultTimeZoneSettings = analyzer.GetDefaultTimeZoneSetting();
                configService.SetDefaultTimeZoneSettings(defaultTimeZoneSettings);

                retparam = XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception exc)
            {
                _logger.Error("Can not update Default Time Zone setting", exc);
                retparam = XMLBuilder.BuildErrorMessage("Failed save Default Time Zone setting");
            }
            return retparam;
        }

        /// <summary>
        /// Resolves the config service of the customer named by the analyzer. The companion helpers
        /// below use the same null check and lookup through CustomerMapper.Map.
        /// </summary>
        private static BravaTia.Server.Logic.ConfigService GetConfigService(IAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            return CustomerMapper.Map[analyzer.CustomerName].Config;
        }

        /// <summary>
        /// Returns the user header cache of the analyzer's customer through the same map lookup.
        /// </summary>
        private static BravaTia.Server.DAL.Cache.UserHeaderCache GetUserHeaderCache(IAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            return CustomerMapper.Map[analyzer.CustomerName].GetUserHeaderCache();
        }

        /// <summary>
        /// Stamps the current UTC time under "process_features_last_update" in the customer's
        /// config.
        /// </summary>
        private static void UpdateProcessFeatureLastUpdate(IAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            GetConfigService(analyzer).SetValue("process_features_last_update", DateTime.UtcNow);
        }

        /// <summary>
        /// Stamps the current UTC time under "project_settings_last_update" in the same way.
        /// </summary>
        private static void UpdateProjectSettingsLastUpdate(IAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            GetConfigService(analyzer).SetValue("project_settings_last_update", DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the login session service that belongs to the analyzer's customer.
        /// </summary>
        private static BravaTia.Server.DAL.Cache.LoginSessionService GetLoginSessions(IAnalyzer analyzer)
        {
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            return CustomerMapper.Map[analyzer.CustomerName].LoginSessions;
        }

        #region TokenFlex

        /// <summary>
        /// Opens a readable stream from a URL and keeps it for a later GetStream call, so
        /// WorkGetProduct must run first.
        /// </summary>
        private class ProductFeatureFile
        {
            private System.IO.Stream _stream;
            private string _url;

            public ProductFeatureFile(string url)
            {
                this._url = url;
            }

            /// <summary>
            /// Leaves the URL null, so WorkGetProduct fails inside OpenRead and the stored stream
            /// stays null.
            /// </summary>
            public ProductFeatureFile() { }

            /// <summary>
            /// On any failure the error is logged together with the URL and the stream is set to
            /// null. Callers therefore see null instead of an exception.
            /// </summary>
            public void WorkGetProduct()
            {
                try
                {
                    WebClient client = new WebClient();

                    Stream stream = client.OpenRead(_url);

                    _stream = stream;
                }
                catch (Exception ex)
                {
                    _stream = null;
                    _logger.Error($"Failed to connect to url : {_url}", ex);
                }
            }

            /// <summary>
            /// Returns null before WorkGetProduct has run or after it has failed. A non-null stream
            /// is open, and the caller is the one who reads and closes it.
            /// </summary>
            public Stream GetStream()
            {
                return _stream;
            }
        }


        public static readonly string TOKENFLEX_NOT_LICENSED_TEXT = "The TokenFlex is not licensed";
        private static readonly string TFLEX_DEFAULT_FAMILES_URL = "tflex_default_familes_url";

        #endregion

        private static readonly string LICGEN_ERROR_FREE_LICENSE_ALREADY_REDEEMED = "Free license already redeemed";
        private static System.Random _random = new System.Random();
        private static readonly int CHART_TOP_NUMBER_OF_RESULTS = 10;
        /// <summary>
        /// One logger is shared by every part of this partial class, and the nested helper types
        /// here use it too.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RequestProcessor));



        /// <summary>
        /// Holds partly received file data keyed by a string. The concurrent dictionary lets
        /// separate requests add parts at the same time.
        /// </summary>
        private static ConcurrentDictionary<String, FilePart> PartialFiles = new ConcurrentDictionary<string, FilePart>();

        class FilePart
        {
            public int PartsReceived;
            public String Data;
            /// <summary>
            /// The deadline is fixed five minutes after construction and does not move as more
            /// parts arrive.
            /// </summary>
            private readonly DateTime TimeToRemove = DateTime.Now.AddMinutes(5);
            public FilePart()
            {

            }

            internal bool ReadyToDelete()
            {
                return (DateTime.Now > TimeToRemove);
            }
        }

        /// <summary>
        /// Holds pending email verifications keyed by a string. Each entry ages out according to
        /// its own deadline.
        /// </summary>
        private static ConcurrentDictionary<string, UserAuthenticationObject> UserAuthentication = new ConcurrentDictionary<string, UserAuthenticationObject>();
        class UserAuthenticationObject
        {
            internal readonly int UserID;
            internal readonly string UserName;
            internal string Email { get; private set; } = null;
            internal string VerificationCode { get; private set; } = null;
            public string OriginalEmail { get; private set; } = null;
            private DateTime TimeToRemove;

            internal UserAuthenticationObject(int userID, string userName, string originalEmail)
            {
                UserID = userID;
                UserName = userName;
                OriginalEmail = originalEmail;
                // An entry created at time t without an email becomes deletable after t plus 5
                // minutes.
                TimeToRemove = DateTime.Now.AddMinutes(5); //minutes until need to send again of change password, after one hour the code in email is not valid
            }


            /// <summary>
            /// Records the new email and its code, and pushes the deadline to one hour from this
            /// call. For example, an entry created at t with AddEmail at t plus 3 minutes expires
            /// after t plus 63 minutes.
            /// </summary>
            internal void AddEmail(string email, string verificationCode)
            {
                this.Email = email;
                this.VerificationCode = verificationCode;
                TimeToRemove = DateTime.Now.AddHours(1);
            }

            /// <summary>
            /// Compares local time with the current deadline, so a later AddEmail call changes the
            /// answer.
            /// </summary>
            internal bool ReadyToDelete()
            {
                return (DateTime.Now > TimeToRemove);
            }
        }
    }
}
