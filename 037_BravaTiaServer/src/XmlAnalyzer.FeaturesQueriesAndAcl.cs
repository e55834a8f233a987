/*
 * Reads request parameters out of the parsed XML message in _xmlDoc and turns them into domain
 * objects, ID lists, numbers or strings for the rest of the server. Most methods first compare
 * _typeOfMessage with the message types they serve, and return a default (an empty list, an empty
 * string, -1, null or a blank object) for any other type. The document and message type are shared
 * state, so both must be set before any of these methods is called; after that the methods are
 * independent and can run in any order. Parsing is mixed: some values go through TryParse and fall
 * back quietly, while int.Parse, double.Parse, Convert and Enum.Parse calls let a malformed value
 * escape as an exception to the caller. GetPackageFeatureDescription, reached from
 * AddFeatureDescription, is the one place here that opens a repository.
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using MessageType = BravaTia.Shared.Enums.MessageTypes;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        /// <summary>
        /// For UPDATE_BRAVATIA_CONFIG_REQUEST, builds one MonitoredProcess for each
        /// MONITORED_PROCESSES element, filling scalar fields from attributes and the two child
        /// collections from nested elements. Any other message type returns an empty list, not
        /// null.
        /// </summary>
        public List<MonitoredProcess> UpdateConfigMonitoredProcessesRequest()
        {
            List<MonitoredProcess> monitoredProcessToUpdate = new List<MonitoredProcess>();
            if (_typeOfMessage == MessageType.UPDATE_BRAVATIA_CONFIG_REQUEST)
            {

                // The leading "//" matches a ULM element at any depth, so process elements are
                // found even if ULM is not the document root.
                XmlNodeList monitoredProcessNodeList = _xmlDoc.SelectNodes("//ULM/MONITORED_PROCESSES");
                if (monitoredProcessNodeList != null)
                {
                    foreach (XmlNode node in monitoredProcessNodeList)
                    {
                        MonitoredProcess monitoredProcess = new MonitoredProcess();

                        // Attribute names with no case are ignored. A malformed number in any
                        // attribute throws from int.Parse or double.Parse, which ends the whole
                        // call with no partial list. double.Parse uses the current culture, so
                        // "0.5" may fail or change meaning under a culture that uses a comma as
                        // the decimal separator.
                        foreach (XmlAttribute att in node.Attributes)
                        {
                            switch (att.Name)
                            {
                                case "id":
                                    monitoredProcess.ID = int.Parse(att.Value);
                                    break;
                                case "consider_cpu":
                                    // Only the exact text "1" gives '1'. "true", " 1" or "yes" all
                                    // give '0'. The other flag attributes below follow the same
                                    // rule.
                                    monitoredProcess.ConsiderCPU = att.Value == "1" ? '1' : '0';
                                    break;
                                case "cpu_rate":
                                    monitoredProcess.CpuRate = double.Parse(att.Value);
                                    break;
                                case "cycle_time_in_seconds":
                                    // Example: "30" becomes 60, while "120" stays 120. A
                                    // non-numeric value throws before the clamp.
                                    monitoredProcess.CycleTimeInSeconds = Math.Max(int.Parse(att.Value), 60); // minimum value for cycle time 
                                    break;
                                case "enabled":
                                    monitoredProcess.Enabled = att.Value == "1" ? '1' : '0';
                                    break;
                                case "io_rate":
                                    monitoredProcess.IoRate = double.Parse(att.Value);
                                    break;
                                case "min_idle_time_in_minutes":
                                    monitoredProcess.MinIdleTimeInMinutes = int.Parse(att.Value);
                                    break;
                                case "proc_desc":
                                    monitoredProcess.ProcDesc = att.Value;
                                    break;
                                case "proc_name":
                                    monitoredProcess.ProcName = att.Value;
                                    break;
                                case "proc_unreleased":
                                    // Enum.Parse is case-sensitive here and accepts a member name
                                    // or a numeric string. An unknown name throws
                                    // ArgumentException.
                                    monitoredProcess.ReleaseMethod = (BravaTia.Shared.Enums.LicenseReleaseMethod)Enum.Parse(typeof(BravaTia.Shared.Enums.LicenseReleaseMethod), att.Value);
                                    break;
                                case "release_threshold":
                                    monitoredProcess.ReleaseThreshold = int.Parse(att.Value);
                                    break;
                                case "shut_idle_sessions":
                                    monitoredProcess.ShutIdleSessions = att.Value == "1" ? '1' : '0';
                                    break;
                                case "track_idle_times":
                                    monitoredProcess.TrackIdleTimes = att.Value == "1" ? '1' : '0';
                                    break;
                                case "user_rate":
                                    monitoredProcess.UserRate = double.Parse(att.Value);
                                    break;
                                case "deleted":
                                    monitoredProcess.IsDeleted = att.Value == "1" ? '1' : '0';
                                    break;
                                case "faked":
                                    monitoredProcess.IsFake = att.Value == "1" ? '1' : '0';
                                    break;
                                case "vendor":
                                    monitoredProcess.Vendor = att.Value;
                                    break;

                            }
                        }

                        // The XPath is relative, so only child elements of this process node are
                        // read, not those of other processes.
                        var procFeaturesNodes = node.SelectNodes("MONITORED_PROCESS_FEATURES");
                        if (procFeaturesNodes != null && procFeaturesNodes.Count > 0)
                        {
                            // The set is created only when at least one feature element exists.
                            // With no features, ProcFeatures keeps whatever value a new
                            // MonitoredProcess starts with.
                            if (monitoredProcess.ProcFeatures == null)
                            {
                                monitoredProcess.ProcFeatures = new HashSet<MonitoredProcFeature>();
                            }

                            foreach (XmlNode procFeatureNode in procFeaturesNodes)
                            {
                                MonitoredProcFeature monitoredProcFeature = new MonitoredProcFeature();

                                // A feature element with neither attribute is still added, with
                                // default ID and FeatureName.
                                foreach (XmlAttribute att in procFeatureNode.Attributes)
                                {
                                    switch (att.Name)
                                    {
                                        case "id":
                                            monitoredProcFeature.ID = int.Parse(att.Value);
                                            break;
                                        case "feature_name":
                                            monitoredProcFeature.FeatureName = att.Value;
                                            break;
                                    }
                                }

                                monitoredProcess.ProcFeatures.Add(monitoredProcFeature);
                            }
                        }

                        // Unreleased-product children are handled like features, except that the
                        // set is created inside the loop on its first pass.
                        var procUnreleasedNodes = node.SelectNodes("MONITORED_PROCESS_UNRELEASED");
                        if (procUnreleasedNodes != null && procUnreleasedNodes.Count > 0)
                        {
                            foreach (XmlNode procUnreleasedNode in procUnreleasedNodes)
                            {
                                if (monitoredProcess.ProcUnreleased == null)
                                {
                                    monitoredProcess.ProcUnreleased = new HashSet<MonitoredProcUnreleased>();
                                }

                                MonitoredProcUnreleased monitoredProcUnreleased = new MonitoredProcUnreleased();

                                foreach (XmlAttribute att in procUnreleasedNode.Attributes)
                                {
                                    switch (att.Name)
                                    {
                                        case "id":
                                            monitoredProcUnreleased.ID = int.Parse(att.Value);
                                            break;
                                        case "product_name":
                                            monitoredProcUnreleased.ProductName = att.Value;
                                            break;
                                    }
                                }

                                monitoredProcess.ProcUnreleased.Add(monitoredProcUnreleased);
                            }
                        }

                        // Each process element is added even if it had no recognised attributes,
                        // so its ID is then the default int value.
                        monitoredProcessToUpdate.Add(monitoredProcess);
                    }
                }
            }

            return monitoredProcessToUpdate;
        }

        /// <summary>
        /// Returns null when there is no ULM/CHANGED element. Otherwise it returns a four-slot
        /// array filled with that element's trimmed attribute values in document order, whatever
        /// the attribute names are. Example: two attributes give [v1, v2, null, null]. A fifth
        /// attribute throws IndexOutOfRangeException. The message type is not checked.
        /// </summary>
        public string[] IsListsChange()
        {
            string[] listOfChange = null;
            int indexOfAttribute = 0;

            // The path is relative to the document node, so it matches only when ULM is the root
            // element.
            XmlNode node = _xmlDoc.SelectSingleNode("ULM/CHANGED");
            if (node != null)
            {
                listOfChange = new string[4];
                foreach (XmlAttribute att in node.Attributes)
                {
                    listOfChange[indexOfAttribute] = att.Value.Trim();
                    indexOfAttribute++;
                }
            }
            return listOfChange;
        }

        /// <summary>
        /// Collects PARAM elements whose attribute value names the field, and takes the field's
        /// value from the element's inner XML. Returns null if any required field is missing. Any
        /// message type other than ADD_FEATURE_DESCRIPTION_REQUEST returns an empty instance, not null.
        /// </summary>
        public FeatureDescription AddFeatureDescription()
        {
            FeatureDescription featDescription = new FeatureDescription();
            // The PARAM list is selected before the type check, but it is only used inside it.
            XmlNodeList nodeList = _xmlDoc.SelectNodes("ULM/PARAM");
            if (_typeOfMessage == MessageType.ADD_FEATURE_DESCRIPTION_REQUEST)
            {
                foreach (XmlNode node in nodeList)
                {
                    // The switch tests the attribute's value, not its name. Any attribute on a
                    // PARAM whose value is "feature", "description" and so on picks the field, and
                    // a PARAM with several matching attributes is read more than once.
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        string attTypeValue = att.Value.Trim();
                        switch (attTypeValue)
                        {
                            case "feature":
                                if (IsFieldNull(node.InnerXml))
                                {
                                    // This continue moves to the next attribute of the same PARAM,
                                    // so a blank value leaves the field unset. That can make the
                                    // whole result null in the check below.
                                    continue;
                                }
                                featDescription.Feature = node.InnerXml.Trim();
                                break;
                            case "description":
                                if (IsFieldNull(node.InnerXml))
                                {
                                    continue;
                                }
                                featDescription.Description = node.InnerXml.Trim();
                                break;
                            case "vendor":
                                if (IsFieldNull(node.InnerXml))
                                {
                                    continue;
                                }
                                featDescription.Vendor = node.InnerXml.Trim();
                                break;
                            case "ispackage":
                                // The value is worked out before the blank check. "TRUE" or " true
                                // " gives '1', and any other non-blank text gives '0'.
                                char isPackage = '0';
                                if (node.InnerXml.Trim().ToLower() == "true")
                                {
                                    isPackage = '1';
                                }
                                if (IsFieldNull(node.InnerXml))
                                {
                                    continue;
                                }
                                featDescription.IsPackage = isPackage;
                                break;
                            case "packageid":
                                {
                                    if (IsFieldNull(node.InnerXml))
                                    {
                                        continue;
                                    }
                                    // Package is loaded from the repository and is null when the
                                    // ID refers to a non-package. A non-numeric ID throws from
                                    // Convert.ToInt32 inside GetPackageFeatureDescription.
                                    featDescription.Package = GetPackageFeatureDescription(node.InnerXml.Trim());
                                }
                                break;
                        }
                    }
                }

                // if not all the fields filled, feature description not valid
                if (featDescription.Feature == null || featDescription.Description == null || featDescription.Vendor == null
                    || featDescription.IsPackage == ' ')
                {
                    // Package is not among the required fields, so a description without a
                    // packageid PARAM is still returned.
                    featDescription = null;
                }
            }

            return featDescription;
        }

        /// <summary>
        /// Returns the trimmed inner XML of the first ULM/ID element, or "" when there is none. The
        /// text is not checked to be a number, and the message type is not checked.
        /// </summary>
        public string RemoveFeatureDescription()
        {
            string featID = "";
            XmlNode node = _xmlDoc.SelectSingleNode("ULM/ID");
            if (node != null)
            {
                featID = node.InnerXml.Trim();
            }
            return featID;
        }

        /// <summary>
        /// For UPDATE_FEATURE_DESCRIPTION_REQUEST, reads PARAM elements the same way as
        /// AddFeatureDescription, but adds an "id" field and has no required-field check. A partly
        /// filled object is returned as is. A packageid PARAM is ignored here. Other message types
        /// get a blank instance.
        /// </summary>
        public FeatureDescription UpdateFeatureDescription()
        {
            FeatureDescription featDescription = new FeatureDescription();
            XmlNodeList nodeList = _xmlDoc.SelectNodes("ULM/PARAM");
            if (_typeOfMessage == MessageType.UPDATE_FEATURE_DESCRIPTION_REQUEST)
            {
                foreach (XmlNode node in nodeList)
                {
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        switch (att.Value.Trim())
                        {
                            case "id":
                                int id;
                                try
                                {
                                    // A non-numeric id leaves ID at its default rather than
                                    // failing the request.
                                    if (int.TryParse(node.InnerXml.Trim(), out id))
                                    {
                                        featDescription.ID = id;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error("Can't convert the id feature update to integer", ex);
                                }
                                break;
                            case "feature":
                                if (IsFieldNull(node.InnerXml))
                                {
                                    // Here break leaves only the switch, which has the same effect
                                    // as continue in AddFeatureDescription: the blank field stays
                                    // unset and the next attribute is examined.
                                    break;
                                }
                                featDescription.Feature = node.InnerXml.Trim();
                                break;
                            case "description":
                                if (IsFieldNull(node.InnerXml))
                                {
                                    break;
                                }
                                featDescription.Description = node.InnerXml.Trim();
                                break;
                            case "vendor":
                                if (IsFieldNull(node.InnerXml))
                                {
                                    break;
                                }
                                featDescription.Vendor = node.InnerXml.Trim();
                                break;
                            case "ispackage":
                                // Same mapping as in AddFeatureDescription: only "true" in any
                                // letter case gives '1'.
                                char isPackage = '0';
                                if (node.InnerXml.Trim().ToLower() == "true")
                                {
                                    isPackage = '1';
                                }
                                if (IsFieldNull(node.InnerXml))
                                {
                                    break;
                                }
                                featDescription.IsPackage = isPackage;
                                break;
                        }
                    }
                }
            }
            return featDescription;
        }

        /// <summary>
        /// int.Parse throws on "" or non-numeric text. For example, it throws on the "" that
        /// RemoveFeatureDescription returns when ULM/ID is missing.
        /// </summary>
        public int GetFeatureDescriptionID(string featID)
        {
            return int.Parse(featID);
        }

        /// <summary>
        /// Whitespace-only counts as empty, so "  " gives true and " x " gives false. A null
        /// argument would throw NullReferenceException from Trim.
        /// </summary>
        public bool IsFieldNull(string fieldValue)
        {
            bool isNull = false;
            if (fieldValue.Trim() == "") isNull = true;
            return isNull;
        }

        /// <summary>
        /// Returns a package ID only for GET_FEATURES_PER_PACKAGE_REQUEST. It reads just the first
        /// ULM/PARAM, whose first attribute must have the value "packageid" whatever the
        /// attribute's name, and whose inner XML must parse as an int.
        /// </summary>
        public string GetPackageID()
        {
            string packageID = "";
            XmlNode node = _xmlDoc.SelectSingleNode("ULM/PARAM");
            XmlAttributeCollection AttCollection = null;
            if (node != null)
            {
                AttCollection = node.Attributes;
            }

            int res;
            // The checks run left to right, so the attribute is never indexed when the node or its
            // attributes are missing.
            if (_typeOfMessage == MessageType.GET_FEATURES_PER_PACKAGE_REQUEST && AttCollection != null && AttCollection[0].Value.Trim() == "packageid" && int.TryParse(node.InnerXml.Trim(), out res))
            {
                // Round-tripping through int normalises the text. Example: " 007 " parses to 7 and
                // is returned as "7".
                packageID = res.ToString().Trim();
            }
            return packageID;
        }

        /// <summary>
        /// Opens a new repository for CustomerName on each call and loads the description by
        /// numeric ID. The result is returned only when its IsPackage flag is '1'; otherwise the
        /// method returns null.
        /// </summary>
        public FeatureDescription GetPackageFeatureDescription(string featID)
        {
            FeatureDescription feat = null;
            FeatureDescriptionRepository featRepos = new FeatureDescriptionRepository(CustomerName);
            var featDescr = featRepos.GetByID(Convert.ToInt32(featID));
            if (featDescr.IsPackage == '1')
            {
                feat = featDescr;
            }

            return feat;
        }

        /// <summary>
        /// Reads ULM/PACKAGEID without checking the message type. -1 means no usable ID. A missing
        /// element makes node null, and the resulting exception is caught and logged, so -1 is
        /// returned in that case as well.
        /// </summary>
        public int GetPackageIdForUpdateFeaturesPerPackage()
        {
            int packageID = -1;
            XmlNode node = _xmlDoc.SelectSingleNode("ULM/PACKAGEID");
            try
            {
                int res;
                if (int.TryParse(node.InnerXml.Trim(), out res))
                {
                    packageID = res;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("can't convert the string to integer", ex);
            }

            return packageID;
        }

        /// <summary>
        /// Collects every ULM/ID that parses as an int, in document order. Non-numeric entries are
        /// skipped silently and duplicates are kept. The message type is not checked.
        /// </summary>
        public List<int> GetPackageListToUpdate()
        {
            List<int> packageIDsToUpdate = new List<int>();
            XmlNodeList idNodes = _xmlDoc.SelectNodes("ULM/ID");
            foreach (XmlNode node in idNodes)
            {
                try
                {
                    int res;
                    if (int.TryParse(node.InnerXml.Trim(), out res))
                    {
                        packageIDsToUpdate.Add(res);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("can't convert the id string to integer and add it to the list of features package to update", ex);
                }
            }
            return packageIDsToUpdate;
        }

        /// <summary>
        /// Serves both GET_QUERY_DATA_REQUEST and DELETE_QUERY_REQUEST. It returns -1 for other
        /// types, a missing ULM/ID, or non-numeric text; the last case is also logged.
        /// </summary>
        public int GetQueryID()
        {
            int queryID = -1;
            if (_typeOfMessage == MessageType.GET_QUERY_DATA_REQUEST ||
                 _typeOfMessage == MessageType.DELETE_QUERY_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("ULM/ID");
                try
                {
                    if (node != null)
                    {
                        int res;
                        if (int.TryParse(node.InnerXml.Trim(), out res))
                        {
                            queryID = res;
                        }
                        else
                        {
                            _logger.Error(string.Format("Query id: {0} is not an integer", node.InnerXml.Trim()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Can't get query id", ex);
                }
            }

            return queryID;
        }

        /// <summary>
        /// Returns null unless the type is ADD_QUERY_REQUEST and all three elements exist. Empty
        /// elements still count as present, so blank names can pass.
        /// </summary>
        public UserSaveQuery AddQuery()
        {
            UserSaveQuery query = null;
            if (_typeOfMessage == MessageType.ADD_QUERY_REQUEST)
            {
                XmlNode nodeQueryName = _xmlDoc.SelectSingleNode("ULM/QUERYNAME");
                XmlNode nodeTabName = _xmlDoc.SelectSingleNode("ULM/TABNAME");
                XmlNode nodeQuery = _xmlDoc.SelectSingleNode("ULM/QUERY");

                // if all the fields specify, add a new query
                if (nodeQueryName != null && nodeTabName != null && nodeQuery != null)
                {
                    query = new UserSaveQuery();
                    query.QueryName = nodeQueryName.InnerXml.Trim();
                    query.TabName = nodeTabName.InnerXml.Trim();
                    // InnerXml keeps the query's child markup as a string, so an XML query body is
                    // stored unparsed.
                    query.XmlQueryData = nodeQuery.InnerXml.Trim();
                }
            }
            return query;
        }

        /// <summary>
        /// Returns the trimmed tab name for GET_QUERY_NAMES_REQUEST. A missing element, a blank
        /// one, or another message type gives "".
        /// </summary>
        public string GetQueriesNameByTab()
        {
            string tabName = "";
            XmlNode nodeTabName = _xmlDoc.SelectSingleNode("ULM/TABNAME");

            if (_typeOfMessage == MessageType.GET_QUERY_NAMES_REQUEST && nodeTabName != null)
            {
                if (nodeTabName.InnerXml.Trim() != "")
                {
                    tabName = nodeTabName.InnerXml.Trim();
                }
            }
            return tabName;
        }

        /// <summary>
        /// Paging is attached for every message type. Filters are filled only for
        /// GET_USER_DENIALS_CHART_REQUEST, and a list stays null when its filter is absent, not empty.
        /// </summary>
        public DenialChartRequest GetDenialsChartRequest()
        {
            DenialChartRequest request = new DenialChartRequest();
            // Paging is attached before the type check, which is why every message type gets it.
            request.BaseInfo.PagingData = Paging;
            if (_typeOfMessage == MessageType.GET_USER_DENIALS_CHART_REQUEST)
            {
                // Selecting text() returns the PARAM's text children. A PARAM with empty content
                // has no text node and adds nothing. Values are not trimmed here, unlike group
                // IDs.
                XmlNodeList usernamesNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='username']/text()");

                if (usernamesNodeList != null && usernamesNodeList.Count > 0)
                {
                    request.UserNames = new List<string>();

                    foreach (XmlNode node in usernamesNodeList)
                    {
                        request.UserNames.Add(node.Value);
                    }
                }

                XmlNodeList groupIDsNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='group']/text()");
                if (groupIDsNodeList != null && groupIDsNodeList.Count > 0)
                {
                    request.GroupIDS = new List<int>();

                    foreach (XmlNode node in groupIDsNodeList)
                    {
                        // Blank group values are skipped, but a non-numeric one throws from
                        // Convert.ToInt32 and is not caught here.
                        if (!string.IsNullOrWhiteSpace(node.Value))
                            request.GroupIDS.Add(Convert.ToInt32(node.Value.Trim()));
                    }
                }

                XmlNodeList workstationNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/PARAM[@name='workstation']/text()");
                if (workstationNodeList != null && workstationNodeList.Count > 0)
                {
                    request.Workstations = new List<string>();

                    foreach (XmlNode node in workstationNodeList)
                    {
                        request.Workstations.Add(node.Value);
                    }

                }

                XmlNodeList featuresNodeList = _xmlDoc.SelectNodes("/ULM/PARAMETERS/FEATURE");
                if (featuresNodeList != null && featuresNodeList.Count > 0)
                {
                    request.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode node in featuresNodeList)
                    {
                        XmlAttribute featNameAtt = node.Attributes["name"];
                        XmlAttribute featVersionAtt = node.Attributes["version"];
                        LicenseTypes? xmlLicenseType = ParseLicenseTypeAttribute(node, "license_type");
                        XmlAttribute featServerNameAtt = node.Attributes["server"];
                        XmlAttribute featVendorAtt = node.Attributes["vendor"];

                        // A FEATURE needs a non-blank name attribute to be added. A missing
                        // version becomes "", while a missing server or vendor stays null.
                        if (featNameAtt != null && featNameAtt.Value.Trim() != "")
                        {
                            request.Features.Add(new FeatureVendorServer()
                            {
                                Server = featServerNameAtt == null ? null : featServerNameAtt.Value.Trim(),
                                Vendor = featVendorAtt == null ? null : featVendorAtt.Value.Trim(),
                                Feature = featNameAtt.Value.Trim(),
                                Version = featVersionAtt == null ? "" : featVersionAtt.Value.Trim(),
                                LicenseType = xmlLicenseType
                            });
                        }
                    }
                }

                // Only the first matching PARAM is used for single-valued filters, and its text is
                // taken untrimmed.
                XmlNode serverNameNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='server']/text()");
                if (serverNameNode != null)
                {
                    request.ServerName = serverNameNode.Value;
                }

                XmlNode vendorNameNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='vendor']/text()");
                if (vendorNameNode != null)
                {
                    request.Vendor = vendorNameNode.Value;
                }

                XmlNode startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (startTimeNode != null && startTimeNode.Value.Trim() != "")
                {
                    // Blank times are skipped. Non-blank ones are converted from the user's time
                    // zone to UTC by the shared helper.
                    request.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(startTimeNode.Value.Trim());
                }

                XmlNode endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (endTimeNode != null && endTimeNode.Value.Trim() != "")
                {
                    request.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(endTimeNode.Value.Trim());
                }

                XmlNode groupBy = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='group_by']/text()");
                // Unlike the other checks, this one compares the untrimmed value with "", so a
                // whitespace-only group_by is kept.
                if (groupBy != null && groupBy.Value != "")
                {
                    request.GroupBy = groupBy.Value;
                }
                // Defaults to true. A non-blank value turns it off unless it is exactly "1".
                // Example: "0" or "yes" both give false, and a missing PARAM keeps true.
                request.GetTrueDenialsOnly = true;
                XmlNode denialsOnly = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='true_denials_only']/text()");
                if (denialsOnly != null && denialsOnly.Value.Trim() != "")
                {
                    request.GetTrueDenialsOnly = (denialsOnly.Value.Trim() == "1");
                }

                XmlNode errorSearch = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='error_search']/text()");
                if (errorSearch != null && errorSearch.Value.Trim() != "")
                {
                    request.SearchByError = errorSearch.Value.Trim();
                }

                XmlNodeList denialCategoriesNodes = _xmlDoc.SelectNodes("/ULM/PARAMETERS/CATEGORY");
                if (denialCategoriesNodes != null && denialCategoriesNodes.Count > 0)
                {
                    // The list is created before parsing and the exception is caught outside the
                    // loop. An unknown category therefore stops parsing at that point but keeps
                    // earlier entries. Example: A, bogus, B yields a list holding only A, and a
                    // warning is logged.
                    try
                    {
                        request.DenialCategories = new List<BravaTia.Shared.Public.Enums.DenialCategory>();
                        foreach (XmlNode node in denialCategoriesNodes)
                        {
                            request.DenialCategories.Add((BravaTia.Shared.Public.Enums.DenialCategory)Enum.Parse(typeof(BravaTia.Shared.Public.Enums.DenialCategory), node.InnerText.Trim()));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Failed parsing the error message request, message: " + ex);
                    }
                }

                request.LicenseTypes = ParseLicenseTypes("/ULM/PARAMETERS/LICENSE_TYPE");

                // Blank ADDITIONAL_KEY elements are dropped, and kept values are trimmed. The list
                // exists whenever any such element is present, even if all of them were blank.
                XmlNodeList additionalKeys = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                if (additionalKeys != null && additionalKeys.Count > 0)
                {
                    request.AdditionalKey = new List<string>();
                    foreach (XmlNode node in additionalKeys)
                    {
                        if (!string.IsNullOrWhiteSpace(node.InnerText.Trim()))
                            request.AdditionalKey.Add(node.InnerText.Trim());
                    }
                }
            }
            return request;
        }

        /// <summary>
        /// For CLOSE_APPLICATION_REQUEST, fills each field from the first PARAM with that name. A
        /// missing or empty PARAM leaves the field at its default. Other message types get a blank
        /// request.
        /// </summary>
        public AppShutRequest GetAppShutRequest()
        {
            var request = new AppShutRequest();

            if (_typeOfMessage == MessageType.CLOSE_APPLICATION_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='username']/text()");
                if (node != null)
                {
                    request.UserName = node.Value;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='workstation']/text()");
                if (node != null)
                {
                    // The workstation is lower-cased, while user, server, vendor and feature are
                    // passed through untrimmed and with their case unchanged.
                    request.Workstation = node.Value.ToLower();
                }
                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='server']/text()");
                if (node != null)
                {
                    request.ServerName = node.Value;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='vendor']/text()");
                if (node != null)
                {
                    request.Vendor = node.Value;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='feature']/text()");
                if (node != null)
                {
                    request.FeatureName = node.Value;
                }
                node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='handle']/text()");
                if (node != null)
                {
                    // A non-numeric handle throws FormatException from int.Parse, which is not
                    // caught here.
                    request.Handle = int.Parse(node.Value);
                }
            }

            return request;
        }

        /// <summary>
        /// Returns the trimmed inner XML of the username PARAM for GET_USER_DESCRIPTION_REQUEST, or
        /// "" otherwise. InnerXml keeps entity escapes, so "a&amp;amp;b" is returned as written
        /// rather than as "a&amp;b".
        /// </summary>
        public string GetUserName()
        {
            string userName = "";
            if (_typeOfMessage == MessageType.GET_USER_DESCRIPTION_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='username']");
                if (node != null && node.InnerXml != "")
                {
                    userName = node.InnerXml.Trim();
                }
            }
            return userName;
        }

        /// <summary>
        /// For DELETE_WORKSTATIONS_REQUEST, takes the trimmed value of the first attribute of each
        /// WORKSTATION element, whatever that attribute's name. Order and duplicates are kept.
        /// </summary>
        public List<string> GetWorkstationsList()
        {
            List<string> wList = new List<string>();
            if (_typeOfMessage == MessageType.DELETE_WORKSTATIONS_REQUEST)
            {
                XmlNodeList wNodes = _xmlDoc.SelectNodes("/ULM/WORKSTATIONS/WORKSTATION");
                if (wNodes != null && wNodes.Count > 0)
                {
                    foreach (XmlNode node in wNodes)
                    {
                        XmlAttributeCollection wCol = node.Attributes;
                        if (wCol[0] != null)
                        {
                            wList.Add(wCol[0].Value.Trim());
                        }
                    }
                }
            }
            return wList;
        }

        /// <summary>
        /// For CLEAR_EASYADMIN_ALERTS_REQUEST, collects every ULM/ID that parses as an int,
        /// skipping others silently. The list is empty for other message types.
        /// </summary>
        public List<int> GetAlertsIdList()
        {
            List<int> alertsIDs = new List<int>();
            if (_typeOfMessage == MessageType.CLEAR_EASYADMIN_ALERTS_REQUEST)
            {
                XmlNodeList idNodes = _xmlDoc.SelectNodes("/ULM/ID");
                foreach (XmlNode node in idNodes)
                {
                    try
                    {
                        int res;
                        if (int.TryParse(node.InnerXml.Trim(), out res))
                        {
                            alertsIDs.Add(res);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("can't convert the string " + node.InnerXml.Trim() + " to integer", ex);
                    }
                }
            }
            return alertsIDs;
        }

        /// <summary>
        /// Serves both the page request and the count request, so both see the same filters. Paging
        /// is attached only for these two types.
        /// </summary>
        public UsersForPageRequest GetUsersForPage()
        {
            UsersForPageRequest request = new UsersForPageRequest();
            if (_typeOfMessage == MessageType.GET_USERS_FOR_PAGE_REQUEST || _typeOfMessage == MessageType.COUNT_USERS_FOR_PAGE_REQUEST)
            {
                request.BaseInfo.PagingData = Paging;

                //Check if show disabled node exist and get its value
                XmlNode showDisabledUsersNode = _xmlDoc.SelectSingleNode("/ULM/SHOW_DISABLED");
                // ShowDisabled changes only for "true" or "false" in any letter case. Any other
                // non-blank text leaves the request's default.
                if (showDisabledUsersNode != null && showDisabledUsersNode.InnerXml.Trim() != "")
                {
                    if (showDisabledUsersNode.InnerXml.Trim().ToLower() == "true")
                    {
                        request.ShowDisabled = true;
                    }
                    if (showDisabledUsersNode.InnerXml.Trim().ToLower() == "false")
                    {
                        request.ShowDisabled = false;
                    }
                }

                //Check if group ID node exist and get its value
                XmlNode groupIDUsersNode = _xmlDoc.SelectSingleNode("/ULM/GROUPID");
                if (groupIDUsersNode != null && groupIDUsersNode.InnerXml.Trim() != "")
                {
                    // A non-numeric GROUPID, ROLEID or PROJECTID throws from int.Parse. Missing or
                    // blank elements leave the field at its default.
                    request.GroupID = int.Parse(groupIDUsersNode.InnerXml.Trim());
                }

                //Check if role ID node exist and get its value
                XmlNode roleIDUsersNode = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (roleIDUsersNode != null && roleIDUsersNode.InnerXml.Trim() != "")
                {
                    request.RoleID = int.Parse(roleIDUsersNode.InnerXml.Trim());
                }

                //Check if project ID node exist and get its value
                XmlNode projectIDUsersNode = _xmlDoc.SelectSingleNode("/ULM/PROJECTID");
                if (projectIDUsersNode != null && projectIDUsersNode.InnerXml.Trim() != "")
                {
                    request.ProjectID = int.Parse(projectIDUsersNode.InnerXml.Trim());
                }             
            }

            return request;
        }

        /// <summary>
        /// Returns null unless the type is GET_CHILD_GROUPS_REQUEST and SHOW_DISABLED exists. The
        /// request is only created in that branch.
        /// </summary>
        public ChildGroupsRequest GetChildGroupsRequest()
        {
            ChildGroupsRequest getChildGroupsRequest = null;

            if (this._typeOfMessage == MessageType.GET_CHILD_GROUPS_REQUEST)
            {
                // parent ID
                XmlNode showDisabled = _xmlDoc.SelectSingleNode("//ULM/SHOW_DISABLED");
                if (showDisabled != null)
                {
                    getChildGroupsRequest = new ChildGroupsRequest();
                    // Convert.ToBoolean accepts "true" or "false" in any letter case. "1" or "yes"
                    // throw FormatException.
                    getChildGroupsRequest.ShowDisabled = Convert.ToBoolean(showDisabled.InnerText.Trim());

                    //Check if parent ID node exist and get its value
                    XmlNode parentIDNode = _xmlDoc.SelectSingleNode("//ULM/PARENT_ID");
                    if (parentIDNode != null && parentIDNode.InnerText.Trim() != "")
                    {
                        // The exact text "logicalRoot" leaves ParentID as the new request has it.
                        // Any other non-blank text must be an int, or Convert.ToInt32 throws.
                        if (parentIDNode.InnerText != "logicalRoot")
                        {
                            getChildGroupsRequest.ParentID = Convert.ToInt32(parentIDNode.InnerText.Trim());
                        }
                    }
                    else
                    {
                        // A missing or blank PARENT_ID is set to null explicitly.
                        getChildGroupsRequest.ParentID = null;
                    }
                }

                // sender type
                XmlNode requestSenderTypeNode = _xmlDoc.SelectSingleNode("//ULM/SENDER_TYPE");
                // If SHOW_DISABLED was missing, the request is still null at this point, so a
                // SENDER_TYPE element is ignored. An unknown sender type maps
                // to None.
                if (getChildGroupsRequest != null && requestSenderTypeNode != null && requestSenderTypeNode.InnerText.Trim() != "")
                {
                    PermissibleEntityType senderType;
                    // Enum.TryParse here is case-sensitive, so "none" would not match a member
                    // named None. It also accepts numeric strings.
                    getChildGroupsRequest.RequestSenderType =  Enum.TryParse<PermissibleEntityType>(requestSenderTypeNode.InnerText.Trim(), out senderType) ? senderType : PermissibleEntityType.None;
                }
            }            

            return getChildGroupsRequest;
        }

        /// <summary>
        /// For the add and delete users-to-group types, ULM/GROUPID must exist and hold an int.
        /// Otherwise a NullReferenceException or FormatException reaches the caller. Other types
        /// give -1.
        /// </summary>
        public int GetGroupID()
        {
            int groupID = -1;
            if (_typeOfMessage == MessageType.DELETE_USERS_FROM_GROUP_REQUEST
                || _typeOfMessage == MessageType.ADD_USERS_TO_GROUP_REQUEST)
            {
                groupID = int.Parse(_xmlDoc.SelectSingleNode("/ULM/GROUPID").InnerXml.Trim());
            }
            return groupID;
        }

        /// <summary>
        /// Every USERID must parse, or int.Parse throws and no list is returned. Unlike
        /// GetACLUsersID, duplicates are kept.
        /// </summary>
        public List<int> GetUsersID()
        {
            List<int> usersID = new List<int>();
            if (_typeOfMessage == MessageType.DELETE_USERS_FROM_GROUP_REQUEST
                || _typeOfMessage == MessageType.ADD_USERS_TO_GROUP_REQUEST)
            {
                foreach (XmlNode userIDNode in _xmlDoc.SelectNodes("/ULM/USERS/USERID"))
                {
                    usersID.Add(int.Parse(userIDNode.InnerXml.Trim()));
                }
            }
            return usersID;
        }

        #region Roles and Resources
        /// <summary>
        /// Reads the name as InnerXml while the description uses InnerText, so escapes differ.
        /// Example: "R&amp;amp;D" stays "R&amp;amp;D" as a name but becomes "R&amp;D" as a
        /// description.
        /// </summary>
        public string GetACLRoleName()
        {
            string roleName = "";
            if (_typeOfMessage == MessageType.ADD_ROLE_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/NAME");
                if (node != null)
                {
                    roleName = node.InnerXml.Trim();
                }
            }
            return roleName;
        }

        public string GetACLRoleDescription()
        {
            string roleDescrip = "";
            if (_typeOfMessage == MessageType.ADD_ROLE_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/DESCRIPTION");
                if (node != null)
                {
                    roleDescrip = node.InnerText.Trim();
                }
            }
            return roleDescrip;
        }

        /// <summary>
        /// -1 for other message types or when ULM/ID is missing. Otherwise the value is whatever
        /// ServerTools.ConvertToInt returns for the trimmed text.
        /// </summary>
        public int GetACLEditRoleID()
        {
            int roleID = -1;
            if (_typeOfMessage == MessageType.GET_EDIT_ROLE_PAGE_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/ID");
                if (node != null)
                {
                    roleID = ServerTools.ConvertToInt(node.InnerXml.Trim());
                }
            }
            return roleID;
        }

        /// <summary>
        /// Same read as GetACLRoleName, but gated on GET_EDIT_ROLE_PAGE_REQUEST.
        /// </summary>
        public string GetACLEditRoleName()
        {
            string roleName = "";
            if (_typeOfMessage == MessageType.GET_EDIT_ROLE_PAGE_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/NAME");
                if (node != null)
                {
                    roleName = node.InnerXml.Trim();
                }
            }
            return roleName;
        }

        /// <summary>
        /// Same InnerText read as GetACLRoleDescription, gated on the edit-role page type.
        /// </summary>
        public string GetACLEditRoleDescription()
        {
            string roleDescrip = "";
            if (_typeOfMessage == MessageType.GET_EDIT_ROLE_PAGE_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/DESCRIPTION");
                if (node != null)
                {
                    roleDescrip = node.InnerText.Trim();
                }
            }
            return roleDescrip;
        }

        /// <summary>
        /// Returns the resource name for CS_ADD_ACL_RESOURCE, or "" otherwise.
        /// </summary>
        public string GetACLResourceName()
        {
            string resName = "";
            if (_typeOfMessage == MessageType.CS_ADD_ACL_RESOURCE)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/NAME");
                if (node != null)
                {
                    resName = node.InnerXml.Trim();
                }
            }
            return resName;
        }

        /// <summary>
        /// Unlike the role description, the resource description is read as InnerXml, so entity
        /// escapes and child markup are kept.
        /// </summary>
        public string GetACLResourceDescription()
        {
            string resDescrip = "";
            if (_typeOfMessage == MessageType.CS_ADD_ACL_RESOURCE)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/DESCRIPTION");
                if (node != null)
                {
                    resDescrip = node.InnerXml.Trim();
                }
            }
            return resDescrip;
        }

        /// <summary>
        /// Reads the admin login name as InnerXml for EDIT_ADMIN_LOGIN_REQUEST, or "" for other
        /// types.
        /// </summary>
        public string GetAdminLoginName()
        {
            string adminLoginName = "";
            if (_typeOfMessage == MessageType.EDIT_ADMIN_LOGIN_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/NAME");
                if (node != null)
                {
                    adminLoginName = node.InnerXml.Trim();
                }
            }
            return adminLoginName;
        }
        /// <summary>
        /// The password is read as InnerText and trimmed, so leading and trailing spaces are not
        /// kept. Matching it against the REPWD value is not done here.
        /// </summary>
        public string GetAdminLoginPWD()
        {
            string pwdAdminLogin = "";
            if (_typeOfMessage == MessageType.EDIT_ADMIN_LOGIN_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/PWD");
                if (node != null)
                {
                    pwdAdminLogin = node.InnerText.Trim();
                }
            }
            return pwdAdminLogin;
        }
        /// <summary>
        /// Read like GetAdminLoginPWD from ULM/REPWD, so both values are trimmed the same way
        /// before any comparison.
        /// </summary>
        public string GetAdminLoginRePWD()
        {
            string rePwdAdminLogin = "";
            if (_typeOfMessage == MessageType.EDIT_ADMIN_LOGIN_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/REPWD");
                if (node != null)
                {
                    rePwdAdminLogin = node.InnerText.Trim();
                }
            }
            return rePwdAdminLogin;
        }

        /// <summary>
        /// nodeName is appended to "/ULM/" as raw XPath, so "PWD" selects /ULM/PWD. Only
        /// CHANGE_REGULARUSER_PASSWORD_REQUEST returns a value; other types give "".
        /// </summary>
        public string GetRegularUserNode(string nodeName)
        {
            string nodeValue = "";
            if (_typeOfMessage == MessageType.CHANGE_REGULARUSER_PASSWORD_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/" + nodeName);
                if (node != null)
                {
                    nodeValue = node.InnerText.Trim();
                }
            }
            return nodeValue;
        }

        /// <summary>
        /// For ADD_ROLES_TO_USER_REQUEST, converts each ROLE entry and drops entries that give -1,
        /// as well as repeats. The first occurrence keeps its place: 3, 5, 3 gives [3, 5].
        /// </summary>
        public List<int> GetACLRolesID()
        {
            List<int> rolesID = new List<int>();
            if (_typeOfMessage == MessageType.ADD_ROLES_TO_USER_REQUEST)
            {
                XmlNodeList idNodes = _xmlDoc.SelectNodes("/ULM/ROLES/ROLE");
                if (idNodes != null)
                {
                    foreach (XmlNode node in idNodes)
                    {
                        int roleID = ServerTools.ConvertToInt(node.InnerXml.Trim());
                        if (roleID != -1 && !rolesID.Contains(roleID))
                        {
                            rolesID.Add(roleID);
                        }
                    }
                }
            }
            return rolesID;
        }

        /// <summary>
        /// The user that GetACLRolesID's roles are meant for. Gives -1 when the type differs or
        /// ULM/USERID is missing.
        /// </summary>
        public int GetACLUserID()
        {
            int userID = -1;
            if (_typeOfMessage == MessageType.ADD_ROLES_TO_USER_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/USERID");
                if (node != null)
                {
                    userID = ServerTools.ConvertToInt(node.InnerXml.Trim());
                }
            }
            return userID;
        }

        /// <summary>
        /// The single role for ADD_ROLE_TO_USERS_REQUEST, paired with the user list from
        /// GetACLUsersID. Gives -1 when the type differs or ULM/ROLEID is missing.
        /// </summary>
        public int GetACLRoleID()
        {
            int roleID = -1;
            if (_typeOfMessage == MessageType.ADD_ROLE_TO_USERS_REQUEST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("/ULM/ROLEID");
                if (node != null)
                {
                    roleID = ServerTools.ConvertToInt(node.InnerXml.Trim());
                }
            }
            return roleID;
        }

        /// <summary>
        /// Mirrors GetACLRolesID for users. Entries that convert to -1 are dropped, repeats are
        /// removed, and first-seen order is kept.
        /// </summary>
        public List<int> GetACLUsersID()
        {
            List<int> usersID = new List<int>();
            if (_typeOfMessage == MessageType.ADD_ROLE_TO_USERS_REQUEST)
            {
                XmlNodeList idNodes = _xmlDoc.SelectNodes("/ULM/USERS/USER");
                if (idNodes != null)
                {
                    foreach (XmlNode node in idNodes)
                    {
                        int userID = ServerTools.ConvertToInt(node.InnerXml.Trim());
                        if (userID != -1 && !usersID.Contains(userID))
                        {
                            usersID.Add(userID);
                        }
                    }
                }
            }
            return usersID;
        }
        #endregion
    }
}
