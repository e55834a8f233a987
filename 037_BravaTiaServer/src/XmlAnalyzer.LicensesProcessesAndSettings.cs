/*
 * Turns a parsed request XML document, rooted at a ULM element, into typed request objects for
 * license consumption, host administration, monitored processes and features, AD group usage,
 * license procurement, user settings, brokers, chart filters, configuration, vendors and cleanup.
 * Every reader works on the shared _xmlDoc through XPath queries, so the document must be loaded
 * before any call. Most readers also compare _typeOfMessage with the single message type they
 * serve and return null (or -1) on a mismatch, so that field must be set first. Some readers skip
 * that check and read whatever is present. The two paged requests copy this.Paging into their base
 * info, and both license-type filters go through two shared helpers that log unknown names and
 * skip them.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Xml;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        #region Current Consumption Licenses
        /// <summary>
        /// Builds the current-consumption filter only for a CurrentlyConsumedLicensesRequest
        /// message; any other type yields null. Each filter part is read on its own. A list
        /// property is created only when its element occurs, so an absent element leaves that list
        /// null, while present but all-blank entries leave it empty.
        /// </summary>
        public CurrentlyConsumedLicensesRequest GetCCLRequest()
        {
            CurrentlyConsumedLicensesRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.CurrentlyConsumedLicensesRequest)
            {
                rc = new CurrentlyConsumedLicensesRequest();
                // Paging is copied before any filter is read, so the request carries the client's
                // page settings even when the message has no filters at all.
                rc.BaseInfo.PagingData = this.Paging;
                // Get Server Name
                XmlNode serverNode = _xmlDoc.SelectSingleNode("/ULM/SERVER");
                // The blank test trims the text but the stored value is untrimmed: " srv1 " passes
                // the test and is kept with its spaces.
                if (serverNode != null && serverNode.InnerText.Trim() != "")
                {
                    rc.ServerName = serverNode.InnerText;
                }
                // Get Vendor Name
                serverNode = _xmlDoc.SelectSingleNode("/ULM/VENDOR");
                if (serverNode != null && serverNode.InnerText.Trim() != "")
                {
                    rc.VendorName = serverNode.InnerText;
                }
                // Features Details
                XmlNodeList featurenl = _xmlDoc.SelectNodes("/ULM/FEATURE");
                if (featurenl != null && featurenl.Count > 0)
                {
                    rc.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode featureNode in featurenl)
                    {
                        XmlAttribute nameNode = featureNode.Attributes["name"];
                        XmlAttribute versionNode = featureNode.Attributes["version"];
                        // Going through the helper means a missing, blank or unrecognised
                        // license_type gives null for this one feature instead of failing the
                        // whole request.
                        var licTypeAttribute = ParseLicenseTypeAttribute(featureNode, "license_type");
                        XmlAttribute additionalKeyNode = featureNode.Attributes["additional_key"];
                        XmlAttribute serverNameNode = featureNode.Attributes["server"];
                        XmlAttribute vendorNameNode = featureNode.Attributes["vendor"];
                        // Only features with a non-blank name are kept; every other attribute is
                        // optional. A missing server, vendor or additional_key stays null, while a
                        // missing version is stored as an empty string.
                        if (!String.IsNullOrWhiteSpace(nameNode?.Value))
                        {
                            rc.Features.Add(new FeatureVendorServer() { Server = serverNameNode?.Value.Trim(), Vendor = vendorNameNode?.Value.Trim(), Feature = nameNode.Value.Trim(), Version = versionNode?.Value ?? "", LicenseType = licTypeAttribute, AdditionalKey = additionalKeyNode?.Value.Trim() });
                        }
                    }
                }
                // Products Details, if any
                featurenl = _xmlDoc.SelectNodes("/ULM/PRODUCT");
                if (featurenl != null && featurenl.Count > 0)
                {
                    rc.Products = new List<FeatureVendorServer>();
                    foreach (XmlNode featureNode in featurenl)
                    {
                        XmlAttribute nameNode = featureNode.Attributes["name"];
                        XmlAttribute versionNode = featureNode.Attributes["version"];
                        if (!String.IsNullOrWhiteSpace(nameNode?.Value))
                        {
                            // Products carry only a name and a version; server, vendor, license
                            // type and additional key are left unset.
                            rc.Products.Add(new FeatureVendorServer() { Feature = nameNode.Value.Trim(), Version = versionNode?.Value ?? "" });
                        }
                    }
                }
                // License Types,if any
                rc.LicenseTypes = ParseLicenseTypes("/ULM/LICENSE_TYPE");
                XmlNodeList keylList;
                // Additional Keys
                keylList = _xmlDoc.SelectNodes("/ULM/ADDITIONAL_KEY");
                if (keylList != null && keylList.Count > 0)
                {
                    rc.AdditionalKey = new List<string>();
                    foreach (XmlNode additionalKeyNode in keylList)
                    {
                        // Additional keys are trimmed both for the blank test and for storage,
                        // unlike SERVER and VENDOR above.
                        if (!String.IsNullOrWhiteSpace(additionalKeyNode.InnerText.Trim()))
                        {
                            rc.AdditionalKey.Add(additionalKeyNode.InnerText.Trim());
                        }
                    }
                }
                XmlNodeList keyl;
                // User IDs
                keyl = _xmlDoc.SelectNodes("/ULM/USER");
                if (keyl != null && keyl.Count > 0)
                {
                    rc.UserIDs = new List<int>();
                    foreach (XmlNode key in keyl)
                    {
                        if (!String.IsNullOrWhiteSpace(key.InnerText))
                        {
                            // Int32.Parse throws FormatException for text such as "12a" and
                            // OverflowException beyond the int range. Nothing in this method
                            // catches either, so a single bad USER value stops the whole request.
                            rc.UserIDs.Add(Int32.Parse(key.InnerText.Trim()));
                        }
                    }
                }
                // Group IDs
                keyl = _xmlDoc.SelectNodes("/ULM/GROUP");
                if (keyl != null && keyl.Count > 0)
                {
                    rc.GroupIDS = new List<int>();
                    foreach (XmlNode key in keyl)
                    {
                        if (!String.IsNullOrWhiteSpace(key.InnerText))
                        {
                            // Group IDs follow the same parsing rule as user IDs: trimmed text, an
                            // integer required, an exception otherwise.
                            rc.GroupIDS.Add(Int32.Parse(key.InnerText.Trim()));
                        }
                    }
                }
                // Workstations
                keyl = _xmlDoc.SelectNodes("/ULM/WORKSTATION");
                if (keyl != null && keyl.Count > 0)
                {
                    rc.Workstations = new List<string>();
                    foreach (XmlNode key in keyl)
                    {
                        if (!String.IsNullOrWhiteSpace(key?.InnerText))
                        {
                            // Workstation names are stored trimmed, so " ws01 " becomes "ws01".
                            rc.Workstations.Add(key.InnerText.Trim());
                        }
                    }
                }
            }
            return rc;
        }
        /// <summary>
        /// Maps the text of each element on the path to a LicenseTypes value. Returns null when the
        /// path matches nothing. Unrecognised names are logged as errors and left out, so one valid
        /// and one unknown element give a one-item list and one log line.
        /// </summary>
        private List<LicenseTypes> ParseLicenseTypes(string nodePath)
        {
            List<LicenseTypes> licenseTypes = null;
            XmlNodeList licTypeNodes = _xmlDoc.SelectNodes(nodePath);
            if (licTypeNodes != null && licTypeNodes.Count > 0)
            {
                licenseTypes = new List<LicenseTypes>();
                LicenseTypes licType;
                foreach (XmlNode node in licTypeNodes)
                {
                    // Names are matched ignoring case. Enum.TryParse also accepts numeric text, so
                    // "3" parses to the value 3 whether or not a member has that value.
                    if (Enum.TryParse(node.InnerText.Trim(), true, out licType))
                    {
                        licenseTypes.Add(licType);
                    }
                    else
                    {
                        _logger.ErrorFormat("Unknown license type: {0}, is being skipped", node.InnerText.Trim());
                    }
                }
            }
            return licenseTypes;
        }
        /// <summary>
        /// Reads one attribute as a nullable LicenseTypes. It returns null when the node or
        /// attribute is missing, when the value is blank, or when the text names no member; only
        /// that last case is logged. Callers store the null as "no license type".
        /// </summary>
        private LicenseTypes? ParseLicenseTypeAttribute(XmlNode node, string attName)
        {
            LicenseTypes? licType = null;
            // Blankness is checked after trimming, so a whitespace-only value returns null without
            // any log entry.
            if (node != null && node.Attributes[attName] != null && node.Attributes[attName].Value.Trim() != string.Empty)
            {
                LicenseTypes curLicType;
                if (Enum.TryParse(node.Attributes[attName].Value.Trim(), true, out curLicType))
                {
                    licType = curLicType;
                }
                else
                {
                    _logger.ErrorFormat("Unknown license type: {0}, is being skipped", node.Attributes[attName].Value.Trim());
                }
            }
            return licType;
        }

        #endregion Current Consumption Licenses
        #region Administer host
        /// <summary>
        /// Reads a Host element under ULM, found anywhere in the document. Returns null for other
        /// message types or when Host is absent. Once Host exists, both id and action are required:
        /// a missing attribute throws NullReferenceException, a non-numeric id throws
        /// FormatException, and an action that names no BrokerCommands member throws
        /// ArgumentException.
        /// </summary>
        public AdministerHostRequest GetAdminHostRequest()
        {
            AdministerHostRequest request = null;
            if (_typeOfMessage == AppModulesEnum.AdministerHostRequest)
            {
                var hostNode = _xmlDoc.SelectSingleNode("//ULM/Host");
                if (hostNode != null)
                {
                    request = new AdministerHostRequest();
                    request.HostID = Convert.ToInt32(hostNode.Attributes["id"].Value);
                    // The action text is matched to a BrokerCommands name ignoring case, so
                    // different capitalisations of the same name give the same command.
                    request.Action = (BrokerCommands)Enum.Parse(typeof(BrokerCommands), hostNode.Attributes["action"].Value, true);
                }
            }
            return request;
        }
        #endregion Administer host
        #region Monitored process
        public Int32 GetMonitoredProcessID()
        {
            Int32 id = -1;
            if (_typeOfMessage == AppModulesEnum.MonitoredProcessDetailsRequest || _typeOfMessage == AppModulesEnum.MonitoredProcessDeleteRequest)
            {
                var procNode = _xmlDoc.SelectSingleNode("//ULM/PROCESS");
                if (procNode != null)
                {
                    id = Convert.ToInt32(procNode.Attributes["id"].Value);
                }
            }
            return id;
        }
        /// <summary>
        /// Builds a full MonitoredProcess for add and edit messages. Every attribute read below
        /// must be present, because each .Value is taken without a null check; the one exception is
        /// id, which only edit messages need. Numeric attributes must also parse. Yes/no flags are
        /// stored as the chars '1' and '0'.
        /// </summary>
        public MonitoredProcess GetMonitoredProcess()
        {
            MonitoredProcess rc = null;
            if (_typeOfMessage == AppModulesEnum.MonitoredProcessAddRequest || _typeOfMessage == AppModulesEnum.MonitoredProcessEditRequest)
            {
                var procNode = _xmlDoc.SelectSingleNode("//ULM/PROCESS");
                if (procNode != null)
                {
                    rc = new MonitoredProcess();
                    if (_typeOfMessage == AppModulesEnum.MonitoredProcessEditRequest)
                    {
                        // On add, ID is not read and keeps the type's default; only an edit
                        // carries the id of an existing process.
                        rc.ID = Convert.ToInt32(procNode.Attributes["id"].Value);
                    }
                    rc.ProcName = procNode.Attributes["name"].Value;
                    rc.ProcDesc = procNode.Attributes["description"].Value;
                    rc.Vendor = procNode.Attributes["vendor"].Value;
                    // Only the exact lowercase text "true" yields '1'; "True", "1" or "yes" all
                    // yield '0'. The same rule holds for every flag attribute below.
                    rc.Enabled = (procNode.Attributes["enabled"].Value == "true" ? '1' : '0');
                    rc.ShutIdleSessions = (procNode.Attributes["enable_license_release"].Value == "true" ? '1' : '0');
                    LicenseReleaseMethod lrm;
                    // An unrecognised or empty release_method falls back to Sequential instead of
                    // failing; names are matched ignoring case.
                    if (!Enum.TryParse(procNode.Attributes["release_method"].Value, true, out lrm))
                    {
                        lrm = LicenseReleaseMethod.Sequential;
                    }
                    rc.ReleaseMethod = lrm;
                    rc.CycleTimeInSeconds = Convert.ToInt32(procNode.Attributes["report_time"].Value);
                    rc.MinIdleTimeInMinutes = Convert.ToInt32(procNode.Attributes["minimum_idle_time"].Value);
                    rc.ReleaseThreshold = Convert.ToInt32(procNode.Attributes["release_threshold"].Value);
                    // InvariantCulture fixes '.' as the decimal separator, so "0.75" reads as 0.75
                    // even on a server whose own culture uses a comma for decimals.
                    rc.CpuRate = Convert.ToDouble(procNode.Attributes["cpu"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    rc.IoRate = Convert.ToDouble(procNode.Attributes["io"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    rc.UserRate = Convert.ToDouble(procNode.Attributes["user"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    rc.ConsiderCPU = (procNode.Attributes["consider_system_resources"].Value == "true" ? '1' : '0');
                    rc.TrackIdleTimes = (procNode.Attributes["save_activity"].Value == "true" ? '1' : '0');
                    rc.MinInacivityTimeInMinutes = Convert.ToInt32(procNode.Attributes["minimum_inactivity_time"].Value);
                    // procedure_id is read for every process and must exist. An agent procedure is
                    // attached only when its value is non-empty and the release method is
                    // AgentProcedure; otherwise AgentProcedure stays unset.
                    var procID = procNode.Attributes["procedure_id"].Value;
                    if (!string.IsNullOrEmpty(procID) && rc.ReleaseMethod == LicenseReleaseMethod.AgentProcedure)
                    {
                        // Only the ID is set on the template; its other properties keep their
                        // defaults.
                        rc.AgentProcedure = new AgentProcedureTemplate
                        {
                            ID = Convert.ToInt32(procID)
                        };
                    }
                }
            }
            return rc;
        }
        #endregion Monitored process
        #region Process Features
        public MonitoredProcFeature GetMonitoredProcessFeature()
        {
            MonitoredProcFeature rc = null;
            if (_typeOfMessage == AppModulesEnum.SaveMonitoredFeatureRequest || _typeOfMessage == AppModulesEnum.DeleteMonitoredFeatureRequest)
            {
                int procId = Convert.ToInt32(_xmlDoc.SelectSingleNode("//ULM/PROCESS").Attributes["id"].Value);
                // The feature name is taken untrimmed, including any surrounding whitespace.
                string featureName = _xmlDoc.SelectSingleNode("//ULM/FEATURE").InnerText;
                rc = new MonitoredProcFeature();
                rc.FeatureName = featureName;
                rc.ParentProc = new MonitoredProcess
                {
                    ID = procId
                };
            }
            return rc;
        }
        /// <summary>
        /// Pairs the PROCESS id with a vendor name, and both elements are required. The vendor
        /// element is lowercase "vendor". XPath matching is case-sensitive, so the uppercase VENDOR
        /// used by other requests is not found here.
        /// </summary>
        public AddVendorFeaturesRequest GetAddVendorFeatureRequest()
        {
            AddVendorFeaturesRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.AddVendorFeaturesRequest)
            {
                Int32 procId = Convert.ToInt32(_xmlDoc.SelectSingleNode("//ULM/PROCESS").Attributes["id"].Value);
                String vendorName = _xmlDoc.SelectSingleNode("//ULM/vendor").InnerText;
                rc = new AddVendorFeaturesRequest();
                rc.ProcessID = procId;
                rc.Vendor = vendorName;
            }
            return rc;
        }
        #endregion Process Features
        #region AD Users
        /// <summary>
        /// Does not check the message type and always returns a request. MESSAGE/DATES is required,
        /// since its Attributes are read without a null check, while from_date and to_date are
        /// optional.
        /// </summary>
        internal ADGroupsUsageRequest GetADGroupsUsageRequest()
        {
            var rc = new ADGroupsUsageRequest();
            
            XmlNode resNode = _xmlDoc.SelectSingleNode("/ULM/MESSAGE/DATES");
            XmlAttribute fromDateNode = resNode.Attributes["from_date"];
            // Both bounds default to SqlDateTime.MinValue, the lowest value SQL Server's datetime
            // type accepts, whenever an attribute is absent or fails to convert.
            DateTime startTimeUTC = (DateTime)SqlDateTime.MinValue;
            if (fromDateNode != null)
            {
                try
                {
                    // For an attribute, InnerText is its value. The text must be a number in
                    // invariant format, for example "45000.5", which is then handed to
                    // Tools.Num2Date with true. Any exception from either step is caught and
                    // logged, and the default stays in place.
                    startTimeUTC = Tools.Num2Date(Convert.ToDouble(fromDateNode.InnerText, CultureInfo.InvariantCulture.NumberFormat), true);
                    _logger.Debug($"Start time (UTC): {startTimeUTC.ToString("G")}");
                }
                catch
                {
                    _logger.Warn(string.Format("Can't format start time: {0}. Will be set to min date", fromDateNode.InnerText));
                }
            }
            XmlAttribute toDateNode = resNode.Attributes["to_date"];
            // The end bound follows the same rules as the start and is handled separately, so a
            // bad to_date leaves a good from_date intact.
            DateTime endTimeUTC = (DateTime)SqlDateTime.MinValue;
            if (toDateNode != null)
            {
                try
                {
                    endTimeUTC = Tools.Num2Date(Convert.ToDouble(toDateNode.InnerText, CultureInfo.InvariantCulture.NumberFormat), true);
                    _logger.Debug($"End time (UTC): {endTimeUTC.ToString("G")}");
                }
                catch
                {
                    _logger.Warn(String.Format("Can't format end time: {0}. Will be set to min date", toDateNode.InnerText));
                }
            }
            rc.StartTimeUTC = startTimeUTC;
            rc.EndTimeUTC = endTimeUTC;
            // процесс агрегации
            XmlNode aggregationNode = _xmlDoc.SelectSingleNode("/ULM/MESSAGE/AGGRIGATION");
            if (aggregationNode != null && !String.IsNullOrEmpty(aggregationNode.InnerText))
            {
                // Splitting on commas keeps empty parts and spaces: "a,,b " gives "a", "" and "b
                // ". The linked list keeps the original order.
                rc.Aggrigation = new LinkedList<string>(aggregationNode.InnerText.Split(new char[] { ',' }));
            }
            // Groups is always a non-null list, and it stays empty when GROUPS has no GROUP
            // children.
            rc.Groups = new List<ADUsersGroup>();
            XmlNodeList groupNodes = _xmlDoc.SelectNodes("/ULM/MESSAGE/GROUPS/GROUP");
            if (groupNodes != null && groupNodes.Count > 0)
            {
                foreach (XmlNode groupNode in groupNodes)
                {
                    ADUsersGroup adg = new ADUsersGroup();
                    // A GROUP without a name attribute leaves groupName null, so the .Value access
                    // throws. The catch logs the failure and skips the whole group, users
                    // included.
                    try
                    {
                        XmlAttribute groupName = groupNode.Attributes["name"];
                        adg.Name = groupName.Value;
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn(String.Format("Could not get groupName for groupNode [{0}]", exc.Message, groupNode.InnerXml));
                        continue;
                    }
                    // The relative path finds only the USER elements under this group's own USERS
                    // child.
                    XmlNodeList usersNodeList = groupNode.SelectNodes("USERS/USER");
                    if (usersNodeList != null && usersNodeList.Count > 0)
                    {
                        // Users is created only when the group has at least one USER. A named
                        // group with no users is still added, with Users left null.
                        adg.Users = new List<string>();
                        foreach (XmlNode userNode in usersNodeList)
                        {
                            string userName = "";
                            try
                            {
                                // User names arrive HTML-encoded and are decoded before use. For
                                // example, "a&amp;b" becomes "a&b".
                                userName = System.Web.HttpUtility.HtmlDecode(userNode.Attributes["name"].Value);
                                adg.Users.Add(userName);
                            }
                            catch (Exception exc)
                            {
                                // A USER without a name throws inside the try, and that user is
                                // logged and skipped while the group's other users are still
                                // added. userName is still "" in the message, because the failure
                                // happens before the assignment.
                                _logger.Warn(String.Format("User [{1}] was not added , Exception: {0}", exc.Message, userName));
                            }
                        }
                    }
                    rc.Groups.Add(adg);
                }
            }
            return rc;
        }
        #endregion AD Users
        #region Procurement Licenses
        /// <summary>
        /// Always returns a request, with paging already copied, even for another message type;
        /// filters are read only for LicensesProcurementRequest.
        /// </summary>
        public LicensesProcurementRequest GetLicensesProcurementRequest()
        {
            LicensesProcurementRequest rc = new LicensesProcurementRequest();
            rc.BaseInfo.PagingData = this.Paging;
            if (_typeOfMessage == AppModulesEnum.LicensesProcurementRequest)
            {
                // Get IncludeObsolete flag
                XmlNode nameNode = _xmlDoc.SelectSingleNode("/ULM/INCLUDE_OBSOLETE");
                if (nameNode != null && !string.IsNullOrEmpty(nameNode.InnerText.Trim()))
                {
                    // Boolean.Parse accepts only "true" or "false", in any case and with
                    // surrounding spaces ignored; anything else, such as "1", throws
                    // FormatException.
                    rc.IncludeObsolete = Boolean.Parse(nameNode.InnerText);
                }
                // Get Server Name
                nameNode = _xmlDoc.SelectSingleNode("/ULM/SERVER");
                if (nameNode != null && nameNode.InnerText.Trim() != "")
                {
                    rc.ServerName = nameNode.InnerText;
                }
                // Get Vendor Name
                nameNode = _xmlDoc.SelectSingleNode("/ULM/VENDOR");
                if (nameNode != null && nameNode.InnerText.Trim() != "")
                {
                    rc.VendorName = nameNode.InnerText;
                }
                // Parse License Types filter
                rc.LicenseTypes = ParseLicenseTypes("/ULM/LICENSE_TYPE");
                // Features Details
                XmlNodeList featureNodeList = _xmlDoc.SelectNodes("/ULM/FEATURE");
                XmlAttribute attributeNode;
                if (featureNodeList != null && featureNodeList.Count > 0)
                {
                    rc.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode featureNode in featureNodeList)
                    {
                        XmlAttribute nameNode2 = featureNode.Attributes["name"];
                        XmlAttribute versionNode = featureNode.Attributes["version"];
                        attributeNode = featureNode.Attributes["additional_key"];
                        XmlAttribute serverNode = featureNode.Attributes["server"];
                        XmlAttribute vendorNode = featureNode.Attributes["vendor"];
                        if (nameNode2 != null && nameNode2.Value.Trim() != "")
                        {
                            // Unlike the consumption request, a missing version stays null here
                            // instead of becoming "", and a present version is trimmed.
                            rc.Features.Add(new FeatureVendorServer() { Feature = nameNode2.Value.Trim(), Version = versionNode?.Value.Trim(), LicenseType = ParseLicenseTypeAttribute(featureNode, "license_type"), AdditionalKey = attributeNode?.Value.Trim(), Server = serverNode?.Value.Trim(), Vendor = vendorNode?.Value.Trim() });
                        }
                    }
                }
                // Asset info
                nameNode = _xmlDoc.SelectSingleNode("/ULM/ASSET_INFO");
                if (nameNode != null && nameNode.InnerText.Trim() != "")
                {
                    rc.AssetInfo = nameNode.InnerText.Trim();
                }
                // Expires Before
                nameNode = _xmlDoc.SelectSingleNode("/ULM/EXPIRES_BEFORE");
                if (nameNode != null && nameNode.InnerText.Trim() != "")
                { 
                    // The trimmed text is parsed into a SlimDateTime whose time parts are adjusted
                    // below before the time-zone conversion.
                    var userDateTimeFilter = new SlimDateTime(nameNode.InnerText.Trim());
                    // OR-ing the three parts gives zero only when all three are zero, meaning the
                    // value holds a date with no time. So 00:00:00 becomes 23:59:59 and the filter
                    // covers that whole day, while 00:30:00 (0|30|0 = 30) is left as it is.
                    if ((userDateTimeFilter.Hour | userDateTimeFilter.Minute | userDateTimeFilter.Second) == 0)
                    {
                        // ставим время в 23:59:59
                        userDateTimeFilter.Hour = 23;
                        userDateTimeFilter.Minute = 59;
                        userDateTimeFilter.Second = 59;
                    }
                    // The conversion runs after the time adjustment, so the end-of-day moment is
                    // taken in the user's zone rather than in UTC.
                    rc.ExpiresBeforeUTC = ConvertDateTimeFromUserTimeZoneToUTC(userDateTimeFilter);
                }
            }
            return rc;
        }
        #endregion
        #region User settings
        /// <summary>
        /// Serves GetUserSettingsDetails only. USERNAME and USERID are both optional, but a present
        /// USERID must be an integer or Convert.ToInt32 throws.
        /// </summary>
        public UserSettingsRequest GetUserSettingsRequest()
        {
            UserSettingsRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.GetUserSettingsDetails)
            {
                rc = new UserSettingsRequest();
                var userNameNode = _xmlDoc.SelectSingleNode("/ULM/USERNAME");
                if (userNameNode != null && userNameNode.InnerText.Trim() != "")
                {
                    // The stored name keeps any surrounding whitespace, because only the emptiness
                    // test trims.
                    rc.UserName = userNameNode.InnerText;
                }
                userNameNode = _xmlDoc.SelectSingleNode("/ULM/USERID");
                if (userNameNode != null && userNameNode.InnerText.Trim() != "")
                {
                    rc.UserID = Convert.ToInt32(userNameNode.InnerText);
                }
            }
            return rc;
        }
        /// <summary>
        /// Reads an optional PROCESSNAME for release-method notifications. It returns a request
        /// with no name when the element is missing, and null for other message types.
        /// </summary>
        public LicenseReleaseMethodsRequest GetLicenseReleaseMethodsRequest()
        {
            LicenseReleaseMethodsRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.ReleaseMethodsNotificationRequest)
            {
                rc = new LicenseReleaseMethodsRequest();
                var processNameNode = _xmlDoc.SelectSingleNode("/ULM/PROCESSNAME");
                if (processNameNode != null && processNameNode.InnerText.Trim() != "")
                {
                    rc.ProcessName = processNameNode.InnerText;
                }
            }
            return rc;

        }
        /// <summary>
        /// All eight settings elements are optional, and only non-blank ones are copied over the
        /// defaults. Text values are stored untrimmed. RECORDS_PER_PAGE must be an integer, and
        /// AUTO_FIT must read "true" or "false" in any case, or the conversion throws.
        /// </summary>
        internal UserSettingsDetails GetUserSettingsSaveRequest()
        {
            UserSettingsDetails rc = null;
            if (_typeOfMessage == AppModulesEnum.SaveUserSettings)
            {
                rc = new UserSettingsDetails();
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/USERNAME");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.UserName = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/DATE_FORMAT");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.DateFormat = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/LOCALE");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.Locale = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/TIMEZONE");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.TimeZone = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/DECIMAL_SYMBOL");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.DecimalSymbol = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/THOUSANDS_SEPARATOR");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.ThousandsSeparator = node.InnerText;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/RECORDS_PER_PAGE");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.RecordsPerPage = Convert.ToInt32(node.InnerText);
                }
                node = _xmlDoc.SelectSingleNode("/ULM/AUTO_FIT");
                if (node != null && node.InnerText.Trim() != "")
                {
                    rc.AutoFit = Convert.ToBoolean(node.InnerText);
                }
            }
            return rc;
        }
        #endregion User settings
        #region Brokers
        /// <summary>
        /// Returns a request even when HOST is absent, with Hostname left unset. A HOST without a
        /// hostname attribute throws inside the try; the error is logged with the element's XML and
        /// Hostname again stays unset.
        /// </summary>
        internal RemoveBrokerRequest GetRemoveBrokerRequest()
        {
            RemoveBrokerRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.RemoveBrokerRequest)
            {
                rc = new RemoveBrokerRequest();
                XmlNode processNode = _xmlDoc.SelectSingleNode("/ULM/HOST");
                if (processNode != null)
                {
                    try
                    {
                        XmlAttribute hostNameNode = processNode.Attributes["hostname"];
                        rc.Hostname = hostNameNode.Value;
                    }
                    catch (Exception exc)
                    {
                        _logger.Error(String.Format("Could not get licProcId from request: [{0}]", processNode.InnerXml), exc);
                    }
                }
            }
            return rc;
        }

        #endregion Brokers
        #region Servers
        /// <summary>
        /// Builds the host downtime chart filter. The server and host values are found by the name
        /// attribute of PARAM, with ULM matched anywhere, and are stored trimmed. Start and end
        /// times are passed through ConvertDateTimeFromUserTimeZoneToUTC before they are stored.
        /// </summary>
        internal HostDownTimeRequest GetHostDownTimeRequest()
        {
            HostDownTimeRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.GetHostDownTimeChart)
            {
                rc = new HostDownTimeRequest();
                XmlNode serverNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                if (serverNode != null && serverNode.InnerText.Trim() != "")
                {
                    rc.ServerName = serverNode.InnerText.Trim();
                }
                XmlNode hostNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='host']");
                if (hostNode != null && hostNode.InnerText.Trim() != "")
                {
                    rc.HostName = hostNode.InnerText.Trim();
                }
                // This path starts at the document root and selects the text node itself, so Value
                // holds the text. An empty PARAM has no text node, and the null check then skips
                // it.
                XmlNode filterinDateNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (filterinDateNode != null && filterinDateNode.Value.Trim() != "")
                {
                    rc.StartTime = ConvertDateTimeFromUserTimeZoneToUTC(filterinDateNode.Value.Trim());
                }
                XmlNode filterOutDateNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (filterOutDateNode != null && filterOutDateNode.Value.Trim() != "")
                {
                    rc.EndTime = ConvertDateTimeFromUserTimeZoneToUTC(filterOutDateNode.Value.Trim());
                }
                XmlNode chartReqNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='chart']");
                if (chartReqNode != null && chartReqNode.InnerText.Trim() != "")
                {
                    // Only the exact text "1" turns the chart flag on; "true" leaves it false.
                    rc.ChartRequest = chartReqNode.InnerText.Trim().Equals("1");
                }
            }
            return rc;
        }
        #endregion Servers
        #region Session Idle Times
        /// <summary>
        /// Builds the session idle time filter. The chart and active flags become true only for
        /// "1", and usage_session_id must be an integer because int.Parse throws otherwise. Missing
        /// parameters leave the type's defaults.
        /// </summary>
        internal SessionIdleTimesRequest GetSessionIdleTimesRequest()
        {
            SessionIdleTimesRequest rc = null;
            if (_typeOfMessage == AppModulesEnum.GetSessionIdleTimesChart)
            {
                rc = new SessionIdleTimesRequest();
                XmlNode chartReqNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='chart']");
                if (chartReqNode != null && chartReqNode.InnerText.Trim() != "")
                {
                    rc.ChartRequest = chartReqNode.InnerText.Trim().Equals("1");
                }
                XmlNode userActiveNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='active']");
                if (userActiveNode != null && userActiveNode.InnerText.Trim() != "")
                {
                    rc.IsActiveSession = userActiveNode.InnerText.Trim().Equals("1");
                }
                XmlNode userSessionIDNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='usage_session_id']");
                if (userSessionIDNode != null && userSessionIDNode.InnerText.Trim() != "")
                {
                    rc.SessionID = int.Parse(userSessionIDNode.InnerText.Trim());
                }
            }
            return rc;
        }
        #endregion Session Idle Times
        #region Configuration

        /// <summary>
        /// Does not check the message type. Each CONFIG needs both value and name attributes, and a
        /// missing one throws NullReferenceException. Entries keep document order, and repeated
        /// names are all kept.
        /// </summary>
        public List<SettingConfigResponse> GetListOfProjectConfigToUpdate()
        {
            SettingConfigResponse configData;
            List<SettingConfigResponse> configdataList = null;
            var configNodeList = _xmlDoc.SelectNodes("//ULM/CONFIGS/CONFIG");
            if (configNodeList != null)
            {
                configdataList = new List<SettingConfigResponse>();
                foreach (XmlNode node in configNodeList)
                {
                    configData = new SettingConfigResponse();
                    configData.ConfigVal = node.Attributes["value"].Value;
                    configData.ConfigName = node.Attributes["name"].Value;
                    configdataList.Add(configData);
                }
                return configdataList;
            }
            return null;
        }

        #endregion Configuration
        #region Vendors
        /// <summary>
        /// Does not check the message type and always returns a list. Each VENDOR needs an integer
        /// id and a name attribute, otherwise the call throws.
        /// </summary>
        internal List<Vendor> GetListOfVendorsToUpdate()
        {
            var resultList = new List<Vendor>();
            var vendorNodeList = _xmlDoc.SelectNodes("//ULM/VENDOR");
            if (vendorNodeList != null)
            {
                foreach (XmlNode node in vendorNodeList)
                {
                    var vendorItem = new Vendor();
                    vendorItem.Id = Convert.ToInt32(node.Attributes["id"].Value);
                    vendorItem.Name = node.Attributes["name"].Value;
                    resultList.Add(vendorItem);
                }
            }
            return resultList;
        }
        #endregion Vendors
        /// <summary>
        /// Builds a cleanup request without checking the message type. HISTORY, GROUPS and USERS
        /// are then checked in that order. Each one whose run attribute is exactly "true"
        /// overwrites ProcessType, so when several are enabled USERS beats GROUPS, which beats
        /// HISTORY. Start and end times are read only along with HISTORY.
        /// </summary>
        internal CleanupDataRequest GetCleanupDataRequest()
        {
            var cleanupRequest = new CleanupDataRequest();
            var cleanupNode = _xmlDoc.SelectSingleNode("//ULM/CLEANUP");
            if (cleanupNode != null)
            {
                XmlAttribute cleanupName = cleanupNode.Attributes["name"];
                if (cleanupName != null)
                {
                    cleanupRequest.ProcessName = cleanupName.Value;
                }
                XmlAttribute cleanupDesc = cleanupNode.Attributes["description"];
                if (cleanupDesc != null)
                {
                    cleanupRequest.ProcessDescription = cleanupDesc.Value;
                }
            }
            var cleanupHistoryNode = _xmlDoc.SelectSingleNode("//ULM/CLEANUP/HISTORY");
            if (cleanupHistoryNode != null)
            {
                XmlAttribute runHistoryAttribute = cleanupHistoryNode.Attributes["run"];
                // "true" is compared case-sensitively, so "True" does not enable the step.
                if (runHistoryAttribute != null && runHistoryAttribute.Value.Equals("true"))
                {
                    cleanupRequest.ProcessType = CleanupType.History;
                    XmlAttribute startTimeHistoryAttribute = cleanupHistoryNode.Attributes["start_time"];
                    if (startTimeHistoryAttribute != null && startTimeHistoryAttribute.Value.Trim() != "")
                    {
                        cleanupRequest.StartTime = ConvertDateTimeFromUserTimeZoneToUTC(startTimeHistoryAttribute.Value.Trim());
                    }
                    XmlAttribute endTimeHistoryAttribute = cleanupHistoryNode.Attributes["end_time"];
                    if (endTimeHistoryAttribute != null && endTimeHistoryAttribute.Value.Trim() != "")
                    {
                        cleanupRequest.EndTime = ConvertDateTimeFromUserTimeZoneToUTC(endTimeHistoryAttribute.Value.Trim());
                    }
                }
            }
            var cleanupGroupsNode = _xmlDoc.SelectSingleNode("//ULM/CLEANUP/GROUPS");
            if (cleanupGroupsNode != null)
            {
                XmlAttribute runGroupsAttribute = cleanupGroupsNode.Attributes["run"];
                if (runGroupsAttribute != null && runGroupsAttribute.Value.Equals("true"))
                {
                    cleanupRequest.ProcessType = CleanupType.Groups;
                }
            }
            var cleanupUsersNode = _xmlDoc.SelectSingleNode("//ULM/CLEANUP/USERS");
            if (cleanupUsersNode != null)
            {
                XmlAttribute runUsersAttribute = cleanupUsersNode.Attributes["run"];
                if (runUsersAttribute != null && runUsersAttribute.Value.Equals("true"))
                {
                    cleanupRequest.ProcessType = CleanupType.Users;
                }
            }
            // Creation sources are read only after ProcessType is settled, because the
            // ManualEditing rule below depends on the final type.
            var creationSourcesNodeSetList = _xmlDoc.SelectNodes("//ULM/CLEANUP/CREATION_SOURCES/SOURCE");
            if (creationSourcesNodeSetList != null)
            {
                cleanupRequest.CreationSources = new List<EntityCreationSource>();
                foreach (XmlNode creationSourcesNode in creationSourcesNodeSetList)
                {
                    EntityCreationSource src;
                    // No ignoreCase is passed, so the text must match an EntityCreationSource name
                    // exactly. Unknown values are skipped without logging, and numeric text also
                    // parses.
                    if (Enum.TryParse(creationSourcesNode.InnerText.Trim(), out src))
                    {
                        cleanupRequest.CreationSources.Add(src);
                        // Duplicates are not filtered, so listing ManualEditing twice adds
                        // PersonalSettings twice.
                        if (src == EntityCreationSource.ManualEditing && cleanupRequest.ProcessType == CleanupType.Users)
                        {
                            // Добавляем в параметры чистки также источник "PersonalSettings"
                            cleanupRequest.CreationSources.Add(EntityCreationSource.PersonalSettings);
                        }
                    }
                }
            }
            return cleanupRequest;
        }

        /// <summary>
        /// Reads the name and status of a cleanup process from PROCESS without checking the message
        /// type, and returns null when PROCESS is absent. A missing status attribute leaves
        /// ProcessStatus at the type's default.
        /// </summary>
        internal CleanupMonitoringRequest GetCleanupMonitoringRequest()
        {
            var rc = new CleanupMonitoringRequest();
            var cleanupNode = _xmlDoc.SelectSingleNode("//ULM/PROCESS");
            if (cleanupNode != null)
            {
                XmlAttribute procName = cleanupNode.Attributes["name"];
                if (procName != null)
                {
                    rc.ProcessName = procName.Value;
                }
                if (cleanupNode.Attributes["status"] != null)
                {
                    switch (cleanupNode.Attributes["status"].Value)
                    {
                        case "finished":
                            {
                                rc.ProcessStatus = CleanupStatus.Finished;
                                break;
                            }
                        case "in_progress":
                            {
                                rc.ProcessStatus = CleanupStatus.InProgress;
                                break;
                            }
                        case "both":
                            {
                                rc.ProcessStatus = CleanupStatus.Both;
                                break;
                            }
                        // Any status other than "finished" or "in_progress" gets the same result
                        // as "both", so an unknown value widens the filter instead of failing.
                        default:
                            {
                                rc.ProcessStatus = CleanupStatus.Both;
                                break;
                            }

                    }
                }
                return rc;
            }
            return null;
        }
    }
}
