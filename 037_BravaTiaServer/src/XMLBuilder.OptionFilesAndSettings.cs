/*
 * Builds the XML reply strings the server sends about option files, hosts, host groups, IP
 * entries, features, policies, license server configurations and agent or project settings. Each
 * message builder creates a new XmlDocument, adds a root element named by ULM, then a MESSAGE
 * element whose "type" attribute holds a MessageTypes value, then payload elements, and returns
 * the serialized text. The builders keep no shared state, so calls are independent and can come in
 * any order. The policy message first calls BuildDefaultPolicy, which uses PolicyExists. The
 * license server message goes through CreateServersNode and CreateServerElement, and
 * CreateServersNode logs and skips any entry that throws.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.Xml;

namespace BravaTia.Server
{
    /// <summary>
    /// Allows to build specific XML messages
    /// </summary>
    public sealed partial class XMLBuilder : BaseBuilder
    {   
        /// <summary>
        /// Builds the full options files list message.
        /// </summary>
        /// <returns></returns>
        public static string BuildOptFilesListMessage(System.Collections.Generic.IList<OptionFile> lstOptFiles, bool isOptFileLicensed)
        {
            // The builders below share this layout: root element, then a MESSAGE element whose
            // type attribute tells the receiver how to read the sibling elements that follow it.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.FULL_OPTFILES_REQUEST.ToString());
            root.AppendChild(xMsg);

            XmlElement xOptFiles = doc.CreateElement("OPTFILES");
            // The licensed flag is sent as "1" or "0". The same flag also controls the IsModified
            // and override_on_license_server attributes of each file below.
            xOptFiles.SetAttribute("licensed", isOptFileLicensed ? "1" : "0");
            root.AppendChild(xOptFiles);
            
            // A null list still produces an OPTFILES element, with no children, rather than an
            // error.
            if (lstOptFiles != null)
            {
                foreach (OptionFile optFile in lstOptFiles)
                {
                    XmlElement xOptFile = doc.CreateElement("OPTFILE");
                    xOptFile.SetAttribute("OptFileId", optFile.ID.ToString());
                    // The server attribute falls back to an empty string when the file has no
                    // parent server or that server has no description.
                    xOptFile.SetAttribute("server", (optFile.ParentServer != null && optFile.ParentServer.Description != null) ? optFile.ParentServer.Description : "");
                    // The port attribute is always sent empty in this message.
                    xOptFile.SetAttribute("port", "");
                    xOptFile.SetAttribute("vendor", (optFile.Vendor != null) ? optFile.Vendor : "");
                    xOptFile.SetAttribute("description", (optFile.Description != null) ? optFile.Description : "");
                    // "1" only when all three hold: the licensed flag is set, the override char is
                    // '1' and the modified char is '1'. For example, licensed with override '1'
                    // and IsModified '0' gives "0".
                    xOptFile.SetAttribute("IsModified", (isOptFileLicensed && optFile.OverrideOnLicenseServer == '1' && optFile.IsModified == '1') ? "1" : "0");
                    // '1' gives "1", and any other char is sent as its own text. For example, '0'
                    // gives "0", so the output is the char in both cases.
                    xOptFile.SetAttribute("enableAutoUpdate", optFile.EnableAutoUpdate == '1' ? "1" : optFile.EnableAutoUpdate.ToString());
                    xOptFile.SetAttribute("updateTime", (optFile.UpdateTime != null) ? optFile.UpdateTime : "");
                    // When not licensed, the override flag is forced to "0" whatever char is
                    // stored.
                    xOptFile.SetAttribute("override_on_license_server", isOptFileLicensed ? optFile.OverrideOnLicenseServer.ToString() : "0");
                    xOptFiles.AppendChild(xOptFile);
                }
            }

            // OuterXml carries no XML declaration because none was added to the document.
            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the full hosts for autocomplete
        /// </summary>
        /// <returns></returns>
        public static String BuildFullHostsMessage(ICollection<Computer> lstHosts)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.FULL_HOSTS_REQUEST.ToString());
            root.AppendChild(xMsg);

            XmlElement xHosts = doc.CreateElement("HOSTS");
            root.AppendChild(xHosts);

            // A null host collection yields an empty HOSTS element.
            if (lstHosts != null)
            {
                foreach (Computer comp in lstHosts)
                {
                    XmlElement xHost = doc.CreateElement("HOST");
                    // Hostname and IP are copied as they are, with no trimming or fallback.
                    xHost.SetAttribute("name", comp.Hostname);
                    xHost.SetAttribute("ip", comp.IP);
                    xHosts.AppendChild(xHost);
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the full host groups message
        /// </summary>
        /// <returns></returns>
        public static String BuildFullHostGroupsMessage(IList<Group> lstHostGroups)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.FULL_HOSTGROUPS_REQUEST.ToString());
            root.AppendChild(xMsg);

            XmlElement xGroups = doc.CreateElement("HOST_GROUPS");
            root.AppendChild(xGroups);

            // A null group list yields an empty HOST_GROUPS element.
            if (lstHostGroups != null)
            {
                foreach (Group grp in lstHostGroups)
                {
                    XmlElement xGrp = doc.CreateElement("HOST_GROUP");
                    xGrp.SetAttribute("id", grp.ID.ToString());
                    xGrp.SetAttribute("name", grp.GroupName);
                    xGroups.AppendChild(xGrp);
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the full IPs message
        /// </summary>
        /// <returns></returns>
        public static String BuildFullIPsMessage(IList<OptInternet> lstIPs)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.FULL_IPS_REQUEST.ToString());
            root.AppendChild(xMsg);

            XmlElement xIPs = doc.CreateElement("IPS");
            root.AppendChild(xIPs);

            if (lstIPs != null)
            {
                foreach (OptInternet ip in lstIPs)
                {
                    XmlElement xIP = doc.CreateElement("IP");

                    // The nullable ID is formatted and trimmed when present, and sent as an empty
                    // string when absent, so the id attribute is always written.
                    if (ip.ID.HasValue)
                    {
                        xIP.SetAttribute("id", ip.ID.ToString().Trim());
                    }
                    else
                    {
                        xIP.SetAttribute("id", "");
                    }

                    // A null IP likewise becomes an empty string, so every IP element has both
                    // attributes.
                    if (ip.IP != null)
                    {
                        xIP.SetAttribute("ip", ip.IP);
                    }
                    else
                    {
                        xIP.SetAttribute("ip", "");
                    }

                    xIPs.AppendChild(xIP);
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the option file removed message
        /// </summary>
        /// <returns></returns>
        public static String BuildOptionFileRemovedMessage(int iOptFileID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.REMOVE_OPTFILE.ToString());
            root.AppendChild(xMsg);

            // The OPTFILE element sits directly under the root next to MESSAGE. Here it carries
            // "id", while the list message above uses "OptFileId".
            XmlElement xOptFile = doc.CreateElement("OPTFILE");
            xOptFile.SetAttribute("id", iOptFileID.ToString());
            root.AppendChild(xOptFile);

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the user removed message
        /// </summary>
        /// <returns></returns>
        public static String BuildUserRemovedMessage(int iID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.REMOVE_USER.ToString());
            root.AppendChild(xMsg);

            // Same layout as the option file removal. The USER element carries the removed id.
            XmlElement xOptFile = doc.CreateElement("USER");
            xOptFile.SetAttribute("id", iID.ToString());
            root.AppendChild(xOptFile);

            return doc.OuterXml;
        }
        
        /// <summary>
        /// Builds the full features list message
        /// </summary>
        /// <param name="allFeatures">All features.</param>
        /// <param name="permissionFeatures">The features with permissions.</param>
        /// <returns></returns>
        public static string BuildFullFeaturesListMessage(IList<ProductResponse> allFeatures, IList<OptionFileFeature> permissionFeatures)
        {
            // Produces one FEATURE per entry in allFeatures. Each is marked with KEYWORD children
            // and a permissions_exist flag taken from the permission rows whose feature name
            // matches.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            //Message part
            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.FULL_FEATURES_REQUEST.ToString());
            root.AppendChild(xMsg);
            
            //Features part
            XmlElement xAppFeatures = doc.CreateElement("FEATURES");            
            root.AppendChild(xAppFeatures);

            // A null feature list yields an empty FEATURES element, and permissionFeatures is then
            // never read.
            if (allFeatures != null)
            {
                foreach (var strFeatureName in allFeatures)
                {
                    XmlElement xFeat = doc.CreateElement("FEATURE");
                    // The trimmed name is written here and is also the key used to match
                    // permission rows below.
                    xFeat.SetAttribute("name", strFeatureName.FeatureName.Trim());
                    // Starts at "0" and is only switched to "1" further down, by a permission row
                    // that has no keyword.
                    xFeat.SetAttribute("permissions_exist", "0");
                    xAppFeatures.AppendChild(xFeat);

                    List<OptionFileFeature> lstPermFeature = null;
                    if (permissionFeatures != null && permissionFeatures.Count > 0)
                    {
                        // The cast requires the runtime object to be a List<OptionFileFeature>,
                        // and any other IList implementation throws InvalidCastException. The
                        // match is an exact comparison against the untrimmed p.FeatureName. For
                        // example, "CAD " in allFeatures matches a row named "CAD" but not a row
                        // named "CAD ".
                        lstPermFeature = ((List<OptionFileFeature>)permissionFeatures).FindAll(p => p.FeatureName == strFeatureName.FeatureName.Trim());
                    }
                    if (lstPermFeature != null && lstPermFeature.Count > 0)
                    {
                        foreach (OptionFileFeature feature in lstPermFeature)
                        {
                            // A row with both a keyword name and a keyword value becomes a KEYWORD
                            // child. A row missing either one sets permissions_exist to "1". Two
                            // matching rows, one with a keyword and one blank, give one KEYWORD
                            // child and permissions_exist "1".
                            if (!String.IsNullOrWhiteSpace(feature.KeywordName) && !String.IsNullOrWhiteSpace(feature.KeywordValue))
                            {
                                XmlElement xKeyword = doc.CreateElement("KEYWORD");
                                xKeyword.SetAttribute("keyword_name", feature.KeywordName);
                                xKeyword.SetAttribute("keyword_value", feature.KeywordValue);
                                xFeat.AppendChild(xKeyword);
                            }
                            else
                            {
                                xFeat.SetAttribute("permissions_exist", "1");
                            }
                        }
                    }
                }
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// Builds group removed message
        /// </summary>
        /// <returns></returns>
        public static String BuildGroupRemovedMessage(int iID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.REMOVE_USER.ToString());
            root.AppendChild(xMsg);

            // The GROUP element carries the removed group id, next to MESSAGE under the root.
            XmlElement xOptFile = doc.CreateElement("GROUP");
            xOptFile.SetAttribute("id", iID.ToString());
            root.AppendChild(xOptFile);

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the host removed message
        /// </summary>
        /// <returns></returns>
        public static String BuildHostRemovedMessage(int iID)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.REMOVE_HOST.ToString());
            root.AppendChild(xMsg);

            // This HOST element carries only an id, unlike the HOST elements of the full hosts
            // message, which carry name and ip.
            XmlElement xOptFile = doc.CreateElement("HOST");
            xOptFile.SetAttribute("id", iID.ToString());
            root.AppendChild(xOptFile);

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the host group added message.
        /// </summary>
        /// <param name="groupID">The group ID.</param>
        /// <returns></returns>
        public static string BuildHostGroupAddedMessage(int groupID)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            var xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.HOSTGROUP_ADDED.ToString());
            root.AppendChild(xMsg);

            // The group id travels as the text content of a PARAM element named hostgroup_id, not
            // as an attribute.
            var xParam = doc.CreateElement("PARAM");
            xParam.SetAttribute("name", "hostgroup_id");
            xParam.InnerText = Convert.ToString(groupID);
            root.AppendChild(xParam);

            return doc.OuterXml;
        }

        /// <summary>
        /// Does a linear scan that compares each stored name, trimmed, to strPolicyName with
        /// case-sensitive ordinal equality. The caller passes an already trimmed name.
        /// lstCurPolicies must not be null, since the foreach would throw.
        /// </summary>
        private static bool PolicyExists(string strPolicyName, IList<OptionPolicy> lstCurPolicies)
        {
            foreach (var policy in lstCurPolicies)
            {
                if (policy.PolicyName.Trim() == strPolicyName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For each known policy row whose name is absent from the current policies, writes an
        /// element named after the policy with default values. The name becomes the element name,
        /// so it must be a valid XML name or CreateElement throws. The rows of one policy must be
        /// adjacent, because only the last created element is remembered. Rows ordered A, B, A
        /// produce two separate A elements.
        /// </summary>
        public static void BuildDefaultPolicy(XmlDocument doc, IList<OptionPolicy> lstPolicies, IList<OptionPolicy> lstCurPolicies, XmlElement root)
        {
            if (lstPolicies == null)
            {
                return;
            }
            // defValue stays empty, so valueless default policies are sent with value "".
            String defValue = "";
            String curPolicy = "";
            XmlElement xPolicy = null;

            foreach (var policy in lstPolicies)
            {
                String strPolicyName = policy.PolicyName.Trim();
                if (PolicyExists(strPolicyName, lstCurPolicies) == false)
                {
                    // A new element is created only when the name differs from the previous
                    // missing row. Later rows with the same name add to the same element.
                    if (strPolicyName != curPolicy)
                    {
                        // Create element
                        xPolicy = doc.CreateElement(strPolicyName.Trim());
                        root.AppendChild(xPolicy);
                        curPolicy = strPolicyName;
                    }

                    // value_name could be NULL e.g. PERFORM_AIM
                    if (policy.ValueName != null)
                    {
                        // With no current selection, every option of a missing policy is listed as
                        // a PARAM with value "false".
                        XmlElement xParam = doc.CreateElement("PARAM");
                        string valueName = policy.ValueName;
                        xParam.SetAttribute("value_name", valueName);
                        xParam.SetAttribute("value", "false");
                        xPolicy.AppendChild(xParam);
                    }
                    else
                    {
                        // A row with no value name makes the policy a single-value setting, so the
                        // empty default goes on the element itself.
                        xPolicy.SetAttribute("value", defValue);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the full policies list message
        /// </summary>
        /// <returns></returns>
        public static String BuildFullPoliciesListMessage(IList<OptionPolicy> lstPolicies, IList<OptionPolicy> lstCurPolicies)
        {
            // The result holds the defaults for absent policies first, then one element for each
            // distinct pair of trimmed policy name and policy string among the current policies.
            // Each option element lists all known value names for that policy, and those chosen by
            // current rows are marked true.
            XmlDocument doc = new XmlDocument();

            // Maps the pair (trimmed policy name, trimmed policy string) to its element. Current
            // rows sharing both values fill one element, while the same name with a different
            // string gets a separate element.
            Dictionary<Tuple<string, string>, XmlElement> SaveCurPolicies = new Dictionary<Tuple<string, string>, XmlElement>();
            // Maps the pair (policy name, value name) to its PARAM, so each option appears once
            // however many current rows refer to it.
            Dictionary<Tuple<string, string>, XmlElement> SaveCurPolicyValues = new Dictionary<Tuple<string, string>, XmlElement>();

            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            //Message part
            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.FULL_POLICIES_REQUEST.ToString());
            root.AppendChild(xMsg);

            //Policies part
            if (lstCurPolicies != null)
            {
                BuildDefaultPolicy(doc, lstPolicies, lstCurPolicies, root);

                foreach (OptionPolicy optCurPolicy in lstCurPolicies)
                {
                    string curPolicyName = optCurPolicy.PolicyName.Trim();
                    // The policy string may be null, and ?. keeps it null instead of throwing. A
                    // null string is still a valid part of the tuple key.
                    string curPolicyString = optCurPolicy.PolicyString?.Trim();

                    string valueName = null;
                    if (optCurPolicy.ValueName != null)
                    {
                        valueName = optCurPolicy.ValueName.Trim();
                    }

                    XmlElement xPolicy;
                    Tuple<String, String> curPolicy = Tuple.Create(curPolicyName, curPolicyString);
                    if (SaveCurPolicies.ContainsKey(curPolicy))
                    {
                        xPolicy = SaveCurPolicies[curPolicy];
                    }
                    else
                    {
                        xPolicy = doc.CreateElement(curPolicyName);
                        root.AppendChild(xPolicy);
                        SaveCurPolicies.Add(curPolicy, xPolicy);
                    }

                    // Without the known policy list, the elements are created but get no value or
                    // PARAM children.
                    if (lstPolicies != null)
                    {
                        // A current row with no value name is a plain value setting, so its policy
                        // string becomes the value attribute.
                        if (string.IsNullOrEmpty(valueName))
                        {
                            xPolicy.SetAttribute("value", curPolicyString);
                        }
                        else
                        {
                            // Otherwise every known row of this policy with a value name yields
                            // one PARAM, and the one matching the current row's value name is set
                            // to "true". Known options A and B with current rows selecting A, then
                            // B, first give A true and B false, and the second row then turns B
                            // true.
                            foreach (var optPolicy in lstPolicies)
                            {
                                String optPolicyName = optPolicy.PolicyName.Trim();
                                if (curPolicyName == optPolicyName)
                                {
                                    if (optPolicy.ValueName != null)
                                    {
                                        string optPolicyValueName = optPolicy.ValueName;

                                        XmlElement xParam;
                                        Tuple<String, String> curPolicyValue = Tuple.Create(curPolicyName, optPolicyValueName);
                                        // An already saved PARAM can only be raised to "true" here
                                        // and is never reset to "false", so several current rows
                                        // can select several options.
                                        if (SaveCurPolicyValues.ContainsKey(curPolicyValue))
                                        {
                                            if (valueName == optPolicyValueName)
                                            {
                                                xParam = SaveCurPolicyValues[curPolicyValue];
                                                xParam.SetAttribute("value", "true");
                                            }
                                        }
                                        else
                                        {
                                            xParam = doc.CreateElement("PARAM");
                                            xParam.SetAttribute("value_name", optPolicyValueName);
                                            if (valueName == optPolicyValueName)
                                            {
                                                xParam.SetAttribute("value", "true");
                                            }
                                            else
                                            {
                                                xParam.SetAttribute("value", "false");
                                            }
                                            xPolicy.AppendChild(xParam);
                                            SaveCurPolicyValues.Add(curPolicyValue, xParam);
                                        }
                                    }
                                    else
                                    {
                                        // A known row of this policy with no value name sets the
                                        // element's value attribute to the current policy string.
                                        xPolicy.SetAttribute("value", curPolicyString);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Appends one SERVERCONFIG per license server, then one per configuration request, tagging
        /// each request with config_request_id. An entry whose element building throws is logged
        /// and skipped, and the rest are still added. Configuration requests are only read when the
        /// server list is not null.
        /// </summary>
        private static void CreateServersNode(XmlDocument doc, XmlElement parentNode, IList<LicenseServerBase> licenseServerResp, bool exportRequest, IList<LicenseServerConfigurationRequest> configRequests)
        {
            if (licenseServerResp != null)
            {
                foreach (var lsResp in licenseServerResp)
                {
                    try
                    {
                        var lsNode = CreateServerElement(doc, exportRequest, lsResp);
                        parentNode.AppendChild(lsNode);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Failed to add {lsResp.Description} from type:{lsResp.LicenseManagerType}", ex);
                    }
                }

                if (configRequests != null)
                {
                    foreach (var changeRequest in configRequests)
                    {
                        try
                        {
                            // AsLicenseServerBase turns the request into the same shape as a live
                            // server, so both go through CreateServerElement.
                            XmlElement lsNode = CreateServerElement(doc, exportRequest, changeRequest.AsLicenseServerBase());
                            // config_request_id is what sets a request element apart from a live
                            // server element that has the same attributes.
                            lsNode.SetAttribute("config_request_id", changeRequest.ID.ToString());
                            parentNode.AppendChild(lsNode);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error($"Failed to (change request) add {changeRequest.Request.Description} from type:{changeRequest.Request.LmType}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When exportRequest is true, the server id is written as "-1" and each host id as "0"
        /// instead of the stored ids. All other attributes are copied the same way in both modes.
        /// </summary>
        private static XmlElement CreateServerElement(XmlDocument doc, bool exportRequest, LicenseServerBase response)
        {
            XmlElement xServerConfig = doc.CreateElement("SERVERCONFIG");
            xServerConfig.SetAttribute("id", exportRequest ? "-1" : response.ID.ToString());
            xServerConfig.SetAttribute("description", response.Description);
            xServerConfig.SetAttribute("timezone", response.TimeZone);
            xServerConfig.SetAttribute("enabled", response.Enabled.ToString());
            xServerConfig.SetAttribute("sampleRate", response.SampleRate.ToString());
            xServerConfig.SetAttribute("is_triad", response.IsTriad.ToString());
            xServerConfig.SetAttribute("licensemanager", response.LicenseManagerType);
            xServerConfig.SetAttribute("has_license_file", response.HasLicenseFile.ToString());
            xServerConfig.SetAttribute("server_side_sampling", response.ServerSideSampling.ToString());
            // These four char flags pass through only when CharBool.IsTrue or CharBool.IsFalse
            // accepts them. Any other char is sent as "0".
            xServerConfig.SetAttribute("related_servers_exist", (BravaTia.Server.DAL.CharBool.IsTrue(response.RelatedServersExist) || BravaTia.Server.DAL.CharBool.IsFalse(response.RelatedServersExist)) ? response.RelatedServersExist.ToString() : "0");
            xServerConfig.SetAttribute("is_token_enabled", (BravaTia.Server.DAL.CharBool.IsTrue(response.IsTokenEnabled) || BravaTia.Server.DAL.CharBool.IsFalse(response.IsTokenEnabled)) ? response.IsTokenEnabled.ToString() : "0");
            xServerConfig.SetAttribute("show_allocations", (BravaTia.Server.DAL.CharBool.IsTrue(response.ShowAllocations) || BravaTia.Server.DAL.CharBool.IsFalse(response.ShowAllocations)) ? response.ShowAllocations.ToString() : "0");
            xServerConfig.SetAttribute("configuration_dirty", (BravaTia.Server.DAL.CharBool.IsTrue(response.ConfigurationIsDirty) || BravaTia.Server.DAL.CharBool.IsFalse(response.ConfigurationIsDirty)) ? response.ConfigurationIsDirty.ToString() : "0");

            // Cluster and vendor names are left out entirely when null or empty, while the
            // attributes above are always written.
            if (!String.IsNullOrEmpty(response.ClusterName))
            {
                xServerConfig.SetAttribute("cluster_name", response.ClusterName.ToString());
            }

            if (!String.IsNullOrEmpty(response.VendorName))
            {
                xServerConfig.SetAttribute("vendor_name", response.VendorName.ToString());
            }

            if (response.LMHosts != null)
            {
                foreach (LMHostBase hostResp in response.LMHosts)
                {
                    XmlElement xHost = doc.CreateElement("HOST");
                    xHost.SetAttribute("id", exportRequest ? "0" : hostResp.ID.ToString());
                    xHost.SetAttribute("hostname", hostResp.Hostname);
                    xHost.SetAttribute("port", hostResp.Port.ToString());
                    // The password attribute is written only when LoginPassword is not null.
                    if (hostResp.LoginPassword != null)
                    {
                        xHost.SetAttribute("password", hostResp.LoginPassword.ToString());
                    }
                    xServerConfig.AppendChild(xHost);
                }
            }

            return xServerConfig;
        }

        /// <summary>
        /// Server elements sit directly under the root, with stored ids kept because exportRequest
        /// is false. configRequests is optional and is ignored when licenseServerResp is null.
        /// </summary>
        public static String BuildConfigUpdatedMessage(IList<LicenseServerBase> licenseServerResp, IList<LicenseServerConfigurationRequest> configRequests = null)
        {
            XmlDocument doc = new XmlDocument();

            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.LMCONFIGS_REPLY.ToString());
            root.AppendChild(xMsg);

            CreateServersNode(doc, root, licenseServerResp, false, configRequests);

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the agent settings message
        /// </summary>
        /// <param name="agentSettings">The agentSettings.</param>
        /// <returns></returns>
        public static string BuildAgentSettingsMessage(ICollection<Config> agentSettings)
        {
            // A null collection throws ArgumentNullException before any XML is built.
            if (agentSettings == null) { throw new ArgumentNullException("agentSettings"); }
            XmlDocument doc = new XmlDocument();

            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.LM_SETTINGS_REPLY.ToString());
            root.AppendChild(xMsg);

            if (agentSettings != null)
            {
                foreach (var config in agentSettings)
                {
                    XmlElement xConfig = doc.CreateElement("CONFIG");
                    xConfig.SetAttribute("name", config.ConfigName);
                    xConfig.SetAttribute("value", config.ConfigVal);
                    // The CONFIG elements are appended straight to the root, with no wrapping
                    // element.
                    root.AppendChild(xConfig);
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the active agent settings message.
        /// </summary>
        /// <param name="agentSettings">The agent settings.</param>
        /// <param name="configDontSaveResponses">The config don't save responses.</param>
        /// <param name="configUnreported">The config unreported.</param>
        /// <returns></returns>
        public static string BuildActiveAgentSettingsMessage(ICollection<Config> agentSettings, IList<ConfigDontSave> configDontSaveResponses, IList<ConfigUnreported> configUnreported)
        {
            // Writes the agent configs, then the do-not-save directories, then the unreported
            // entries, all as direct children of the root. Any of the three collections may be
            // null, and a null one is simply skipped.
            XmlDocument doc = new XmlDocument();

            XmlElement root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            XmlElement xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.ACTIVE_LM_SETTINGS_REPLY.ToString());
            root.AppendChild(xMsg);

            if (agentSettings != null)
            {
                foreach (var configResp in agentSettings)
                {
                    XmlElement xConfig;
                    // The type is matched as the exact string "System.TimeSpan". Any other
                    // spelling is sent unchanged.
                    if (configResp.ConfigType == "System.TimeSpan")
                    {
                        // Timespans are sent as HH:mm
                        string[] parts = configResp.ConfigVal.Split(":".ToCharArray());
                        // Only values with three or more colon-separated parts are shortened to
                        // the first two. "01:30:00" becomes "01:30", "1.02:30:00" becomes
                        // "1.02:30", and "01:30" stays as it is. The new value is written back
                        // into the caller's Config object.
                        if (parts.Length > 2)
                            configResp.ConfigVal = parts[0] + ":" + parts[1];
                    }

                    // In all cases if value type is not "System.TimeSpan" push value unchanged
                    xConfig = doc.CreateElement("CONFIG");
                    xConfig.SetAttribute("name", configResp.ConfigName);
                    xConfig.SetAttribute("value", configResp.ConfigVal);
                    root.AppendChild(xConfig);
                }
            }

            if (configDontSaveResponses != null)
            {
                foreach (var configDontSaveResp in configDontSaveResponses)
                {
                    // Each do-not-save entry is sent with its id and directory path.
                    XmlElement xConfig = doc.CreateElement("DONOTSAVECONFIG");
                    xConfig.SetAttribute("id", configDontSaveResp.ID.ToString());
                    xConfig.SetAttribute("dirPath", configDontSaveResp.DirPath);
                    root.AppendChild(xConfig);
                }
            }

            if (configUnreported != null)
            {
                foreach (var configUnreportedResp in configUnreported)
                {
                    // Each unreported entry is sent with its id and name.
                    XmlElement xConfig = doc.CreateElement("UNREPORTEDCONFIG");
                    xConfig.SetAttribute("id", configUnreportedResp.ID.ToString());
                    xConfig.SetAttribute("name", configUnreportedResp.Name);
                    root.AppendChild(xConfig);
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the project setting configuration message.
        /// </summary>
        /// <param name="configs">The configs.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">configs</exception>
        public static string BuildProjectSettingConfigurationMessage(ICollection<Config> configs)
        {
            // A null collection throws ArgumentNullException before the document is created.
            if (configs == null) { throw new ArgumentNullException("configs"); }

            var doc = new XmlDocument();

            var root = doc.CreateElement(ULM);
            doc.AppendChild(root);

            var xMsg = doc.CreateElement(MESSAGE);
            xMsg.SetAttribute("type", MessageTypes.CONFIG_SETTINGS_REPLY.ToString());
            root.AppendChild(xMsg);

            // Unlike the agent settings messages, these configs are grouped under a CONFIGS
            // element, and each one also carries its type.
            var xConfigList = doc.CreateElement("CONFIGS");
            root.AppendChild(xConfigList);

            if (configs != null)
            {
                foreach (var config in configs)
                {
                    var xConfig = doc.CreateElement("CONFIG");
                    xConfig.SetAttribute("name", config.ConfigName);
                    xConfig.SetAttribute("type", config.ConfigType);
                    xConfig.SetAttribute("value", config.ConfigVal);
                    xConfigList.AppendChild(xConfig);
                }
            }

            // The root element is serialized rather than the document. The document holds only
            // that root and no declaration, so the text is the same either way.
            return root.OuterXml;
        }        
    }
}
