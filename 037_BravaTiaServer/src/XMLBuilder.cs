/*
 * Builds the XML messages the server exchanges, each a MESSAGE element under a ULM root whose type
 * attribute comes from MessageTypes. The Append methods add one message to an XmlUlmContext the
 * caller owns, so several messages can pile up in one context, and each one checks that the
 * context is not null. Most Build methods instead put together a standalone XmlDocument and return
 * its OuterXml string, while BuildLicenseServerInfo2Message returns a fresh context of its own.
 * The monitored-process list reads the WMExtensions setting to adjust each process's release
 * method. The usage builder emits chart points either summed across series or as one POINTS block
 * per series.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using System.Xml;
using log4net;
using NHibernate.Util;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;
using SeltaNo.Shared;
using BravaTia.Server.Properties;

namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// Runs once when the type is first used and assigns the shared _logger, named after the
        /// declaring type.
        /// </summary>
        static XMLBuilder()
        {
            _logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Returns a new, empty context, which is the starting point for chaining the Append
        /// methods below.
        /// </summary>
        public static XmlUlmContext CreateContext()
        {
            return new XmlUlmContext();
        }

        /// <summary>
        /// Adds a LicensePolicy message holding three flag params, one param per unreleased
        /// extension and a TARGET item naming the process. agentProcess is not checked, but its
        /// ProcessID and ProcessName are read for TARGET, so it must be non-null.
        /// </summary>
        public static void AppendPolicyMessage(
            XmlUlmContext context,
            AgentProcess agentProcess,
            bool showExtensionsOnStartup,
            bool releaseExtensionsAtShutdown,
            bool releaseUserExtensionsAtShutdown,
            IEnumerable<MonitoredProcUnreleased> unreleasedExtensions = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            var message = context.Ulm.AddMessage(MessageTypes.LicensePolicy);
            message.AddParam("showextensionslist", showExtensionsOnStartup);
            message.AddParam("releaseextensions", releaseExtensionsAtShutdown);

            message.AddParam("releaseuserextensions", releaseUserExtensionsAtShutdown);

            // A null list adds no extension params. Otherwise each entry adds its own param under
            // the same key, so a product that appears twice is sent twice.
            if (unreleasedExtensions != null)
            {
                unreleasedExtensions.ForEach(mpu => { message.AddParam("unreleasedxtensions", mpu.ProductName); });
            }

            message.AddItem("TARGET")
                .SetAttribute("process_id", agentProcess.ProcessID)
                .SetAttribute("process_name", agentProcess.ProcessName);
        }

        /// <summary>
        /// Adds a LicensePolicyAgent message that copies the agent UI and timing switches from
        /// agentPolicy, plus the server version and session data. context and agentPolicy are
        /// checked up front.
        /// </summary>
        public static void AppendAgentPolicyMessage(
            XmlUlmContext context,
            AgentPolicy agentPolicy,
            bool isLightVersion,
            string serverVersion,
            string sessionID,
            IEnumerable<ConfigUnreported> unreportedSoftwareList)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            if (agentPolicy == null)
            {
                throw new ArgumentNullException(@"agentPolicy");
            }

            var message = context.Ulm.AddMessage(MessageTypes.LicensePolicyAgent);
            message.AddParam("islightversion", isLightVersion);
            message.AddParam("serverversion", serverVersion);

            message.AddParam("hideagentexitoption", agentPolicy.HideAgentExitOption);
            message.AddParam("hideagentconfigoption", agentPolicy.HideAgentConfigOption);
            message.AddParam("hideagentserverqueryoption", agentPolicy.HideAgentServerQueryOption);

            message.AddParam("hideagentprojectscontextmenu", agentPolicy.HideAgentProjectsContextMenu);
            message.AddParam("allowcreateprojectinagentcontextmenu", agentPolicy.AllowCreateProjectInAgent);

            message.AddParam("hideagentsetarcgislevel", agentPolicy.HideAgentSetArcgisLevel);
            message.AddParam("defaultkeepalivainterval", agentPolicy.DefaultKeepAliveInterval);

            message.AddParam("shut_idle_sessions", agentPolicy.ReleaseIdleSessions);
            message.AddParam("shutdown_duration", agentPolicy.ShutdownDuration);
            // These two params go through conditional helpers, unlike the unconditional AddParam
            // calls around them, so the session ID and the environment-variable name may be left
            // out of the message.
            message.AddParamIfNotNull("acl_sessionid", sessionID);
            message.AddParamIfNotWhiteSpace("projectenvironmentvariablename", agentPolicy.ProjectEnvVarName);

            // unreportedSoftwareList is not null-checked, and Select throws on a null source. Each
            // item's Name must also be non-null because it is trimmed before it is sent.
            message.AddParam("unreportedsoftwarelist", unreportedSoftwareList.Select(item => item.Name.Trim()));
            message.AddParam("tokeninquiryintervalsec", agentPolicy.AgentTokenInquiryIntervalSec);
            message.AddParam("tokenagesec", agentPolicy.AgentTokenAgeSec);
        }

        /// <summary>
        /// Adds a ReleaseProcess message with a TARGET item that identifies the process, feature,
        /// version and license server. The EXTENSION_INFO block is added only when extensionInfo is
        /// supplied.
        /// </summary>
        public static void AppendReleaseProcessMessage(XmlUlmContext context, int processID, string processName, string feature, string version, string lmServer, ExtensionShutDownInfo extensionInfo = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            var message = context.Ulm.AddMessage(MessageTypes.ReleaseProcess);
            if (extensionInfo != null)
            {
                // When extensionInfo is given, its IdleProcess is dereferenced below, so
                // IdleProcess must be set as well.
                var extensionInfoParam = message.AddParamItem("EXTENSION_INFO");

                extensionInfoParam.AddParam("overrideexistingproject", extensionInfo.OverrideExistingProject);
                extensionInfoParam.AddParam("tempprojectslocation", extensionInfo.TempProjectsLocation);
                extensionInfoParam.AddParam("savecloseddoc", extensionInfo.SaveClosedDocument);
                // Distinct collapses repeated product names, so over-used products [A, B, A] are
                // sent as [A, B].
                extensionInfoParam.AddParam("overusedproducts", extensionInfo.IdleProcess.OverUsedProducts?.Select(item => item.ProductName).Distinct().OrEmpty());
                extensionInfoParam.AddParam("reason", extensionInfo.Reason);
                extensionInfoParam.AddParam("turnOffExtensionsOnly", extensionInfo.ReleaseOnly);
            }

            // The process ID is turned into a string here. The other TARGET attributes are passed
            // through unchanged.
            message.AddItem("TARGET")
                .SetAttribute("process_id", processID.ToString())
                .SetAttribute("process_name", processName)
                .SetAttribute("feature", feature)
                .SetAttribute("version", version)
                .SetAttribute("lmserver", lmServer);
        }

        /// <summary>
        /// Answers a reclaim-license request with a LICENSES container that holds one LICENSE per
        /// reservation. Both arguments are null-checked, and an empty sequence still produces an
        /// empty LICENSES element.
        /// </summary>
        public static void AppendFreeLicenseMessage(XmlUlmContext context, IEnumerable<ReservedLicense> licenses)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            if (licenses == null)
            {
                throw new ArgumentNullException(@"licenses");
            }

            // AddItem returns the LICENSES item, so message here refers to that container and not
            // to the MESSAGE element, and each LICENSE is nested inside it.
            var message = context.Ulm.AddMessage(MessageTypes.ResponseReclaimLicense).AddItem("LICENSES");
            foreach (ReservedLicense reservedLicense in licenses)
            {
                // The available time goes through Tools.Date2Num with its flag set to true before
                // it is written as an attribute.
                message.AddItem("LICENSE")
                    .SetAttribute("licensename", reservedLicense.Feature)
                    .SetAttribute("vendor", reservedLicense.Vendor)
                    .SetAttribute("availabletimeutc", Tools.Date2Num(reservedLicense.AvailableTimeUTC, true));
            }
        }

        /// <summary>
        /// Adds a MonitoredProcessList message with one MONITOR item per process, carrying its
        /// rates, cycle time, CPU flag and the release method worked out by
        /// GetProcessReleaseMethod.
        /// </summary>
        public static void AppendMonitoredLicenseListMessage(XmlUlmContext context, IEnumerable<MonitoredProcess> monitoredProcesses)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            var message = context.Ulm.AddMessage(MessageTypes.MonitoredProcessList);
            
            // The WMExtensions setting is parsed once here, before the loop, and the same list is
            // reused for every process.
            List<string> wmProcesses = GetWmExtensionsProcess();

            // The process sequence goes through OrEmpty before it is enumerated.
            foreach (var item in monitoredProcesses.OrEmpty())
            {
                message.AddItem("MONITOR")
                    .SetAttribute("name", item.ProcName)
                    .SetAttribute("description", item.ProcDesc)
                    .SetAttribute("vendor", item.Vendor)
                    .SetAttribute("cycletime", item.CycleTimeInSeconds)
                    .SetAttribute("cpurate", item.CpuRate)
                    .SetAttribute("iorate", item.IoRate)
                    .SetAttribute("userrate", item.UserRate)
                    .SetAttribute("release_method", GetProcessReleaseMethod(item, wmProcesses))
                    .SetAttribute("consider_cpu", item.ConsiderCPU.IsOne());
            }
        }

        /// <summary>
        /// Replaces BeforeLicenseReservation with VendorExtensionInWindowsMachines when the process
        /// name appears in the configured list. Every other release method, and any name that is
        /// not listed, is returned unchanged. For example, with the setting "a.exe, B.exe" and a
        /// process named "b.exe", the entry " B.exe" trims to "B.exe" and matches "b.exe" ignoring
        /// case, so the method is switched.
        /// </summary>
        public static LicenseReleaseMethod GetProcessReleaseMethod(MonitoredProcess proc, List<string> wmExtensionsProcess)
        {
            // Only the list entries are trimmed. proc.ProcName is compared exactly as stored,
            // using current-culture case-insensitive equality.
            if (proc.ReleaseMethod == LicenseReleaseMethod.BeforeLicenseReservation && !wmExtensionsProcess.IsNullOrEmpty() && wmExtensionsProcess.Exists(p => p.Trim().Equals(proc.ProcName, StringComparison.CurrentCultureIgnoreCase)))
            {
                return LicenseReleaseMethod.VendorExtensionInWindowsMachines;
            }

            return proc.ReleaseMethod;
        }
        /// <summary>
        /// Splits the comma-separated WMExtensions setting into a list. A null setting gives an
        /// empty list, and the entries keep their surrounding spaces because trimming happens in
        /// GetProcessReleaseMethod.
        /// </summary>
        public static List<string> GetWmExtensionsProcess()
        {
            var processNames = Settings.Default.WMExtensions?.Split(new char[] { ',' });
            return new List<string>(processNames ?? new string[0]);
        }
        /// <summary>
        /// Adds a RequestProjectsArray message with a PROJECTS item that carries the fading time.
        /// It holds one PROJECT child per project, and a null projects sequence adds no children.
        /// </summary>
        public static void AppendShowProjectsUIMessage(
            XmlUlmContext context,
            IEnumerable<ProjectHeader> projects,
            int fadingTime,
            ProjectHeader defaultProject = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            var projectsItem = context.Ulm.AddMessage(MessageTypes.RequestProjectsArray)
                .AddItem("PROJECTS").SetAttribute("fadingtime", fadingTime);
            // The default project's ID and name are written only when one is given, so the
            // receiver sees no default attributes otherwise.
            if (defaultProject != null)
            {
                projectsItem.SetAttribute("defaultprojectid", defaultProject.ID);
                projectsItem.SetAttribute("defaultprojectname", defaultProject.ProjectName);
            }

            foreach (var item in projects.OrEmpty())
            {
                projectsItem.AddItem("PROJECT")
                    .SetAttribute("name", item.ProjectName)
                    .SetAttribute("id", item.ID);
            }
        }

        /// <summary>
        /// Adds an AgentChecksProjectlicense message with four params that control when the agent
        /// shows the project UI and whether it updates the active project.
        /// </summary>
        public static void AppendAgentNeedToCheckProjectStateMessage(
            XmlUlmContext context,
            bool showProjectUiAtLicenseStartup,
            bool showProjectUiPeriodically,
            int projectUiPopupIntervalInMinutes,
            bool updateActiveProject)
        {
            if (context == null)
            {
                throw new ArgumentNullException(@"context");
            }

            var message = context.Ulm.AddMessage(MessageTypes.AgentChecksProjectlicense);
            message.AddParam("show_project_ui_at_license_startup", showProjectUiAtLicenseStartup);
            message.AddParam("show_project_ui_periodically", showProjectUiPeriodically);
            message.AddParam("project_ui_popup_interval_in_minutes", projectUiPopupIntervalInMinutes);
            message.AddParam("update_active_project", updateActiveProject);
        }

        /// <summary>
        /// Builds the RequestFeatureList message directly as an XmlDocument and returns its text.
        /// It writes one Info element per feature inside a single PARAM of type "licenses", and a
        /// null list gives an empty PARAM.
        /// </summary>
        public static string BuildLicenseServerInfoMessage(
            IList<FeatureStatistics> featuresList,
            RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement rootnode = doc.CreateElement("ULM");
            XmlElement messagenode = doc.CreateElement("MESSAGE");
            messagenode.SetAttribute("type", MessageTypes.RequestFeatureList.ToString());

            XmlElement infonode = doc.CreateElement("PARAM");
            infonode.SetAttribute("type", "licenses");

            if (featuresList != null)
            {
                foreach (FeatureStatistics fProd in featuresList)
                {
                    XmlElement el = doc.CreateElement("Info");
                    // A null version is written as an empty attribute, and any other version is
                    // trimmed.
                    if (fProd.Version != null)
                    {
                        el.SetAttribute("version", fProd.Version.Trim());
                    }
                    else
                    {
                        el.SetAttribute("version", "");
                    }
                    el.SetAttribute("vendor", fProd.Vendor);
                    el.SetAttribute("name", fProd.FeatureName);
                    // When ProductName is null, the feature name is used in its place.
                    el.SetAttribute("product_name", fProd.ProductName == null ? fProd.FeatureName : fProd.ProductName);
                    el.SetAttribute("total", fProd.TotalNumOfLicenses.ToString());
                    el.SetAttribute("used", fProd.NumOfLicensesInUse.ToString());
                    el.SetAttribute("borrowed", fProd.NumOfBorrowedLicenses.ToString());
                    el.SetAttribute("available", fProd.AvailableLicenses.ToString());
                    el.SetAttribute("server_name", fProd.Server);
                    // package_no is empty whenever PackageID has no value.
                    el.SetAttribute("package_no", !fProd.PackageID.HasValue ? "" : Convert.ToString(fProd.LicenseId));
                    // In this message every row gets the same black forecolor, whether or not the
                    // feature is obsolete.
                    string forecolor = "0x000000";
                    el.SetAttribute("forecolor", forecolor);
                    // A key that is null, empty or only whitespace is written as an empty
                    // hasp_key, and any other key is trimmed.
                    if (fProd.AdditionalKey != null && fProd.AdditionalKey.Trim() != "")
                    {
                        el.SetAttribute("hasp_key", fProd.AdditionalKey.Trim());
                    }
                    else
                    {
                        el.SetAttribute("hasp_key", "");
                    }
                    infonode.AppendChild(el);
                }
            }
            // The elements are built detached and linked bottom-up here, with the root attached to
            // the document last.
            messagenode.AppendChild(infonode);
            rootnode.AppendChild(messagenode);
            doc.AppendChild(rootnode);
            return doc.OuterXml;
        }

        /// <summary>
        /// Context-based version of the feature list that adds license IDs, named quantities,
        /// obsolete flags and checkout-policy data. isExport leaves out the TOTAL count and the
        /// paging, which are only needed for an on-screen page.
        /// </summary>
        public static XmlUlmContext BuildLicenseServerInfo2Message(
            IList<FeatureStatistics> featuresList,
            long total,
            bool isExport,
            PagingData pagingData = null)
        {
            var context = XmlUlmContext.Create();
            var message = context.Ulm.AddMessage(MessageTypes.RequestFeatureList2);

            if (!isExport)
            {
                message.AddItem("TOTAL").Element.InnerText = total.ToString();
                // AppendPaging receives pagingData as it is, which may be null because the
                // parameter defaults to null.
                AppendPaging(message, pagingData);
            }

            var infonode = message.AddItem("PARAM").SetAttribute("type", "licenses");

            if (featuresList != null)
            {
                foreach (FeatureStatistics fProd in featuresList)
                {
                    var el = infonode.AddItem("Info");

                    el.SetAttribute("license_id", fProd.LicenseId);
                    el.SetAttribute("version", fProd.Version?.Trim() ?? string.Empty);
                    el.SetAttribute("vendor", fProd.Vendor);
                    el.SetAttribute("vendor_string", fProd.VendorString);
                    el.SetAttribute("name", fProd.FeatureName);
                    el.SetAttribute("license_type", fProd.LicenseType);
                    el.SetAttribute("host_ids", fProd.HostIds);
                    el.SetAttribute("product_name", fProd.ProductName);
                    el.SetAttribute("total", fProd.TotalNumOfLicenses.ToString());
                    // A missing named quantity is sent as -1.
                    el.SetAttribute("total_named", fProd.NamedQuantity ?? -1);
                    el.SetAttribute("used", fProd.NumOfLicensesInUse);
                    el.SetAttribute("borrowed", fProd.NumOfBorrowedLicenses);
                    el.SetAttribute("available", fProd.AvailableLicenses);
                    el.SetAttribute("server_name", fProd.Server);
                    el.SetAttribute("package_no", !fProd.PackageID.HasValue ? "" : Convert.ToString(fProd.LicenseId));
                    // Obsolete features get a grey forecolor and an obsolete value of "1". All
                    // others get black and "0".
                    var forecolor = fProd.IsObsolete ? "0x999999" : "0x000000";
                    el.SetAttribute("forecolor", forecolor);
                    el.SetAttribute("obsolete", fProd.IsObsolete ? "1" : "0");
                    el.SetAttribute("additional_key", !string.IsNullOrWhiteSpace(fProd.AdditionalKey) ? fProd.AdditionalKey.Trim() : string.Empty);
                    el.SetAttribute("sort_order", fProd.SortOrder?.ToString() ?? string.Empty);
                    el.SetAttribute("is_jalderen_licensed", fProd.IsJALDERENLicensed ? "1" : "0");
                    // The checkout policy is sent as the enum's integer value, while the source
                    // below is sent as its ToString text. Both are empty when they have no value.
                    el.SetAttribute("checkout_policy", fProd.CheckoutPolicy.HasValue ? ((int)fProd.CheckoutPolicy.Value).ToString() : string.Empty);
                    el.SetAttribute("checkout_policy_source", fProd.CheckoutPolicySource.HasValue ? fProd.CheckoutPolicySource.ToString() : string.Empty);
                    // bool.ToString gives "True" or "False", so it is lowered to "true" or "false"
                    // here.
                    el.SetAttribute("chk_policy_editable", fProd.AllowCheckoutPolicyEditing().ToString().ToLower());
                }
            }

            return context;
        }

        /// <summary>
        /// Builds the PackageLicensesListMessage as a standalone document with one Info per
        /// feature, including token counts and checkout-policy data. Unlike the feature-list
        /// builders, it writes version and additional_key untrimmed.
        /// </summary>
        public static string BuildPackageLicensesMessage(IList<FeatureStatistics> featuresList)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement rootnode = doc.CreateElement("ULM");
            XmlElement messagenode = doc.CreateElement("MESSAGE");
            messagenode.SetAttribute("type", MessageTypes.PackageLicensesListMessage.ToString());

            XmlElement infonode = doc.CreateElement("PARAM");
            infonode.SetAttribute("type", "licenses");

            if (featuresList != null)
            {
                foreach (FeatureStatistics fProd in featuresList)
                {
                    XmlElement el = doc.CreateElement("Info");
                    el.SetAttribute("id", fProd.LicenseId.ToString());
                    el.SetAttribute("name", fProd.FeatureName);
                    el.SetAttribute("version", fProd.Version);
                    // When ProductName is null, the feature name is used in its place, just as in
                    // BuildLicenseServerInfoMessage.
                    el.SetAttribute("product_name", fProd.ProductName == null ? fProd.FeatureName : fProd.ProductName);
                    el.SetAttribute("used", fProd.NumOfLicensesInUse.ToString());
                    el.SetAttribute("borrowed", fProd.NumOfBorrowedLicenses.ToString());
                    el.SetAttribute("license_type", fProd.LicenseType);
                    el.SetAttribute("additional_key", fProd.AdditionalKey ?? string.Empty);
                    el.SetAttribute("num_of_tokens", fProd.NumOfTokens.ToString());
                    el.SetAttribute("checkout_policy", fProd.CheckoutPolicy.HasValue ? ((int)fProd.CheckoutPolicy.Value).ToString() : string.Empty);
                    el.SetAttribute("checkout_policy_source", fProd.CheckoutPolicySource.HasValue ? fProd.CheckoutPolicySource.ToString() : string.Empty);
                    el.SetAttribute("chk_policy_editable", fProd.AllowCheckoutPolicyEditing().ToString().ToLower());
                    var forecolor = fProd.IsObsolete ? "0x999999" : "0x000000";
                    el.SetAttribute("forecolor", forecolor);
                    infonode.AppendChild(el);
                }
            }
            
            messagenode.AppendChild(infonode);
            rootnode.AppendChild(messagenode);
            doc.AppendChild(rootnode);
            return doc.OuterXml;
        }
        
        /// <summary>
        /// Builds the LicenseNotInUseResponse document. response must be non-null because it is
        /// enumerated directly.
        /// </summary>
        public static string BuildLicenseNotInUseMessage(IList<LicenseNotInUseResponse> response, bool isExport, long total)
        {
            XmlDocument doc = new XmlDocument();

            var rootnode = doc.CreateElement("ULM");
            doc.AppendChild(rootnode);

            var messageNode = doc.CreateElement("MESSAGE");
            messageNode.SetAttribute("type", MessageTypes.LicenseNotInUseResponse.ToString());
            rootnode.AppendChild(messageNode);

            // TOTAL is placed inside MESSAGE and only when the result is not an export.
            if (!isExport)
            {
                var totalNode = doc.CreateElement("TOTAL");
                totalNode.InnerText = total.ToString();
                messageNode.AppendChild(totalNode);
            }

            // FEATURES is appended to the ULM root, so it sits beside MESSAGE and not inside it,
            // and receivers must look for it there.
            var featuresNode = doc.CreateElement("FEATURES");
            rootnode.AppendChild(featuresNode);
            XmlElement featuresNodeItem = null;

            foreach (var item in response)
            {
                featuresNodeItem = doc.CreateElement("FEATURE");
                featuresNode.AppendChild(featuresNodeItem);

                featuresNodeItem.SetAttribute("name", item.FeatureName);
                // A total that trims to -99 is written as "Unlimited". For example, " -99" becomes
                // "Unlimited", while "5" is kept as it is, untrimmed.
                featuresNodeItem.SetAttribute("quantity", item.Total != null && item.Total.Trim() == (-99).ToString()
                       ? "Unlimited"
                       : item.Total);
                featuresNodeItem.SetAttribute("version", item.Version);
                featuresNodeItem.SetAttribute("vendor", item.VendorName);
                featuresNodeItem.SetAttribute("server", item.ServerName);
                featuresNodeItem.SetAttribute("license_type", item.LicenseType.ToString());
                featuresNodeItem.SetAttribute("additional_key", item.AdditionalKey ?? string.Empty);

            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the RecentLicensesDenialMessage document with the same layout as the not-in-use
        /// message, where FEATURES is a sibling of MESSAGE under the root. response must be
        /// non-null.
        /// </summary>
        public static string BuildRecentLicensesDenialMessage(IList<RecentLicensesDenialsResponse> response)
        {
            XmlDocument doc = new XmlDocument();

            var rootnode = doc.CreateElement("ULM");
            doc.AppendChild(rootnode);

            var messageNode = doc.CreateElement("MESSAGE");
            messageNode.SetAttribute("type", MessageTypes.RecentLicensesDenialMessage.ToString());
            rootnode.AppendChild(messageNode);

            var featuresNode = doc.CreateElement("FEATURES");
            rootnode.AppendChild(featuresNode);
            XmlElement featuresNodeItem = null;

            foreach (var item in response)
            {
                featuresNodeItem = doc.CreateElement("FEATURE");
                featuresNode.AppendChild(featuresNodeItem);

                featuresNodeItem.SetAttribute("name", item.FeatureName);
                // bool.ToString is written as it is here, so is_pending is "True" or "False",
                // unlike the lowercase chk_policy_editable.
                featuresNodeItem.SetAttribute("is_pending", item.IsPending.ToString());
                featuresNodeItem.SetAttribute("num_of_denials", item.NumberOfDenials.ToString());
                featuresNodeItem.SetAttribute("num_of_recent_denials", item.NumberOfRecentDenials.ToString());
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the RequestStat chart document from one or more series of usage entries. It
        /// either sums the series point by point into a single chart or emits each series as its
        /// own chart.
        /// </summary>
        public static string BuildLicenseUsageInfo2Message(
            List<IList<LicenseUsageResponse>> levelsList,
            bool separateCharts,
            RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement rootnode = doc.CreateElement("ULM");

            XmlElement messagenode = doc.CreateElement("MESSAGE");
            messagenode.SetAttribute("type", MessageTypes.RequestStat.ToString());
            rootnode.AppendChild(messagenode);

            // In combined mode, the first series sets the number of points and their timestamps.
            // Every other series must have at least as many entries, and levelsList must hold at
            // least one series.
            if (!separateCharts)
            {
                XmlElement pointsnode = doc.CreateElement("POINTS");
                for (int index = 0; index < levelsList[0].Count; index++)
                {
                    int sLevel = 0;
                    int sTotal = 0;

                    // Sums the entries at the same index across all series. For example, levels 3
                    // and 5 with quantities 10 and 20 give level 8 and total 30.
                    foreach (var level in levelsList)
                    {
                        sLevel += level[index].Level;
                        sTotal += level[index].Quantity;
                    }

                    var pointnode = doc.CreateElement("POINT");

                    // from and from_chart carry the same converted time, which comes from
                    // ConvertDateTimeFromUTCToSystemTimeZone using the display header.
                    pointnode.SetAttribute(
                        "from",
                        ConvertDateTimeFromUTCToSystemTimeZone(levelsList[0][index].From, display));

                    pointnode.SetAttribute(
                        "from_chart",
                        ConvertDateTimeFromUTCToSystemTimeZone(levelsList[0][index].From, display));

                    // The to attribute is left out when the end time equals SqlDateTime.MinValue.
                    // The separate-charts branch never writes to at all.
                    if (levelsList[0][index].To != (DateTime)SqlDateTime.MinValue)
                    {
                        pointnode.SetAttribute(
                            "to",
                            ConvertDateTimeFromUTCToSystemTimeZone(levelsList[0][index].To, display));
                    }

                    pointnode.SetAttribute("level", sLevel.ToString());
                    // The combined chart always uses index 0 in its chart-specific attribute
                    // names.
                    pointnode.SetAttribute("level_chart_0", sLevel.ToString());

                    pointnode.SetAttribute("total", sTotal.ToString());
                    pointnode.SetAttribute("total_chart_0", sTotal.ToString());

                    pointsnode.AppendChild(pointnode);
                }

                rootnode.AppendChild(pointsnode);
            }
            else
            {
                // Each series gets its own POINTS element under the root. An empty series yields
                // an empty POINTS, and because the inner loop never runs, its first entry is never
                // read.
                for (int generalIndex = 0; generalIndex < levelsList.Count; generalIndex++)
                {
                    XmlElement pointsnode = doc.CreateElement("POINTS");

                    for (int index = 0; index < levelsList[generalIndex].Count; index++)
                    {
                        XmlElement pointnode = doc.CreateElement("POINT");

                        // The server, vendor, feature and version are taken from the series' first
                        // entry and repeated on every point of that series.
                        pointnode.SetAttribute("server", levelsList[generalIndex][0].ServerName);
                        pointnode.SetAttribute("vendor", levelsList[generalIndex][0].VendorName);
                        pointnode.SetAttribute("feature", levelsList[generalIndex][0].FeatureName);
                        pointnode.SetAttribute("version", levelsList[generalIndex][0].FeatureVersion);

                        pointnode.SetAttribute(
                            "from",
                            ConvertDateTimeFromUTCToSystemTimeZone(levelsList[generalIndex][index].From, display));

                        pointnode.SetAttribute(
                            "from_chart",
                            ConvertDateTimeFromUTCToSystemTimeZone(levelsList[generalIndex][index].From, display));

                        pointnode.SetAttribute("level", levelsList[generalIndex][index].Level.ToString());
                        // The chart-specific attribute names carry the series index, so points of
                        // the third series get level_chart_2 and total_chart_2.
                        pointnode.SetAttribute("level_chart_" + generalIndex, levelsList[generalIndex][index].Level.ToString());

                        pointnode.SetAttribute("total", levelsList[generalIndex][index].Quantity.ToString());
                        pointnode.SetAttribute("total_chart_" + generalIndex, levelsList[generalIndex][index].Quantity.ToString());

                        pointsnode.AppendChild(pointnode);
                    }

                    rootnode.AppendChild(pointsnode);
                }
            }

            // The root is attached only after all its children are built, and both branches return
            // it through the same OuterXml call.
            doc.AppendChild(rootnode);
            return doc.OuterXml;
        }
    }
}
