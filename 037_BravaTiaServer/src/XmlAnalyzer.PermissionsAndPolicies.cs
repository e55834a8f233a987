/*
 * Turns an already-loaded XML request (the _xmlDoc field) into typed request objects for groups,
 * option files, users, hosts, features, per-entity permissions, policies, products and projects.
 * Most public getters first compare _typeOfMessage with the message type they serve and, on a
 * mismatch, return a default-constructed object rather than null. Inside a match they usually take
 * only the first matching element, parse ids with Convert.ToInt32, and catch and log conversion
 * errors so the property keeps its default. The save-all and all-permissions getters skip the
 * message-type check and return null when the TYPE or OPTFILE field is missing or invalid.
 * GetProjectsListRequest skips the type check and also copies paging and export settings from the
 * request header.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Enums;
using System.Xml;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Server.DAL.Domain;
using Newtonsoft.Json;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        #region Universal methods for getting one object

        /// <summary>
        /// For REQ_FULL_GROUPLIST, copies the "value" attribute of the first DISPLAY_DISABLED
        /// element into BShowDisabled. Another message type, a missing element or attribute, or
        /// text that Convert.ToBoolean rejects (for example "yes") all return the object untouched,
        /// so BShowDisabled keeps its constructor default.
        /// </summary>
        public GroupListRequest GetGroupListRequest()
        {
            GroupListRequest retVal = new GroupListRequest();

            if (_typeOfMessage == MessageTypes.REQ_FULL_GROUPLIST)
            {
                // GetElementsByTagName searches the whole document at any depth, so the element
                // need not sit directly under the root, and any DISPLAY_DISABLED after the first
                // is ignored.
                XmlNodeList displayDisabledNodes = _xmlDoc.GetElementsByTagName("DISPLAY_DISABLED");

                if (displayDisabledNodes.Count == 0)
                {
                    return retVal;
                }

                XmlNode xmlNode = displayDisabledNodes[0];

                if (xmlNode.Attributes["value"] == null)
                {
                    return retVal;
                }

                string displayDisabledValue = xmlNode.Attributes["value"].Value;

                // Convert.ToBoolean accepts "true" or "false" in any letter case. The bare catch
                // swallows the FormatException, and returning from it gives the same result as
                // falling through.
                try
                {
                    retVal.BShowDisabled = Convert.ToBoolean(displayDisabledValue);
                }
                catch
                {
                    return retVal;
                }

            }
            return retVal;
        }

        /// <summary>
        /// Same steps as GetGroupListRequest, but gated on REQ_FULL_OPTFILES_LIST. Only the first
        /// DISPLAY_DISABLED element counts, and missing or non-boolean input leaves BShowDisabled
        /// at its default.
        /// </summary>
        public OptFilesListRequest GetOptFilesListRequest()
        {
            OptFilesListRequest retVal = new OptFilesListRequest();

            if (_typeOfMessage == MessageTypes.REQ_FULL_OPTFILES_LIST)
            {
                XmlNodeList displayDisabledNodes = _xmlDoc.GetElementsByTagName("DISPLAY_DISABLED");

                if (displayDisabledNodes.Count == 0)
                {
                    return retVal;
                }

                XmlNode xmlNode = displayDisabledNodes[0];

                if (xmlNode.Attributes["value"] == null)
                {
                    return retVal;
                }

                string displayDisabledValue = xmlNode.Attributes["value"].Value;

                try
                {
                    retVal.BShowDisabled = Convert.ToBoolean(displayDisabledValue);
                }
                catch
                {
                    return retVal;
                }

            }
            return retVal;
        }

        /// <summary>
        /// For REQ_DELETE_OPTFILE, reads the "id" attribute of the first OPTFILE element. A missing
        /// attribute leaves OptFileID at its constructor default, and a blank or whitespace-only id
        /// gives -1. A non-numeric id is not caught here, so the FormatException reaches the
        /// caller. Example: id=" 42 " becomes 42, because integer parsing ignores surrounding
        /// whitespace.
        /// </summary>
        public RemoveOptFileRequest GetRemoveOptFileRequest()
        {
            var retVal = new RemoveOptFileRequest();

            if (_typeOfMessage == MessageTypes.REQ_DELETE_OPTFILE)
            {
                var optFileElements = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (optFileElements.Count == 0)
                {
                    return retVal;
                }

                var xmlNode = optFileElements[0];

                if (xmlNode.Attributes["id"] == null)
                {
                    return retVal;
                }

                // -1 is the value stored when the id attribute exists but holds no text.
                var optFileId = -1;

                if (xmlNode.Attributes["id"].Value != null && xmlNode.Attributes["id"].Value.Trim() != "")
                {
                    optFileId = Convert.ToInt32(xmlNode.Attributes["id"].Value);
                }
                retVal.OptFileID = optFileId;
            }

            return retVal;
        }

        /// <summary>
        /// For REQ_DELETE_USER, the document must hold exactly one USER element. With zero or
        /// several, ID keeps its default. A missing "id" attribute returns at once. A non-numeric
        /// or overflowing id is logged as an error and ID stays at its default.
        /// </summary>
        public RemoveUserRequest GetRemoveUserRequest()
        {
            var retVal = new RemoveUserRequest();

            if (_typeOfMessage == MessageTypes.REQ_DELETE_USER)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("USER");

                if (nodeList != null && nodeList.Count == 1)
                {
                    var id = nodeList[0].Attributes["id"];

                    if (id == null)
                    {
                        return retVal;
                    }

                    try
                    {
                        retVal.ID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Error($"GetRemoveUserRequest: Can't parse received user ID. Exception: {exc.Message}");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// For REQ_FEATURES_DETAILS, copies the numeric "id" of the first OPTFILE element into
        /// OptFileID. A parse failure is logged at warning level and leaves the default value in
        /// place.
        /// </summary>
        public FullFeaturesListRequest GetFullFeaturesListRequest()
        {
            FullFeaturesListRequest retVal = new FullFeaturesListRequest();

            if (_typeOfMessage == MessageTypes.REQ_FEATURES_DETAILS)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (nodeList.Count > 0)
                {
                    try
                    {
                        var id = nodeList[0].Attributes["id"];

                        if (id == null)
                        {
                            return retVal;
                        }

                        retVal.OptFileID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetUserDataRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same as GetRemoveUserRequest, but for REQ_DELETE_HOST and a single HOST element. A parse
        /// failure of the id is logged as a warning, not an error.
        /// </summary>
        public RemoveHostRequest GetRemoveHostRequest()
        {
            var retVal = new RemoveHostRequest();

            if (_typeOfMessage == MessageTypes.REQ_DELETE_HOST)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("HOST");

                if (nodeList != null && nodeList.Count == 1)
                {
                    var id = nodeList[0].Attributes["id"];

                    if (id == null)
                    {
                        return retVal;
                    }

                    try
                    {
                        retVal.ID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn($"GetRemoveHostRequest: Can't parse received host ID. Exception: {exc.Message}");
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// For REQ_ADD_HOST, fills a Computer from the PARAM elements named host_name and IP.
        /// "//ULM" matches a ULM element at any depth. Each value is copied as raw InnerText, with
        /// no trimming or format check. An absent PARAM leaves that property as Computer's
        /// constructor set it.
        /// </summary>
        public Computer GetAddHostRequest()
        {
            Computer comp = new Computer();

            if (_typeOfMessage == MessageTypes.REQ_ADD_HOST)
            {
                XmlNode node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='host_name']");

                if (node != null)
                {
                    comp.Hostname = node.InnerText;
                }

                node = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='IP']");

                if (node != null)
                {
                    comp.IP = node.InnerText;
                }
            }

            return comp;
        }

        /// <summary>
        /// For REQ_PERFEATURE_DATA, runs two stages: the first FEATURE element, then the first
        /// OPTFILE element. A FEATURE without "name", or with an unknown keyword, returns at once,
        /// so OptFileID is never read in those cases. An exception in the feature stage is only
        /// logged, and the OPTFILE stage still runs.
        /// </summary>
        public PerFeatureDataRequest GetPerFeatureDataRequest()
        {
            var retVal = new PerFeatureDataRequest();

            if (_typeOfMessage == MessageTypes.REQ_PERFEATURE_DATA)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("FEATURE");

                if (nodeList.Count > 0)
                {
                    try
                    {
                        var nameAttribute = nodeList[0].Attributes["name"];
                        if (nameAttribute == null)
                        {
                            return retVal;
                        }
                        retVal.Feature = new OptionFileFeature { FeatureName = nameAttribute.Value };

                        var keywordNameAttribute = nodeList[0].Attributes["keyword_name"];
                        var keywordValueAttribute = nodeList[0].Attributes["keyword_value"];

                        // The keyword is applied only when both keyword_name and keyword_value are
                        // present and non-blank. Otherwise Feature carries just the name, and a
                        // lone keyword_name or keyword_value is silently ignored.
                        if (keywordNameAttribute != null && keywordValueAttribute != null
                            && !String.IsNullOrWhiteSpace(keywordNameAttribute.Value) && !String.IsNullOrWhiteSpace(keywordValueAttribute.Value))
                        {
                            var keywordName = keywordNameAttribute.Value.Trim();
                            BravaTia.Server.Enums.OptionFileFeatureKeywordName keyword;
                            // The match ignores letter case and uses the trimmed text.
                            // Enum.TryParse also succeeds on a numeric string, even one that
                            // matches no declared member.
                            if (Enum.TryParse(keywordName, true, out keyword))
                            {
                                // KeywordName stores the string from EnumExtensions.Description
                                // for the parsed member, not the text the client sent.
                                // KeywordValue keeps the client's value, trimmed.
                                retVal.Feature.KeywordName = BravaTia.Server.Enums.EnumExtensions.Description(keyword);
                                retVal.Feature.KeywordValue = keywordValueAttribute.Value.Trim();
                            }
                            else
                            {
                                // Error is set only here. Callers can tell an unknown keyword
                                // apart from plain missing data, which leaves Error untouched.
                                retVal.Error = $"Unknown keyword {keywordName}";
                                return retVal;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetPerFeatureDataRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }
                // This stage runs even when FEATURE is absent or its parsing threw. A request that
                // carries only an option file still gets its OptFileID.
                XmlNodeList optFileElements = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (optFileElements.Count > 0)
                {
                    try
                    {
                        var id = optFileElements[0].Attributes["id"];

                        if (id == null)
                        {
                            return retVal;
                        }

                        retVal.OptFileID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetPerFeatureDataRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Parses the feature and option-file parts of any of the five per-entity permission
        /// queries, using the same rules as GetPerFeatureDataRequest. The message type is not
        /// copied into the result, and no entity id is read here.
        /// </summary>
        public PerEntityFeatureDataRequest GetPerEntityPermissionsDataRequest()
        {
            var retVal = new PerEntityFeatureDataRequest();

            // All five entity kinds share one request shape, so the accepted message types are
            // simply listed together.
            if (_typeOfMessage == MessageTypes.REQ_GET_PEREUSER_PERMISSIONS
                || _typeOfMessage == MessageTypes.REQ_GET_PERHOST_PERMISSIONS
                || _typeOfMessage == MessageTypes.REQ_GET_PERIP_PERMISSIONS
                || _typeOfMessage == MessageTypes.REQ_GET_PERGROUP_PERMISSIONS
                || _typeOfMessage == MessageTypes.REQ_GET_PERHOSTGROUP_PERMISSIONS)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("FEATURE");

                if (nodeList.Count > 0)
                {
                    try
                    {
                        var nameAttribute = nodeList[0].Attributes["name"];
                        if (nameAttribute == null)
                        {
                            return retVal;
                        }
                        retVal.Feature = new OptionFileFeature { FeatureName = nameAttribute.Value };

                        var keywordNameAttribute = nodeList[0].Attributes["keyword_name"];
                        var keywordValueAttribute = nodeList[0].Attributes["keyword_value"];

                        if (keywordNameAttribute != null && keywordValueAttribute != null
                            && !String.IsNullOrWhiteSpace(keywordNameAttribute.Value) && !String.IsNullOrWhiteSpace(keywordValueAttribute.Value))
                        {
                            var keywordName = keywordNameAttribute.Value.Trim();
                            BravaTia.Server.Enums.OptionFileFeatureKeywordName keyword;
                            if (Enum.TryParse(keywordName, true, out keyword))
                            {
                                retVal.Feature.KeywordName = BravaTia.Server.Enums.EnumExtensions.Description(keyword);
                                retVal.Feature.KeywordValue = keywordValueAttribute.Value.Trim();
                            }
                            else
                            {
                                retVal.Error = $"Unknown keyword {keywordName}";
                                return retVal;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetPerEntityPermissionsDataRequest: failed to parse feature 'name' attribute", exc);
                    }
                }
                XmlNodeList optFileElements = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (optFileElements.Count > 0)
                {
                    try
                    {
                        var id = optFileElements[0].Attributes["id"];

                        if (id == null)
                        {
                            return retVal;
                        }

                        retVal.OptFileID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetPerEntityPermissionsDataRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// For REQ_UPDATE_FEATURE_DETAILS, parses the feature, keyword and old keyword value, then
        /// the option-file id, then the permission lists. An early return (no feature name, unknown
        /// keyword, or OPTFILE without id) skips every later step, so all permission lists keep
        /// their constructor defaults.
        /// </summary>
        public UpdateFeatureDetailsRequest GetUpdateFeatureDetailsRequest()
        {
            var retVal = new UpdateFeatureDetailsRequest();

            if (_typeOfMessage == MessageTypes.REQ_UPDATE_FEATURE_DETAILS)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("FEATURE");

                if (nodeList.Count > 0)
                {
                    try
                    {
                        var nameAttribute = nodeList[0].Attributes["name"];
                        if (nameAttribute == null)
                        {
                            return retVal;
                        }
                        retVal.Feature = new OptionFileFeature { FeatureName = nameAttribute.Value };

                        var keywordNameAttribute = nodeList[0].Attributes["keyword_name"];
                        var keywordValueAttribute = nodeList[0].Attributes["keyword_value"];

                        if (keywordNameAttribute != null && keywordValueAttribute != null
                            && !String.IsNullOrWhiteSpace(keywordNameAttribute.Value) && !String.IsNullOrWhiteSpace(keywordValueAttribute.Value))
                        {
                            var keywordName = keywordNameAttribute.Value.Trim();
                            BravaTia.Server.Enums.OptionFileFeatureKeywordName keyword;
                            if (Enum.TryParse(keywordName, true, out keyword))
                            {
                                retVal.Feature.KeywordName = BravaTia.Server.Enums.EnumExtensions.Description(keyword);
                                retVal.Feature.KeywordValue = keywordValueAttribute.Value.Trim();
                            }
                            else
                            {
                                retVal.Error = $"Unknown keyword {keywordName}";
                                return retVal;
                            }
                        }

                        // old_keyword_value is read whether or not the new keyword pair was
                        // present. The variable is reused only to avoid declaring another one.
                        keywordValueAttribute = nodeList[0].Attributes["old_keyword_value"];
                        if (keywordValueAttribute != null && !String.IsNullOrWhiteSpace(keywordValueAttribute.Value))
                        {
                            retVal.OldKeywordValue = keywordValueAttribute.Value.Trim();
                        }
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetUpdateFeatureDetailsRequest: failed to parse 'name' attribute", exc);
                    }
                }
                XmlNodeList optFileElements = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (optFileElements.Count > 0)
                {
                    try
                    {
                        var id = optFileElements[0].Attributes["id"];

                        if (id == null)
                        {
                            return retVal;
                        }

                        retVal.OptFileID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetUpdateFeatureDetailsRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }

                // When this step is reached, PerFeaturePermissions always holds a list, empty if
                // no elements match. The path is absolute, so only PERFEATURE_PERMISSION elements
                // directly under the root ULM count.
                retVal.PerFeaturePermissions = new List<PerFeaturePermission>();
                foreach (XmlNode featurePerm in _xmlDoc.SelectNodes("/ULM/PERFEATURE_PERMISSIONS/PERFEATURE_PERMISSION"))
                {
                    // Both attributes are read with no null check, and this code is outside any
                    // try block. An element missing permission_name or value throws a
                    // NullReferenceException out of the whole method.
                    string param_name = featurePerm.Attributes["permission_name"].Value;
                    string new_value = featurePerm.Attributes["value"].Value;
                    PerFeaturePermission perFeaturePermission = new PerFeaturePermission(param_name, new_value);
                    retVal.PerFeaturePermissions.Add(perFeaturePermission);
                }

                // Each per-entity list is created only when its container element exists. An empty
                // container gives an empty list, while an absent container leaves the property as
                // the constructor set it, so the two cases stay distinguishable.
                if (_xmlDoc.SelectSingleNode("/ULM/PERUSER_PERMISSIONS") != null)
                {
                    retVal.PerUserPermissions = new List<PerEntityPermission>();
                    foreach (XmlNode perUserPerm in _xmlDoc.SelectNodes("/ULM/PERUSER_PERMISSIONS/PERUSER_PERMISSION"))
                    {
                        // Each element is converted by ReadPerEntityPermissionNode, which does not
                        // catch a bad id. One malformed element aborts the whole request.
                        retVal.PerUserPermissions.Add(ReadPerEntityPermissionNode(perUserPerm));
                    }
                }

                if (_xmlDoc.SelectSingleNode("/ULM/PERGROUP_PERMISSIONS") != null)
                {
                    retVal.PerGroupPermissions = new List<PerEntityPermission>();
                    foreach (XmlNode perGroupPerm in _xmlDoc.SelectNodes("/ULM/PERGROUP_PERMISSIONS/PERGROUP_PERMISSION"))
                    {
                        retVal.PerGroupPermissions.Add(ReadPerEntityPermissionNode(perGroupPerm));
                    }
                }

                if (_xmlDoc.SelectSingleNode("/ULM/PERHOST_PERMISSIONS") != null)
                {
                    retVal.PerHostPermissions = new List<PerEntityPermission>();
                    foreach (XmlNode perHostPerm in _xmlDoc.SelectNodes("/ULM/PERHOST_PERMISSIONS/PERHOST_PERMISSION"))
                    {
                        retVal.PerHostPermissions.Add(ReadPerEntityPermissionNode(perHostPerm));
                    }
                }

                if (_xmlDoc.SelectSingleNode("/ULM/PERHOSTGROUP_PERMISSIONS") != null)
                {
                    retVal.PerHostGroupPermissions = new List<PerEntityPermission>();
                    foreach (XmlNode perHostGroupPerm in _xmlDoc.SelectNodes("/ULM/PERHOSTGROUP_PERMISSIONS/PERHOSTGROUP_PERMISSION"))
                    {
                        retVal.PerHostGroupPermissions.Add(ReadPerEntityPermissionNode(perHostGroupPerm));
                    }
                }

                // The IP list follows the same present-versus-absent rule as the user, group, host
                // and host-group lists above.
                if (_xmlDoc.SelectSingleNode("/ULM/PERIP_PERMISSIONS") != null)
                {
                    retVal.PerIPPermissions = new List<PerEntityPermission>();
                    foreach (XmlNode perIPPerm in _xmlDoc.SelectNodes("/ULM/PERIP_PERMISSIONS/PERIP_PERMISSION"))
                    {
                        retVal.PerIPPermissions.Add(ReadPerEntityPermissionNode(perIPPerm));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Converts one per-entity permission element. Every attribute (id, reserved, included,
        /// excluded, borrow_included, borrow_excluded, max) is read directly and so must be
        /// present. id must be numeric and is not caught. reserved and max become -1 when blank,
        /// and are logged and left at -1 when non-numeric. Example: reserved="" and max="5" give
        /// Reserved -1 and Max 5; max="abc" logs an error and gives Max -1.
        /// </summary>
        private PerEntityPermission ReadPerEntityPermissionNode(XmlNode xmlPerm)
        {
            int id = Convert.ToInt32(xmlPerm.Attributes["id"].Value);
            // -1 marks "no value given" for Reserved, and newMax below uses the same marker for
            // Max.
            int newReserved = -1;
            if (xmlPerm.Attributes["reserved"].Value != null && xmlPerm.Attributes["reserved"].Value.Trim() != "")
            {
                try
                {
                    newReserved = Convert.ToInt32(xmlPerm.Attributes["reserved"].Value);
                }
                catch (Exception excInt)
                {
                    _logger.Error("Reserved value is not numeric", excInt);
                }
            }
            // The four include, exclude and borrow strings are stored verbatim, with no trimming
            // or splitting, so their format is left to whoever reads PerEntityPermission.
            string newIncluded = xmlPerm.Attributes["included"].Value;
            string newExcluded = xmlPerm.Attributes["excluded"].Value;
            string newBorrowIncluded = xmlPerm.Attributes["borrow_included"].Value;
            string newBorrowExcluded = xmlPerm.Attributes["borrow_excluded"].Value;
            int newMax = -1;
            if (xmlPerm.Attributes["max"].Value != null && xmlPerm.Attributes["max"].Value.Trim() != "")
            {
                try
                {
                    newMax = Convert.ToInt32(xmlPerm.Attributes["max"].Value);
                }
                catch (Exception excInt)
                {
                    _logger.Error("Max value is not numeric", excInt);
                }
            }
            return new PerEntityPermission
            {
                BorrowExcluded = newBorrowExcluded,
                BorrowIncluded = newBorrowIncluded,
                Excluded = newExcluded,
                ID = id,
                Included = newIncluded,
                Max = newMax,
                Reserved = newReserved,
            };
        }


        /// <summary>
        /// For REQ_FULL_POLICY_LIST, reads only the numeric "id" of the first OPTFILE element. A
        /// bad id is logged as a warning and leaves OptFileID at its default.
        /// </summary>
        public FullPolicyListRequest GetFullPolicyListRequest()
        {
            var retVal = new FullPolicyListRequest();

            if (_typeOfMessage == MessageTypes.REQ_FULL_POLICY_LIST)
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (nodeList.Count > 0)
                {
                    try
                    {
                        var id = nodeList[0].Attributes["id"];

                        if (id == null)
                        {
                            return retVal;
                        }

                        retVal.OptFileID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetFullPolicyListRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// For REQ_UPDATE_POLICY_DETAILS, treats every direct child of the first ULM element as a
        /// policy: its node name is the key and its InnerText the value. Example:
        /// &lt;A&gt;1&lt;/A&gt;&lt;A&gt;2&lt;/A&gt;&lt;NOLOG&gt;x&lt;/NOLOG&gt;&lt;NOLOG&gt;y&lt;/NOLOG&gt;&lt;B&gt;null&lt;/B&gt;
        /// yields A=["1"] plus a warning, NOLOG=["x","y"] and B=[""]. Every child node is taken,
        /// not only elements, so a comment node would be stored under the name #comment.
        /// </summary>
        public UpdatePolicyDetailsRequest GetUpdatePolicyDetailsRequest()
        {
            var retVal = new UpdatePolicyDetailsRequest();

            if (_typeOfMessage == MessageTypes.REQ_UPDATE_POLICY_DETAILS)
            {
                // The code assumes a ULM element exists. Without one, nodeList[0] is null and the
                // FirstChild access below throws.
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("ULM");
                // InnerText is compared to this exact, case-sensitive, untrimmed text. A match is
                // stored as an empty string, so a client can set a policy to empty.
                const string empty = "null";  //must be empty
                // The guard keeps any dictionary the constructor may already have made, and
                // creates one only if it did not.
                if (retVal.Policies == null)
                {
                    retVal.Policies = new Dictionary<string, List<string>>();
                }
                for (XmlNode child = nodeList[0].FirstChild; child != null; child = child.NextSibling)
                {
                    string policyName = child.Name;
                    // These children carry the option-file id and message metadata, not policy
                    // values, so they must not become keys.
                    if (policyName == "OPTFILE" || policyName == "MESSAGE")
                    {
                        continue;
                    }
                    if (!retVal.Policies.ContainsKey(policyName))
                    {
                        retVal.Policies.Add(policyName, new List<string>());
                    }
                    // NOLOG is the one policy allowed several values, and every occurrence is
                    // appended. For any other policy, only the first occurrence in document order
                    // is kept and later ones are logged.
                    if (retVal.Policies[policyName].Count == 0 || policyName == "NOLOG") //first value
                    {
                        retVal.Policies[policyName].Add(child.InnerText == empty ? "" : child.InnerText);
                    }
                    else
                    {
                        _logger.WarnFormat("Multiple values are not allowed for options file policy {0}, only first value will be updated."
                            , policyName);
                    }
                }
                // The option-file id is read after the policies, so a missing id attribute returns
                // with Policies already filled but OptFileID at its default.
                XmlNodeList optFileElements = _xmlDoc.GetElementsByTagName("OPTFILE");

                if (optFileElements.Count > 0)
                {
                    try
                    {
                        var id = optFileElements[0].Attributes["id"];

                        if (id == null)
                        {
                            return retVal;
                        }

                        retVal.OptFileID = Convert.ToInt32(id.Value);
                    }
                    catch (Exception exc)
                    {
                        _logger.Warn("GetUpdatePolicyDetailsRequest: failed to parse optfile 'id' attribute", exc);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Serves three message types: REQ_PRODUCTS_LIST, REQ_FLEXNPROD_DATA and
        /// REQ_PRODUCT_ADDITIONAL_DATA. It collects the prefix, server and vendor filters, three
        /// boolean flags, the license types and any additional keys. None of the boolean
        /// conversions are caught, so a flag text such as "yes" throws a FormatException out of the
        /// method.
        /// </summary>
        public ProductsListRequest GetProductsListRequest()
        {
            ProductsListRequest retVal = new ProductsListRequest();

            if (_typeOfMessage == MessageTypes.REQ_PRODUCTS_LIST || _typeOfMessage == MessageTypes.REQ_FLEXNPROD_DATA || _typeOfMessage == MessageTypes.REQ_PRODUCT_ADDITIONAL_DATA)
            {
                // Selecting /text() returns the PARAM's text node. A PARAM with no content has no
                // text node and is treated as absent. Prefix keeps the raw, untrimmed text.
                XmlNode xmlNode = _xmlDoc.SelectSingleNode("//ULM/PARAM[@type='prefix']/text()");
                if (xmlNode != null)
                {
                    retVal.Prefix = xmlNode.Value;
                }
                // One entry per server PARAM, trimmed, with whitespace-only entries dropped.
                // Example: " srv1 ", "   " and "srv2" give ["srv1","srv2"]. If every entry is
                // blank, Servers is an empty list, not null.
                XmlNodeList serverList = _xmlDoc.SelectNodes("//ULM/PARAM[@type='server']/text()");

                if (serverList != null && serverList.Count > 0)
                {
                    retVal.Servers = new List<string>();

                    foreach (XmlNode node in serverList)
                    {
                        if (!String.IsNullOrWhiteSpace(node.InnerText.Trim()))
                        {
                            retVal.Servers.Add(node.InnerText.Trim());
                        }
                    }
                }

                // Vendors follow the same rules as Servers: trimmed, blank entries dropped, and an
                // empty list when all are blank.
                XmlNodeList vendorList = _xmlDoc.SelectNodes("//ULM/PARAM[@type='vendor']/text()");

                if (vendorList != null && vendorList.Count > 0)
                {
                    retVal.Vendors = new List<string>();

                    foreach (XmlNode node in vendorList)
                    {
                        if (!String.IsNullOrWhiteSpace(node.InnerText.Trim()))
                        {
                            retVal.Vendors.Add(node.InnerText.Trim());
                        }
                    }
                }

                // Only IncludeObsolete is reset to false here. GetNamesOnly and GetNNUOnly keep
                // their constructor values when their PARAM is absent.
                retVal.IncludeObsolete = false;
                XmlNode getObsoleteNode = _xmlDoc.SelectSingleNode("//ULM/PARAM[@type='include_obsolete']/text()");
                if (getObsoleteNode != null)
                {
                    retVal.IncludeObsolete = Convert.ToBoolean(getObsoleteNode.Value);
                }

                XmlNode getNamesOnlyNode = _xmlDoc.SelectSingleNode("//ULM/PARAM[@type='names_only']/text()");
                if (getNamesOnlyNode != null)
                {
                    retVal.GetNamesOnly = Convert.ToBoolean(getNamesOnlyNode.Value);
                }

                XmlNode getNetworked = _xmlDoc.SelectSingleNode("//ULM/PARAM[@type='nnu_only']/text()");
                if (getNetworked != null)
                {
                    retVal.GetNNUOnly = Convert.ToBoolean(getNetworked.Value);
                }

                // LicenseTypes is always assigned for these message types, from whatever
                // ParseLicenseTypes returns for the absolute /ULM/LICENSE_TYPE path.
                retVal.LicenseTypes = ParseLicenseTypes("/ULM/LICENSE_TYPE");

                // The absolute path only matches ADDITIONAL_KEY elements that are direct children
                // of the root. The element's InnerText is used, so the text of nested child
                // elements is joined into one key.
                XmlNodeList additionalKeyList = _xmlDoc.SelectNodes("/ULM/ADDITIONAL_KEY");
                if (additionalKeyList != null && additionalKeyList.Count > 0)
                {
                    retVal.AdditionalKey = new List<string>();

                    foreach (XmlNode node in additionalKeyList)
                    {
                        if (!String.IsNullOrWhiteSpace(node.InnerText.Trim()))
                        {
                            retVal.AdditionalKey.Add(node.InnerText.Trim());
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the OPTFILE id, or null when the element is missing or its id cannot be used.
        /// The bare catch covers a missing "id" attribute (NullReferenceException) as well as
        /// non-numeric or overflowing text, and each case is logged as an error. Both
        /// all-permissions getters return null when this gives null.
        /// </summary>
        private int? GetAllPermissionsRequestOptfile()
        {
            int? retVal = null;
            XmlNode node = _xmlDoc.SelectSingleNode("//ULM/OPTFILE");

            if (node == null)
            {
                _logger.Error("missing OPTFILE field in request");
            }
            else
            {
                try
                {
                    retVal = Convert.ToInt32(node.Attributes["id"].Value);
                }
                catch
                {
                    _logger.Error("unexpected value for OPTFILE field in request");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Maps the TYPE text, ignoring letter case, to the spelling "Include ALL" or "Exclude ALL"
        /// that the callers compare against. Text is not trimmed, so " include all" is rejected,
        /// logged, and gives null.
        /// </summary>
        private string GetAllPermissionsRequestType()
        {
            string retVal = null;
            XmlNode node = _xmlDoc.SelectSingleNode("//ULM/TYPE");

            if (node == null)
            {
                _logger.Error("missing TYPE field in request");
            }
            else
            {
                string typeVal = node.InnerText;
                if (typeVal.Equals("include all", StringComparison.InvariantCultureIgnoreCase))
                {
                    retVal = "Include ALL";
                }
                else if (typeVal.Equals("exclude all", StringComparison.InvariantCultureIgnoreCase))
                {
                    retVal = "Exclude ALL";
                }
                else
                {
                    _logger.Error($"Can't parse TYPE: {typeVal}");
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds a PermissionEntity from each node matched by the XPath, in document order. Each
        /// node needs a numeric "id" and a "value" attribute. A missing or bad attribute is not
        /// caught and fails the whole request.
        /// </summary>
        private List<PermissionEntity> ReadEntitiesList(string entXpath)
        {
            List<PermissionEntity> retList = null;
            XmlNodeList entitiesNodes = _xmlDoc.SelectNodes(entXpath);

            if (entitiesNodes != null)
            {
                retList = new List<PermissionEntity>();
                foreach (XmlNode user in entitiesNodes)
                {
                    PermissionEntity pe = new PermissionEntity();
                    pe.EntityID = Convert.ToInt32(user.Attributes["id"].Value);
                    pe.EntityName = user.Attributes["value"].Value;
                    retList.Add(pe);
                }
            }
            return retList;
        }

        /// <summary>
        /// Does not check _typeOfMessage. Returns null unless both TYPE and OPTFILE parse. Each of
        /// the five sections (users, groups, hosts, host groups, IP addresses) is optional. When a
        /// section is present, its "changed" attribute must be a boolean and its entities are read.
        /// When it is absent, both its Changed flag and its list keep their defaults.
        /// </summary>
        public SaveAllPermissionsRequest GetSaveAllPermissionsRequest()
        {
            SaveAllPermissionsRequest requestData = new SaveAllPermissionsRequest();
            string typeStr = GetAllPermissionsRequestType();
            if (typeStr != null)
            {
                // The helper only ever returns the two canonical spellings or null, so anything
                // other than "Include ALL" here means Exclude ALL.
                requestData.IncludeAll = typeStr == "Include ALL";
                int? optfile = GetAllPermissionsRequestOptfile();
                if (optfile != null)
                {
                    requestData.OptFileID = optfile.Value;
                    // usersNode is reused for every section below, and each lookup is independent
                    // of the ones before it.
                    XmlNode usersNode = _xmlDoc.SelectSingleNode("//ULM/USERS");
                    if (usersNode != null)
                    {
                        requestData.UsersChanged = Convert.ToBoolean(usersNode.Attributes["changed"].Value);
                        requestData.Users = ReadEntitiesList("//ULM/USERS/USER");
                    }
                    usersNode = _xmlDoc.SelectSingleNode("//ULM/GROUPS");
                    if (usersNode != null)
                    {
                        requestData.GroupsChanged = Convert.ToBoolean(usersNode.Attributes["changed"].Value);
                        requestData.Groups = ReadEntitiesList("//ULM/GROUPS/GROUP");
                    }
                    usersNode = _xmlDoc.SelectSingleNode("//ULM/HOSTS");
                    if (usersNode != null)
                    {
                        requestData.HostsChanged = Convert.ToBoolean(usersNode.Attributes["changed"].Value);
                        requestData.Hosts = ReadEntitiesList("//ULM/HOSTS/HOST");
                    }
                    usersNode = _xmlDoc.SelectSingleNode("//ULM/HOST_GROUPS");
                    if (usersNode != null)
                    {
                        requestData.HostGroupsChanged = Convert.ToBoolean(usersNode.Attributes["changed"].Value);
                        requestData.HostGroups = ReadEntitiesList("//ULM/HOST_GROUPS/HOST_GROUP");
                    }
                    // IP-address entities come from INTERNETS/INTERNET elements and fill the IPs
                    // and IPsChanged properties.
                    usersNode = _xmlDoc.SelectSingleNode("//ULM/INTERNETS");
                    if (usersNode != null)
                    {
                        requestData.IPsChanged = Convert.ToBoolean(usersNode.Attributes["changed"].Value);
                        requestData.IPs = ReadEntitiesList("//ULM/INTERNETS/INTERNET");
                    }
                }
                else
                {
                    requestData = null;
                }
            }
            else
            {
                requestData = null;
            }
            return requestData;
        }

        /// <summary>
        /// Does not check _typeOfMessage. It needs valid TYPE and OPTFILE fields, plus an ENTITY
        /// field that Enum.Parse accepts, ignoring case, as an OptionEntityType. Any of these
        /// missing or invalid returns null after logging, so callers must handle null, not just an
        /// empty request.
        /// </summary>
        public AllPermissionsRequest GetAllPermissionsRequest()
        {
            AllPermissionsRequest requestData = new AllPermissionsRequest();
            string typeStr = GetAllPermissionsRequestType();
            if (typeStr != null)
            {
                requestData.IncludeAll = typeStr == "Include ALL";
                int? optfile = GetAllPermissionsRequestOptfile();
                if (optfile != null)
                {
                    requestData.OptFileID = optfile.Value;
                    XmlNode node = _xmlDoc.SelectSingleNode("//ULM/ENTITY");

                    if (node != null)
                    {
                        string entityStr = node.InnerText;
                        try
                        {
                            // Enum.Parse also accepts numeric text and comma-separated member
                            // names. Any text it rejects falls into the catch.
                            requestData.PermissionsType = (BravaTia.Server.Enums.OptionEntityType)Enum.Parse(typeof(BravaTia.Server.Enums.OptionEntityType), entityStr, true);
                        }
                        catch
                        {
                            _logger.Error($"Can't parse ENTITY: {entityStr}");
                            return null;
                        }
                    }
                    else
                    {
                        _logger.Error("missing ENTITY field in request");
                        return null;
                    }
                }
                else
                {
                    requestData = null;
                }
            }
            else
            {
                requestData = null;
            }
            return requestData;
        }

        /// <summary>
        /// Does not check _typeOfMessage. Copies the paging settings and flags a CSV export when
        /// the header's XslFormat equals CsvFormat. It then reads optional id, show_disabled,
        /// priority, created_in and time-range parameters. The id list and enum values are parsed
        /// without a catch, so malformed input throws to the caller.
        /// </summary>
        public ProjectsListRequest GetProjectsListRequest()
        {
            ProjectsListRequest retVal = new ProjectsListRequest();

            // BaseInfo is dereferenced right after construction, so the ProjectsListRequest
            // constructor must create it.
            retVal.BaseInfo.PagingData = Paging;
            retVal.BaseInfo.IsExport = ReqHeader.XslFormat == CsvFormat;

            XmlNode idNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='id']/text()");

            if (idNode != null)
            {
                // ids arrive as one comma-joined string. Example: "3, 7,12" gives [3,7,12], since
                // int.Parse ignores surrounding spaces. "3,,7" throws a FormatException on the
                // empty piece.
                retVal.ProjectIDs = new List<int>();

                //concatenated IDs
                foreach (string idString in idNode.InnerText.Split(new char[] { ',' }))
                {
                    retVal.ProjectIDs.Add(int.Parse(idString));
                }
            }

            XmlNode showDisabledNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='show_disabled']/text()");

            // Only the exact lowercase text "true" turns this on. Any other value, such as "True",
            // leaves ShowDisabled at its constructor default rather than forcing false.
            if (showDisabledNode == null)
            {
                retVal.ShowDisabled = false;
            }
            else if (showDisabledNode.InnerText == "true")
            {
                retVal.ShowDisabled = true;
            }

            XmlNode priorityNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='priority']/text()");

            if (priorityNode != null && priorityNode.InnerText != null)
            {
                // The trimmed text must name a ProjectPriority member, ignoring letter case.
                // Otherwise Enum.Parse throws and the request fails.
                retVal.Priority = (BravaTia.Shared.Enums.ProjectPriority)System.Enum.Parse(typeof(BravaTia.Shared.Enums.ProjectPriority), priorityNode.InnerText.Trim(), true);
            }

            XmlNode projectSourceNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='created_in']/text()");

            if (projectSourceNode != null && projectSourceNode.InnerText != null)
            {
                // Same rule as priority: the trimmed created_in text must name a ProjectSource
                // member, or Enum.Parse throws.
                retVal.CreationSource = (BravaTia.Shared.Enums.ProjectSource)Enum.Parse(typeof(BravaTia.Shared.Enums.ProjectSource), projectSourceNode.InnerText.Trim(), true);
            }

            XmlNode startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");

            // A whitespace-only time parameter counts as absent. The trimmed text goes to
            // ConvertDateTimeFromUserTimeZoneToUTC, and the result is stored as StartTimeUTC.
            if (startTimeNode != null && startTimeNode.Value.Trim() != "")
            {
                retVal.StartTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(startTimeNode.Value.Trim());
            }

            XmlNode endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");

            // The end time follows the same rules as the start time and fills EndTimeUTC. The code
            // does not check that the end falls after the start.
            if (endTimeNode != null && endTimeNode.Value.Trim() != "")
            {
                retVal.EndTimeUTC = ConvertDateTimeFromUserTimeZoneToUTC(endTimeNode.Value.Trim());
            }


            return retVal;
        }
        #endregion
    }
}
