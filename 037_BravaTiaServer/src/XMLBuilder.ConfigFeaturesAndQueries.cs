/*
 * Serializes server configuration, feature descriptions, saved queries, denial chart points and
 * user details into XML reply strings. Every builder except BuildGetQueryDataMessage makes a new
 * XmlDocument with a ULM root. The first child is a MESSAGE element whose type attribute names the
 * reply's MessageTypes value, and the data elements are appended under the same root and returned
 * as OuterXml. BuildGetQueryDataMessage builds the same shape by joining strings around XML that
 * was stored earlier. The config and feature-list builders take an export flag, which drops
 * licensing and total data, blanks credentials and writes ids as "0". The only state read outside
 * the arguments is the per-customer licensing manager and the server edition checks in the config
 * builder.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using log4net;

using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.VO;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using BravaTia.Server.VO;
using System.Security.Cryptography;
using BravaTia.Server.Utils;
using BravaTia.LicenseManager.MitaRex.Enums;

namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// Builds the configuration reply in a fixed order: MESSAGE, optional LICENSING, the
        /// servers node, then CONFIG, DONOTSAVECONFIG, UNREPORTEDCONFIG, ADDOMAINCONFIG and
        /// MONITORED_PROCESSES items as siblings under ULM. A null list simply adds no elements of
        /// that kind. exportRequest switches the output to an export form that leaves out
        /// licensing, the credential config entries, domain passwords and stored ids.
        /// </summary>
        public static string BuildConfigMessage(IList<Config> configResp,
            IList<Shared.Public.LicenseServerBase> licenseServerResp,
            IList<LicenseServerConfigurationRequest> licenseServerChangeRequests,
            IList<ConfigLdapDomain> configLdapDomains,
            bool exportRequest,
            IList<ConfigDontSave> configDontSaveResp,
            IList<ConfigUnreported> configUnreportedResp,
            IList<MonitoredProcess> configMonitoredProcesses,
            string custName)
        {
            // A fresh document per call means the builders share no XML state and can run side by
            // side for different requests.
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetConfigMessages.ToString());
            root.AppendChild(msgElement);

            // Licensing flags only describe the running server, so they are left out of an export.
            if (!exportRequest)
            {
                XmlElement licensingElement = xmldoc.CreateElement("LICENSING");
                root.AppendChild(licensingElement);

                // Each flag comes from the licensing manager for custName and is lowercased, so a
                // true flag is written as "true" rather than .NET's "True".
                licensingElement.SetAttribute("Read_License_File", BravaTiaLicensingManager.Instance(custName).IsReadLicenseFileLicensed.ToString().ToLower());
                licensingElement.SetAttribute("FLEXlm_Option_File_Management", BravaTiaLicensingManager.Instance(custName).IsOptionFileLicensed.ToString().ToLower());
                licensingElement.SetAttribute("LDAP_Group_Synchronization", BravaTiaLicensingManager.Instance(custName).IsLDAPLicensed.ToString().ToLower());
                // The port count is the Quantity of the PORT entry in the manager's usage info,
                // written as a plain number.
                licensingElement.SetAttribute("Number_of_Ports", BravaTiaLicensingManager.Instance(custName).UsageInfo[BravaTiaFeatures.PORT].Quantity.ToString());
                // These two flags come from ServerTools rather than the customer's licensing
                // manager, so they reflect the server build and not the customer.
                licensingElement.SetAttribute("IsLightVersion", ServerTools.IsLightVersion().ToString().ToLower());
                licensingElement.SetAttribute("IsLiveMonitoringVersion", ServerTools.IsLiveMonitoringVersion().ToString().ToLower());
                licensingElement.SetAttribute("MasterID", BravaTiaLicensingManager.Instance(custName).MasterId);
                licensingElement.SetAttribute("TokenFlex", BravaTiaLicensingManager.Instance(custName).IsTokenFlexLicensed.ToString().ToLower());

            }

            // The servers node is written before any CONFIG item, and the export flag and pending
            // change requests are passed through to it.
            CreateServersNode(xmldoc, root, licenseServerResp, exportRequest, licenseServerChangeRequests);

            if (configResp != null)
            {
                foreach (Config config in configResp)
                {
                    // Keeps every entry when not exporting. When exporting, it drops the three
                    // credential entries ad_user_name, ad_password and email_password. For
                    // example, an export that meets "ad_password" skips it, while a normal request
                    // writes it.
                    if (((config.ConfigName != "ad_user_name" && config.ConfigName != "ad_password" && config.ConfigName != "email_password") & exportRequest)
                        || !exportRequest)
                    {
                        XmlElement itemElement = xmldoc.CreateElement("CONFIG");
                        // ID is nullable and read through Value, so a Config without an id throws
                        // InvalidOperationException here.
                        itemElement.SetAttribute("id", config.ID.Value.ToString());
                        itemElement.SetAttribute("name", config.ConfigName);
                        itemElement.SetAttribute("type", config.ConfigType);
                        itemElement.SetAttribute("value", config.ConfigVal);
                        // The category enum is written as its numeric value, not its name.
                        itemElement.SetAttribute("category", ((int)config.ConfigCategory).ToString());
                        root.AppendChild(itemElement);
                    }
                }
            }

            // Each directory entry becomes one DONOTSAVECONFIG element with its id and dirPath.
            if (configDontSaveResp != null)
            {
                foreach (var conf in configDontSaveResp)
                {
                    XmlElement itemElement = xmldoc.CreateElement("DONOTSAVECONFIG");
                    itemElement.SetAttribute("id", conf.ID.ToString());
                    itemElement.SetAttribute("dirPath", conf.DirPath);
                    root.AppendChild(itemElement);
                }
            }

            if (configUnreportedResp != null)
            {
                foreach (var conf in configUnreportedResp)
                {
                    XmlElement itemElement = xmldoc.CreateElement("UNREPORTEDCONFIG");
                    itemElement.SetAttribute("id", conf.ID.ToString());
                    itemElement.SetAttribute("name", conf.Name);
                    root.AppendChild(itemElement);
                }
            }

            // Each LDAP domain becomes one ADDOMAINCONFIG element, with its sync definitions
            // nested inside as ADSYNCCONFIG children and each definition's days nested one level
            // deeper.
            if (configLdapDomains != null)
            {
                foreach (var domain in configLdapDomains)
                {
                    XmlElement itemElement = xmldoc.CreateElement("ADDOMAINCONFIG");
                    // On export the id is written as "0" instead of the stored id, so the exported
                    // XML carries no database ids. The sync definitions and monitored processes
                    // below do the same.
                    itemElement.SetAttribute("id", exportRequest ? "0" : domain.Id.ToString());
                    itemElement.SetAttribute("user_name", domain.Username.Trim());
                    // The password attribute is always present. It holds the trimmed password only
                    // for a normal request with a non-empty password; an export, or a null or
                    // empty password, writes "".
                    if (!exportRequest && !string.IsNullOrEmpty(domain.Password))
                    {
                        itemElement.SetAttribute("password", domain.Password.Trim());
                    }
                    else
                        itemElement.SetAttribute("password", "");
                    itemElement.SetAttribute("domain", domain.DomainName.Trim());
                    itemElement.SetAttribute("ldap_server", domain.LdapServerType.ToString());
                    itemElement.SetAttribute("ldaps", domain.LdapOverSSL.ToString());
                    // A domain with no sync definitions, or a null list, still produces its
                    // ADDOMAINCONFIG element with no children.
                    if (domain.LdapSyncDefs != null && domain.LdapSyncDefs.Count > 0)
                    {
                        // save all sync definitions
                        foreach (ConfigLdapSyncDef syncDef in domain.LdapSyncDefs)
                        {
                            XmlElement itemElementSync = xmldoc.CreateElement("ADSYNCCONFIG");
                            // The sync element is attached before its attributes are set. This
                            // works because it is a live node of the document, and attributes
                            // added afterwards still appear in the output.
                            itemElement.AppendChild(itemElementSync);

                            itemElementSync.SetAttribute("Id", exportRequest ? "0" : syncDef.Id.ToString().Trim());
                            itemElementSync.SetAttribute("Name", syncDef.Name.ToString().Trim());
                            itemElementSync.SetAttribute("Enabled", syncDef.Enabled.ToString().Trim());
                            itemElementSync.SetAttribute("FlatFixGroupName", syncDef.FlatFixGroupName != null ? syncDef.FlatFixGroupName.Trim() : "");
                            itemElementSync.SetAttribute("BravatiaUsersOnly", syncDef.BravatiaUsersOnly.ToString().Trim());
                            var recentSyncUtcStr = "";
                            if (syncDef.RecentSyncUtc != null)
                            {
                                // The last sync time is written day-first with a 24-hour clock
                                // using the invariant culture, so the text does not depend on the
                                // server's locale. A null RecentSyncUtc leaves the attribute
                                // empty.
                                recentSyncUtcStr = syncDef.RecentSyncUtc.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture).Trim();
                            }
                            itemElementSync.SetAttribute("RecentSyncUtc", recentSyncUtcStr);
                            itemElementSync.SetAttribute("StartNodePath", syncDef.StartNodePath.ToString().Trim());
                            // Several flags are stored as characters. Only '1' counts as true, and
                            // the result is written through bool.ToString as "True" or "False",
                            // not lowercased like the licensing flags.
                            itemElementSync.SetAttribute("StartNodeIsGroup", (syncDef.CreateGroupFromStartNode == '1').ToString());
                            itemElementSync.SetAttribute("SyncInterval", syncDef.SyncInterval.ToString().Trim());
                            itemElementSync.SetAttribute("SyncType", syncDef.SyncType.ToString().Trim());
                            // The object-type and membership-filter enums are cast to int, so they
                            // appear as numbers.
                            itemElementSync.SetAttribute("ObjectsToSync", Convert.ToString((int)syncDef.ObjectsTypeToSync));
                            itemElementSync.SetAttribute("UserMembershipFilter", Convert.ToString((int)syncDef.UserMembershipFilter));
                            itemElementSync.SetAttribute("UsernameAttribute", syncDef.UsernameAttribute);
                            itemElementSync.SetAttribute("GroupAttribute", syncDef.GroupAttribute != null ? syncDef.GroupAttribute : "");
                            itemElementSync.SetAttribute("GroupAttributePattern", syncDef.GroupAttributePattern != null ? syncDef.GroupAttributePattern : "");
                            itemElementSync.SetAttribute("UserSyncDepth", syncDef.UserSyncDepth.ToString().Trim());
                            itemElementSync.SetAttribute("GroupSyncDepth", syncDef.GroupSyncDepth.ToString().Trim());
                            itemElementSync.SetAttribute("SetDefaultGroup", (syncDef.SetDefaultGroup == '1').ToString());
                            itemElementSync.SetAttribute("DuringReset", syncDef.DuringReset.ToString());
                            itemElementSync.SetAttribute("ByInterval", (syncDef.ByInterval == '1').ToString());
                            itemElementSync.SetAttribute("StartFrom", syncDef.StartFrom);
                            // Each weekday the definition runs on becomes an ADSYNCCONFIGDAY child
                            // holding its own Id and the WeekDay text.
                            foreach (ConfigLdapSyncDays d in syncDef.LdapSyncDays)
                            {
                                XmlElement itemElementSyncDay = xmldoc.CreateElement("ADSYNCCONFIGDAY");
                                itemElementSync.AppendChild(itemElementSyncDay);
                                itemElementSyncDay.SetAttribute("Id", d.Id.ToString());
                                itemElementSyncDay.SetAttribute("WeekDay", d.WeekDay);
                            }
                        }
                    }
                    // The domain element is added to the root only after all its sync children are
                    // built.
                    root.AppendChild(itemElement);
                }
            }

            // Each monitored process becomes one MONITORED_PROCESSES element. Its feature names
            // and unreleased product names are nested inside as child elements.
            if (configMonitoredProcesses != null)
            {
                foreach (var conf in configMonitoredProcesses)
                {
                    XmlElement itemElement = xmldoc.CreateElement("MONITORED_PROCESSES");
                    // As with domains, an export writes "0" for the process id and for each nested
                    // feature and unreleased id.
                    itemElement.SetAttribute("id", exportRequest ? "0" : conf.ID.ToString().Trim());
                    itemElement.SetAttribute("consider_cpu", conf.ConsiderCPU.ToString().Trim());
                    itemElement.SetAttribute("cpu_rate", conf.CpuRate.ToString().Trim());
                    itemElement.SetAttribute("cycle_time_in_seconds", conf.CycleTimeInSeconds.ToString().Trim());
                    itemElement.SetAttribute("enabled", conf.Enabled.ToString().Trim());
                    itemElement.SetAttribute("io_rate", conf.IoRate.ToString().Trim());
                    itemElement.SetAttribute("min_idle_time_in_minutes", conf.MinIdleTimeInMinutes.ToString().Trim());
                    itemElement.SetAttribute("proc_desc", conf.ProcDesc.Trim());
                    itemElement.SetAttribute("proc_name", conf.ProcName.Trim());
                    itemElement.SetAttribute("release_method", conf.ReleaseMethod.ToString().Trim());
                    itemElement.SetAttribute("release_threshold", conf.ReleaseThreshold.ToString().Trim());
                    itemElement.SetAttribute("shut_idle_sessions", conf.ShutIdleSessions.ToString().Trim());
                    itemElement.SetAttribute("track_idle_times", conf.TrackIdleTimes.ToString().Trim());
                    itemElement.SetAttribute("user_rate", conf.UserRate.ToString().Trim());
                    // Only '0' and '1' pass through unchanged; any other character is written as
                    // "0". For example, a blank or unset char gives deleted="0", while '1' gives
                    // deleted="1". The faked flag on the next line follows the same rule.
                    itemElement.SetAttribute("deleted", (conf.IsDeleted != '1' && conf.IsDeleted != '0') ? "0" : conf.IsDeleted.ToString());
                    itemElement.SetAttribute("faked", (conf.IsFake != '1' && conf.IsFake != '0') ? "0" : conf.IsFake.ToString());
                    itemElement.SetAttribute("vendor", conf.Vendor.Trim());
                    /*Monitored Process Feature Tags*/
                    if (conf.ProcFeatures != null)
                    {
                        // Each linked feature becomes a MONITORED_PROCESS_FEATURES child carrying
                        // only its id and feature name.
                        foreach (MonitoredProcFeature procRecord in conf.ProcFeatures)
                        {
                            XmlElement itemElementProc = xmldoc.CreateElement("MONITORED_PROCESS_FEATURES");
                            itemElement.AppendChild(itemElementProc);
                            itemElementProc.SetAttribute("id", exportRequest ? "0" : procRecord.ID.ToString().Trim());
                            itemElementProc.SetAttribute("feature_name", procRecord.FeatureName);
                        }
                    }
                    root.AppendChild(itemElement);
                    /*End of Monitored Process Feature Tags*/
                    /*Monitored Process Unreleased Tags*/
                    if (conf.ProcUnreleased != null)
                    {
                        // Unreleased product entries are appended to the same process element,
                        // after its feature children.
                        foreach (MonitoredProcUnreleased procRecord in conf.ProcUnreleased)
                        {
                            XmlElement itemElementProc = xmldoc.CreateElement("MONITORED_PROCESS_UNRELEASED");
                            itemElement.AppendChild(itemElementProc);
                            itemElementProc.SetAttribute("id", exportRequest ? "0" : procRecord.ID.ToString().Trim());
                            itemElementProc.SetAttribute("product_name", procRecord.ProductName);
                        }
                    }
                    root.AppendChild(itemElement);
                    /*End of Monitored Process unrelaesed Tags*/
                }
            }

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Builds the feature description list. Each FeatureDescription becomes one
        /// FEATUREDESCRIPTION element, in the order of featuresList. total is the count sent with
        /// the reply for a normal request and is ignored on export.
        /// </summary>
        public static string BuildFeatureMessage(IList<FeatureDescription> featuresList, long total, bool isExport)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetFeatureDescriptionList.ToString());
            root.AppendChild(msgElement);

            // TOTAL appears only when isExport is false. It is written with the invariant culture,
            // so a total of 1500 is sent as "1500" with no group separator.
            if (!isExport)
            {
                XmlElement totalElement = xmldoc.CreateElement("TOTAL");
                totalElement.InnerText = Convert.ToString(total, CultureInfo.InvariantCulture);
                root.AppendChild(totalElement);
            }

            // featuresList is iterated without a null check, so it must be a list, even an empty
            // one.
            foreach (FeatureDescription f in featuresList)
            {
                XmlElement xmlFeature = xmldoc.CreateElement("FEATUREDESCRIPTION");
                xmlFeature.SetAttribute("id", f.ID.Value.ToString());
                xmlFeature.SetAttribute("feature", f.Feature);
                xmlFeature.SetAttribute("description", f.Description);
                xmlFeature.SetAttribute("vendor", f.Vendor);
                // IsPackage is a character flag where '1' means package. The result is lowercased
                // to "true" or "false" here, unlike is_fixed below, which uses "1" or "0".
                xmlFeature.SetAttribute("ispackage", (f.IsPackage == '1').ToString().ToLower());
                // Both parent attributes are empty unless the feature has a package and that
                // package has an id. In that case the package's id and feature name are written.
                xmlFeature.SetAttribute("parent_package_id", (f.Package != null && f.Package.ID != null) ? f.Package.ID.ToString() : "");
                xmlFeature.SetAttribute("parent_package", (f.Package != null && f.Package.ID != null) ? f.Package.Feature : "");
                /// save version (if any)
                if (!string.IsNullOrEmpty(f.FeatureVersion))
                {
                    xmlFeature.SetAttribute("feature_version", f.FeatureVersion);
                }
                // Any IsFixed value other than '1' is sent as "0".
                xmlFeature.SetAttribute("is_fixed", (f.IsFixed == '1') ? "1" : "0");
                root.AppendChild(xmlFeature);
            }

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Replies to an add-feature request with the new feature's id in an ID element. A null id
        /// leaves the ID element empty rather than omitting it.
        /// </summary>
        public static string BuildAddFeatureMessage(FeatureDescription feature)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.AddFeatureDescription.ToString());
            root.AppendChild(msgElement);

            XmlElement totalElement = xmldoc.CreateElement("ID");
            if (feature.ID != null)
            {
                totalElement.InnerXml = feature.ID.ToString();
            }
            root.AppendChild(totalElement);

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Lists packages as FEATUREDESCRIPTION elements. Each carries id, a display label,
        /// description and vendor, without the package and version attributes of the full list.
        /// </summary>
        public static string BuildGetPackagesListMessage(IList<FeatureDescription> packageList)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetPackagesList.ToString());
            root.AppendChild(msgElement);

            foreach (FeatureDescription f in packageList)
            {
                XmlElement xmlFeature = xmldoc.CreateElement("FEATUREDESCRIPTION");
                xmlFeature.SetAttribute("id", f.ID.Value.ToString());
                //If we have feature + version , show this.
                xmlFeature.SetAttribute("feature", f.FeatureVersion == null ? f.Feature : $"{f.Feature} - {f.FeatureVersion}");
                xmlFeature.SetAttribute("description", f.Description);
                xmlFeature.SetAttribute("vendor", f.Vendor);
                root.AppendChild(xmlFeature);
            }

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Lists the features of one package in the same FEATUREDESCRIPTION shape as the packages
        /// list, but with the bare feature name.
        /// </summary>
        public static string BuildGetFeaturesPerPackageMessage(IList<FeatureDescription> packageFeatureList)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetFeaturesByPackageId.ToString());
            root.AppendChild(msgElement);

            foreach (FeatureDescription f in packageFeatureList)
            {
                XmlElement xmlFeature = xmldoc.CreateElement("FEATUREDESCRIPTION");
                xmlFeature.SetAttribute("id", f.ID.Value.ToString());
                xmlFeature.SetAttribute("feature", f.Feature);
                xmlFeature.SetAttribute("description", f.Description);
                xmlFeature.SetAttribute("vendor", f.Vendor);
                root.AppendChild(xmlFeature);
            }

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Returns a saved query's stored XML wrapped as a GetSaveQueryData reply. Strings are
        /// joined instead of using XmlDocument, so the stored fragment is passed through as is and
        /// not parsed.
        /// </summary>
        public static string BuildGetQueryDataMessage(UserSaveQuery query)
        {
            string xmlMessage = "" +
                    "<ULM><MESSAGE type= \"" + MessageTypes.GetSaveQueryData.ToString() + "\"" + "/>"; //message content
            string xmlQueryData = query.XmlQueryData;
            // Removes every ULM open and close tag from the stored XML so its contents can sit
            // under the new root. For example, "<ULM><Q/></ULM>" becomes "<Q/>", and the reply
            // becomes "<ULM><MESSAGE type=\"...\"/><Q/></ULM>". A null XmlQueryData throws at the
            // first Replace.
            xmlQueryData = xmlQueryData.Replace("<ULM>", "");
            xmlQueryData = xmlQueryData.Replace("</ULM>", "");
            // The closing tag is added last so the spliced content ends up inside the single ULM
            // root opened above.
            xmlMessage = xmlMessage + xmlQueryData + "</ULM>";
            return xmlMessage;
        }

        /// <summary>
        /// Confirms a saved query by returning its id in an ID element after the AddQueryName
        /// message.
        /// </summary>
        public static string BuildQueryAddedMessage(UserSaveQuery query)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.AddQueryName.ToString());
            root.AppendChild(msgElement);

            XmlElement totalElement = xmldoc.CreateElement("ID");
            totalElement.InnerXml = query.ID.ToString();
            root.AppendChild(totalElement);

            return xmldoc.OuterXml;

        }

        /// <summary>
        /// Lists saved queries by id and trimmed name only. The stored query XML is fetched
        /// separately through BuildGetQueryDataMessage.
        /// </summary>
        public static string BuildGetQueryNamesMessage(IList<UserSaveQuery> queries)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetQueryNames.ToString());
            root.AppendChild(msgElement);

            foreach (UserSaveQuery f in queries)
            {
                XmlElement xmlQuery = xmldoc.CreateElement("QUERY");
                xmlQuery.SetAttribute("id", f.ID.ToString());
                // QueryName is trimmed without a null check, so every query passed in needs a
                // name.
                xmlQuery.SetAttribute("name", f.QueryName.Trim());
                root.AppendChild(xmlQuery);
            }

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Builds chart points for denials, grouped either by a named bucket (groupByList) or by
        /// date (groupByDateList). Both lists write into the same POINTS element, named buckets
        /// first, and each list is capped at 500 points.
        /// </summary>
        public static string BuildDenialsChartMessage(IList<DenialsGroupBy> groupByList, IList<DenialsGroupByDate> groupByDateList, DenialChartRequest request, RequestHeader display)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetDenialsChart.ToString());
            // The warning flag is set when either list has more than 500 entries. This matches the
            // cap below, so a 750-entry list gives show_warning="1" and only its first 500 points.
            if ((groupByList != null && groupByList.Count > 500) || (groupByDateList != null && groupByDateList.Count > 500))
            {
                msgElement.SetAttribute("show_warning", "1");
            }
            else
            {
                msgElement.SetAttribute("show_warning", "0");
            }
            root.AppendChild(msgElement);

            XmlElement pointsElement = xmldoc.CreateElement("POINTS");
            root.AppendChild(pointsElement);

            string sName = string.Empty;

            if (groupByList != null)
            {

                // The counter starts at 1 and is tested before each point is added, so the loop
                // stops once 500 points are written: when the 501st entry arrives, pointCnt is
                // 501.
                int pointCnt = 1;
                foreach (var denial in groupByList)
                {
                    if (pointCnt > 500)
                    {
                        break;
                    }
                    XmlElement pointElement = xmldoc.CreateElement("POINT");
                    // For hour-of-day grouping the bucket name gets ":00" appended as a time
                    // label. For example, a Name of "14" is written as "14:00". Other groupings
                    // keep the trimmed name.
                    if (request.GroupBy == "HourInDay")
                    {
                        sName = string.Format("{0:00}:00", denial.Name.Trim());
                    }
                    else
                    {
                        sName = denial.Name.Trim();
                    }
                    pointElement.SetAttribute("name", sName);
                    pointElement.SetAttribute("value", denial.Count.ToString().Trim());

                    pointsElement.AppendChild(pointElement);
                    pointCnt++;
                }
            }
            // Date buckets are counted separately, so the two lists can add up to 1000 points
            // together.
            if (groupByDateList != null)
            {
                int pointCnt = 1;
                foreach (var denial in groupByDateList)
                {
                    if (pointCnt > 500)
                    {
                        break;
                    }

                    XmlElement pointElement = xmldoc.CreateElement("POINT");
                    // Date bucket names are converted from UTC to the time zone given in the
                    // request header before being used as the point label.
                    pointElement.SetAttribute("name", ConvertDateTimeFromUTCToSystemTimeZone(denial.Name, display));
                    pointElement.SetAttribute("value", denial.Count.ToString().Trim());

                    pointsElement.AppendChild(pointElement);
                    pointCnt++;
                }
            }

            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Builds a user profile reply with three sibling sections under ULM: PARAMETERS holds the
        /// user's fields, PROJECTS holds direct and group-derived projects, and GROUPS holds group
        /// memberships. Every field element is written even when empty, so the reader can expect a
        /// fixed set of tags.
        /// </summary>
        public static string BuildUserDescriptionMessage(User user, RequestHeader display, string customerName)
        {
            XmlDocument xmldoc = new XmlDocument();
            XmlElement root = xmldoc.CreateElement("ULM");
            xmldoc.AppendChild(root);

            XmlElement msgElement = xmldoc.CreateElement("MESSAGE");
            msgElement.SetAttribute("type", MessageTypes.GetUserDescription.ToString());
            root.AppendChild(msgElement);

            // The PARAMETERS element is attached to the root before its children are added, which
            // is fine because later AppendChild calls still land in the document.
            XmlElement totalElement = xmldoc.CreateElement("PARAMETERS");
            root.AppendChild(totalElement);

            XmlElement idElement = xmldoc.CreateElement("userid");
            // A missing id gives an empty userid element rather than no element.
            if (user.ID != null)
            {
                idElement.InnerXml = user.ID.ToString();
            }
            else
                idElement.InnerXml = "";
            totalElement.AppendChild(idElement);

            XmlElement usernameElement = xmldoc.CreateElement("user_name");
            // Name fields use InnerText, so characters such as '&' or '<' in a name are escaped
            // instead of being parsed as markup. Null or empty names leave the element empty.
            if (user.UserName != null && user.UserName != "")
                usernameElement.InnerText = user.UserName.Trim();
            else
                usernameElement.InnerXml = "";
            totalElement.AppendChild(usernameElement);

            XmlElement firstNameElement = xmldoc.CreateElement("first_name");
            if (user.FirstName != null && user.FirstName != "")
                firstNameElement.InnerText = user.FirstName.Trim();
            else
                firstNameElement.InnerXml = "";
            totalElement.AppendChild(firstNameElement);

            XmlElement lastNameElement = xmldoc.CreateElement("last_name");
            if (user.LastName != null && user.LastName != "")
                lastNameElement.InnerText = user.LastName.Trim();
            else
                lastNameElement.InnerXml = "";
            totalElement.AppendChild(lastNameElement);

            XmlElement displayNameElement = xmldoc.CreateElement("display_name");
            // Formatting through "{0}" turns a null property into an empty string, so the optional
            // fields below need no explicit null checks.
            displayNameElement.InnerText = string.Format("{0}", user.DisplayName);
            totalElement.AppendChild(displayNameElement);

            XmlElement titleElement = xmldoc.CreateElement("title");
            titleElement.InnerText = string.Format("{0}", user.Title);
            totalElement.AppendChild(titleElement);

            XmlElement DepartmentElement = xmldoc.CreateElement("department");
            DepartmentElement.InnerText = string.Format("{0}", user.Department);
            totalElement.AppendChild(DepartmentElement);

            XmlElement phoneElement = xmldoc.CreateElement("phone_number");
            phoneElement.InnerText = string.Format("{0}", user.PhoneNumber);
            totalElement.AppendChild(phoneElement);

            XmlElement descriptionElement = xmldoc.CreateElement("description");
            descriptionElement.InnerText = string.Format("{0}", user.Description);
            totalElement.AppendChild(descriptionElement);

            XmlElement officeElement = xmldoc.CreateElement("office");
            officeElement.InnerText = string.Format("{0}", user.Office);
            totalElement.AppendChild(officeElement);

            XmlElement emailElement = xmldoc.CreateElement("email");
            emailElement.InnerText = string.Format("{0}", user.Email);
            totalElement.AppendChild(emailElement);

            XmlElement latestUsageDateElement = xmldoc.CreateElement("latest_usage_date");
            // DateTime.MinValue is treated as never used and leaves latest_usage_date empty. Any
            // other value is converted from UTC to the display time zone.
            if (user.LatestUsageDate != DateTime.MinValue)
                latestUsageDateElement.InnerText = ConvertDateTimeFromUTCToSystemTimeZone(user.LatestUsageDate, display);
            totalElement.AppendChild(latestUsageDateElement);

            XmlElement defaultGroupElement = xmldoc.CreateElement("default_group");
            // A default group whose name is only whitespace is treated like no group and leaves
            // the element empty.
            if (user.DefaultGroup != null && user.DefaultGroup.GroupName.Trim() != "")
                defaultGroupElement.InnerText = user.DefaultGroup.GroupName.Trim();
            else
                defaultGroupElement.InnerXml = "";
            totalElement.AppendChild(defaultGroupElement);

            XmlElement defaultProjectElement = xmldoc.CreateElement("default_project");
            if (user.DefaultProject != null && user.DefaultProject.ProjectName.Trim() != "")
                defaultProjectElement.InnerText = user.DefaultProject.ProjectName.Trim();
            else
                defaultProjectElement.InnerXml = "";
            totalElement.AppendChild(defaultProjectElement);

            XmlElement enabledElement = xmldoc.CreateElement("enabled");
            // IsValid is written as "True" only when its trimmed text is "1", and "False" for any
            // other text. A null or empty IsValid leaves the element empty.
            if (user.IsValid != null && user.IsValid.ToString() != "")
                enabledElement.InnerXml = (user.IsValid.ToString().Trim() == "1").ToString();
            else
                enabledElement.InnerXml = "";
            totalElement.AppendChild(enabledElement);

            // PROJECTS holds direct projects first and then projects reached through groups, all
            // as PROJECT elements in the same parent.
            XmlElement projectsElement = xmldoc.CreateElement("PROJECTS");
            root.AppendChild(projectsElement);

            if (user.Projects != null)
            {
                foreach (Project prj in user.Projects)
                {
                    XmlElement itemElement = xmldoc.CreateElement("PROJECT");
                    if (prj.ID != null)
                    {
                        itemElement.SetAttribute("id", prj.ID.ToString().Trim());
                    }
                    else
                    {
                        itemElement.SetAttribute("id", "");
                    }
                    if (prj.ProjectName != null)
                    {
                        itemElement.SetAttribute("name", prj.ProjectName.Trim());
                    }
                    else
                    {
                        itemElement.SetAttribute("name", "");
                    }
                    projectsElement.AppendChild(itemElement);
                }
            }

            // ProjectsByGroups(customerName) returns pairs of project and group. Each pair adds a
            // PROJECT element with a group_name attribute, which sets it apart from the direct
            // projects above.
            if (user.ProjectsByGroups(customerName) != null)
            {
                foreach (var prj in user.ProjectsByGroups(customerName))
                {
                    XmlElement itemElement = xmldoc.CreateElement("PROJECT");
                    // A project without an id gets an empty id attribute. The name and group name
                    // are written untrimmed, unlike the direct projects.
                    itemElement.SetAttribute("id", prj.Item1.ID.HasValue ? prj.Item1.ID.ToString() : string.Empty);
                    itemElement.SetAttribute("name", prj.Item1.ProjectName);
                    itemElement.SetAttribute("group_name", prj.Item2.GroupName);
                    projectsElement.AppendChild(itemElement);
                }
            }


            // GROUPS is always present, even with no groups, and a null Groups list leaves it
            // empty.
            XmlElement groupsElement = xmldoc.CreateElement("GROUPS");
            root.AppendChild(groupsElement);

            if (user.Groups != null)
            {
                foreach (Group group in user.Groups)
                {
                    XmlElement itemElement = xmldoc.CreateElement("GROUP");
                    if (group.ID != null)
                    {
                        itemElement.SetAttribute("id", group.ID.ToString().Trim());
                    }
                    else
                    {
                        itemElement.SetAttribute("id", "");
                    }
                    if (group.GroupName != null)
                    {
                        itemElement.SetAttribute("name", group.GroupName.Trim());
                    }
                    else
                    {
                        itemElement.SetAttribute("name", "");
                    }
                    groupsElement.AppendChild(itemElement);
                }
            }


            // The user reply is returned as one string with no XML declaration, the same as the
            // other builders.
            return xmldoc.OuterXml;
        }

    }
}
