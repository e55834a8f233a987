/*
 * Reads request parameters out of the parsed ULM message that the analyzer holds, with one getter
 * per kind of request: host group edits, server writes, active products, projects and settings,
 * product features and feature packages, usage statistics, license information, admin edits and
 * workstation status. Most getters first compare the stored message type with the types they
 * serve, and on a mismatch they return their empty default, which is -1, an empty string, an empty
 * list or null depending on the method. On a match they select nodes under the ULM root by XPath
 * and turn element text or attributes into ints, strings, booleans or request objects. The feature
 * getters can instead parse a separate XML stream passed in from an HTTP request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.XML;
using Tools = BravaTia.Shared.Tools;

namespace BravaTia.Server
{
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        #region Features Group 7
        /// <summary>
        /// return a list of host group IDs. The host group IDs are the the host group to delete
        /// </summary>
        /// <returns></returns>
        public List<int> GetHostGroupsIDsToDelete()
        {
            // Stays empty unless the message is WANT_GRP_LIC_CP; each /ULM/ID element then adds
            // one entry, in document order.
            List<int> lstHostGroupsIDsToDelete = new List<int>();

            //if the type of message is WANT_GRP_LIC_CP (139)		
            if (_typeOfMessage == Shared.Enums.MessageTypes.WANT_GRP_LIC_CP)
            {
                //1. select nodes of host groups to delete -> ID
                XmlNodeList xmlnlHostGroupsIDsToDelete = _xmlDoc.SelectNodes("/ULM/ID");

                //get the host groups IDs
                if (xmlnlHostGroupsIDsToDelete != null)
                {
                    // Duplicated ID elements are kept as they are, so the list can hold the same
                    // group ID twice.
                    foreach (XmlNode hostGroupIDToDelete in xmlnlHostGroupsIDsToDelete)
                    {
                        // int.Parse throws FormatException on non-numeric text and
                        // OverflowException outside the int range, so one bad ID stops the whole
                        // list; for example <ID> 12 </ID><ID>30</ID> yields [12, 30] after
                        // trimming.
                        lstHostGroupsIDsToDelete.Add(int.Parse(hostGroupIDToDelete.InnerXml.Trim()));
                    }
                }
            }
            return lstHostGroupsIDsToDelete;
        }

        /// <summary>
        /// return the host group ID to which we add hosts 
        /// </summary>
        /// <returns></returns>
        public int AddHostsToHostGroupGetHostGroupID()
        {
            // -1 is the result when the type is not ADD_HOSTS_TO_HOST_GRP or when no HOSTGROUPID
            // element exists.
            int hostGroupIDToAddTheHosts = -1;

            //if the type of message is ADD_HOSTS_TO_HOST_GRP(287)			
            if (_typeOfMessage == Shared.Enums.MessageTypes.ADD_HOSTS_TO_HOST_GRP)
            {
                //1. select node of the host groupID to which we add the hosts -> HOSTGROUPID
                XmlNode xmlnHostGroupIDToAddTheHosts = _xmlDoc.SelectSingleNode("/ULM/HOSTGROUPID");

                //get the host group ID to which we add the hosts
                if (xmlnHostGroupIDToAddTheHosts != null)
                {
                    // SelectSingleNode returns only the first matching HOSTGROUPID, so any later
                    // ones are ignored.
                    hostGroupIDToAddTheHosts = ServerTools.ConvertToInt(xmlnHostGroupIDToAddTheHosts.InnerXml.Trim());
                }
            }
            return hostGroupIDToAddTheHosts;
        }

        /// <summary>
        /// return a list of host IDs. these host IDs are the hosts the client selected to add to the host group
        /// </summary>
        /// <returns></returns>
        public List<int> AddHostsToHostGroupGetHostsIDs()
        {
            // Pairs with AddHostsToHostGroupGetHostGroupID: both check the same message type, and
            // this one supplies the members while that one supplies the target group.
            List<int> lstHostsIDs = new List<int>();

            //ADD_HOSTS_TO_HOST_GRP(287)			
            if (_typeOfMessage == Shared.Enums.MessageTypes.ADD_HOSTS_TO_HOST_GRP)
            {
                //1. select nodes of the hostIDs  -> HOST
                XmlNodeList xmlnHostsIDsToAddToHostGroup = _xmlDoc.SelectNodes("/ULM/HOSTS/HOST");

                //2. get the hostIDs
                if (xmlnHostsIDsToAddToHostGroup != null && xmlnHostsIDsToAddToHostGroup.Count > 0)
                {
                    // Each /ULM/HOSTS/HOST element adds one converted ID in document order; for
                    // example <HOSTS><HOST>4</HOST><HOST> 9 </HOST></HOSTS> gives [4, 9].
                    foreach (XmlNode hostIDToAdd in xmlnHostsIDsToAddToHostGroup)
                    {
                        lstHostsIDs.Add(ServerTools.ConvertToInt(hostIDToAdd.InnerXml.Trim()));
                    }
                }
            }
            return lstHostsIDs;
        }

        #region Delete Hosts From Host Group Group 7.15
        /// <summary>
        /// return the group id (of the group that we want to delete hosts from)
        /// </summary>
        /// <returns></returns>
        public int DeleteHostsFromHostGroupGetHostGroupID()
        {
            // -1 when the type is not DELETE_HOSTS_FROM_HOST_GRP or when HOSTGROUPID is missing;
            // it reads the same element path as the add-hosts getter, and only the message type
            // tells the two apart.
            int hostGroupID = -1;

            //if the type of message is DELETE_HOSTS_FROM_HOST_GRP(288)			
            if (_typeOfMessage == Shared.Enums.MessageTypes.DELETE_HOSTS_FROM_HOST_GRP)
            {
                //1. select node of the host groupID from which we delete the hosts -> HOSTGROUPID
                XmlNode xmlnHostGroupID = _xmlDoc.SelectSingleNode("/ULM/HOSTGROUPID");

                //2. get the host group ID from which we delete the hosts
                if (xmlnHostGroupID != null)
                {
                    // Only the first HOSTGROUPID element is read, and its text is trimmed before
                    // conversion.
                    hostGroupID = ServerTools.ConvertToInt(xmlnHostGroupID.InnerXml.Trim());
                }
            }
            return hostGroupID;
        }

        /// <summary>
        /// return the Ids of the hosts that we need to delete
        /// </summary>
        /// <returns></returns>
        public List<int> DeleteHostsFromHostGroupGetHostsIDs()
        {
            // Pairs with DeleteHostsFromHostGroupGetHostGroupID under the same
            // DELETE_HOSTS_FROM_HOST_GRP check; an empty list means no HOST elements were sent or
            // the type did not match.
            List<int> lstHostsIDs = new List<int>();

            //DELETE_HOSTS_FROM_HOST_GRP(288)			
            if (_typeOfMessage == Shared.Enums.MessageTypes.DELETE_HOSTS_FROM_HOST_GRP)
            {
                //1. select nodes of the hostIDs  -> HOST
                XmlNodeList xmlnHostsIDsToDelete = _xmlDoc.SelectNodes("/ULM/HOSTS/HOST");

                //2. get the hostIDs
                if (xmlnHostsIDsToDelete != null && xmlnHostsIDsToDelete.Count > 0)
                {
                    // One ID per HOST element in document order; duplicates are not removed.
                    foreach (XmlNode hostIDToAdd in xmlnHostsIDsToDelete)
                    {
                        lstHostsIDs.Add(ServerTools.ConvertToInt(hostIDToAdd.InnerXml.Trim()));
                    }
                }
            }
            return lstHostsIDs;
        }
        #endregion Delete Hosts From Host Group







        #endregion


        #region Features Group 8
        /// <summary>
        /// Takes the opt file ID from the first attribute of OPTFILEID, whatever that attribute is
        /// called, so the attribute's position in the message matters and its name does not; for
        /// example &lt;OPTFILEID id="42"/&gt; gives 42.
        /// </summary>
        public int WriteToServerGetOptFileID()
        {
            // Stays -1 when the type is not WRITE_SERVER, when OPTFILEID is missing, or when it
            // has no attributes.
            int optFileId = -1;

            //WRITE_SERVER (166)
            if (_typeOfMessage == Shared.Enums.MessageTypes.WRITE_SERVER)
            {
                //1. select node -> OPTFILEID
                XmlNode xnOptFileID = _xmlDoc.SelectSingleNode("/ULM/OPTFILEID");

                if (xnOptFileID != null)
                {
                    //2. select the attributes -> the first one holds the opt file ID
                    XmlAttributeCollection xacOptFileIDContent = xnOptFileID.Attributes;

                    // The count check makes sure index 0 exists before it is read; an element with
                    // no attributes leaves the result at -1.
                    if (xacOptFileIDContent != null && xacOptFileIDContent.Count > 0)
                    {
                        optFileId = ServerTools.ConvertToInt(xacOptFileIDContent[0].Value.Trim());
                    }
                }
            }
            return optFileId;
        }
        #endregion


        #region Features Group 9
        /// <summary>
        /// return the parameters of the request "GET_ACTIVE_PRODUCTS2" in case the request come from the agent (return null when the request isn't from the agent)
        /// </summary>
        /// <returns>request with 3 items: 1.License Server 2.Feature 3.Vendor</returns>
        public ActiveProductsRequest GetActiveProductsAgentRequest()
        {
            // Stays null unless the message is GET_ACTIVE_PRODUCTS2 and all three of SERVER,
            // FEATURE and VENDOR carry non-blank text.
            ActiveProductsRequest activeProductsRequest = null;
            // The three names start empty, so a missing element reads like a blank one in the
            // completeness check below.
            string licenseServerName = "";
            string featureName = "";
            string vendorName = "";

            //if it a message sent from the agent
            if (_typeOfMessage == Shared.Enums.MessageTypes.GET_ACTIVE_PRODUCTS2)
            {
                XmlNode server = _xmlDoc.SelectSingleNode("/ULM/SERVER");
                if (server != null)
                {
                    // InnerXml returns any child markup as raw text, and only the surrounding
                    // whitespace is removed.
                    licenseServerName = server.InnerXml.Trim();
                }

                XmlNode feature = _xmlDoc.SelectSingleNode("/ULM/FEATURE");
                if (feature != null)
                {
                    featureName = feature.InnerXml.Trim();
                }

                XmlNode vendor = _xmlDoc.SelectSingleNode("/ULM/VENDOR");
                if (vendor != null)
                {
                    vendorName = vendor.InnerXml.Trim();
                }

                // All three values must be non-empty; a message with SERVER and FEATURE but an
                // empty VENDOR returns null rather than a partial request.
                if (licenseServerName.Trim() != "" && featureName.Trim() != "" && vendorName.Trim() != "")
                {
                    activeProductsRequest = new ActiveProductsRequest(licenseServerName, featureName, vendorName);
                }
            }

            return activeProductsRequest;
        }
        #endregion

        #region Features Group 10
        /// <summary>
        /// return the login session ID of the old login session that we need to remeber (and set the A_OLD_SESSION in the USERS table)
        /// </summary>
        /// <returns></returns>
        public string GetOldLoginSessionIDFormSettings()
        {
            // Empty string unless the message is SET_SETTING and it has an OLDSESSION element; the
            // text is trimmed.
            string oldSessionID = "";

            if (_typeOfMessage == Shared.Enums.MessageTypes.SET_SETTING)
            {
                XmlNode xnOldSessionID  = _xmlDoc.SelectSingleNode("/ULM/OLDSESSION");
                if (xnOldSessionID != null)
                {
                    oldSessionID = xnOldSessionID.InnerXml.Trim();
                }
            }

            return oldSessionID;
        }

        public int GetProjectID()
        {
            // Serves UPD_PROJECT, DEL_PROJECT and SETTINGS; -1 is kept when the type differs,
            // PROJECTID is missing, or its text is blank.
            int projectID = -1;

            if (_typeOfMessage == Shared.Enums.MessageTypes.UPD_PROJECT ||
                _typeOfMessage == Shared.Enums.MessageTypes.DEL_PROJECT ||
                _typeOfMessage == Shared.Enums.MessageTypes.SETTINGS)
            {
                XmlNode xnProjectID = _xmlDoc.SelectSingleNode("/ULM/PROJECTID");
                if (xnProjectID != null && xnProjectID.InnerXml.Trim() != "")
                {
                    // Tools here is the BravaTia.Shared.Tools alias, not the ServerTools helper
                    // used by the host group getters.
                    projectID = Tools.ConvertToInt(xnProjectID.InnerXml.Trim());
                }
            }

            return projectID;
        }

        public List<int> GetUsersIDs()
        {
            List<int> lstUserIDs = new List<int>();

            // Only UPD_PROJECT and DEL_PROJECT are read here, so a SETTINGS message yields an
            // empty list even though GetProjectID accepts that type.
            if (_typeOfMessage == Shared.Enums.MessageTypes.UPD_PROJECT || _typeOfMessage == Shared.Enums.MessageTypes.DEL_PROJECT)
            {
                XmlNodeList xnlstUserIDs = _xmlDoc.SelectNodes("/ULM/USERS/USERID");
                if (xnlstUserIDs != null)
                {
                    foreach (XmlNode userID in xnlstUserIDs)
                    {
                        // Unlike GetProjectID, blank USERID elements are not skipped; each one is
                        // passed to Tools.ConvertToInt as it stands.
                        lstUserIDs.Add(Tools.ConvertToInt(userID.InnerXml.Trim()));
                    }
                }
            }

            return lstUserIDs;
        }
        #endregion



        #region Features Group 16
        /// <summary>
        /// each member in the list have: Feature, Vendor, Server ,Description
        /// </summary>
        /// <returns></returns>
        public List<ProductFeature> GetProductFeaturesToUpdate(Stream xml)
        {
            // Empty list unless the message is UPD_FEATURES or UPD_ACTIVE_PRODUCTS; for other
            // types the stream is never read.
            List<ProductFeature> liFeatures = new List<ProductFeature>();

            if (_typeOfMessage == Shared.Enums.MessageTypes.UPD_FEATURES || _typeOfMessage == Shared.Enums.MessageTypes.UPD_ACTIVE_PRODUCTS)
            {
                XmlNodeList productFeatureList = null;
                
                //in case we get the XML document from HTTP request, set the document and the get the nodes
                if (xml != null)
                {
                    // When a stream is given, it is loaded into a fresh document whose root is
                    // PRODUCTS rather than ULM, and the stored message is not consulted.
                    XmlDocument httpXml = new XmlDocument();
                    // With a null resolver, Load does not fetch external DTDs or entities that the
                    // stream refers to.
                    httpXml.XmlResolver = null;
                    // Load reads from the stream's current position, and malformed XML throws
                    // XmlException out of this method.
                    httpXml.Load(xml);
                    productFeatureList = httpXml.SelectNodes("/PRODUCTS/RECORD");
                }
                else//otherwise, get the nodes from the existing document that was sent by the agent
                {
                    // The relative path is evaluated from the document node, so it reaches the
                    // same ULM root as the absolute paths used elsewhere.
                    productFeatureList = _xmlDoc.SelectNodes("ULM/PRODUCTS/RECORD");
                }

                //if the XML contains some nodes that have the data of the features 
                if (productFeatureList != null)
                {
                    foreach (XmlNode recordsNode in productFeatureList)
                    {
                        // The nodes come from SelectNodes on element paths, so each RECORD is an
                        // element and has an attribute collection.
                        XmlAttributeCollection attributeCollection = recordsNode.Attributes;
                        string description = string.Empty;
                        // The description is an optional fifth attribute; with four attributes it
                        // stays empty.
                        if (attributeCollection.Count >= 5)
                        {
                            description = attributeCollection[4].Value.ToString().Trim();
                        }
                        // Values are taken by attribute position, not by name: the first four
                        // attributes in document order go to the ProductFeature constructor, so
                        // each RECORD needs at least four attributes in the order the constructor
                        // expects, and each value is trimmed first.
                        ProductFeature feature = new ProductFeature(attributeCollection[0].Value.ToString().Trim(), attributeCollection[1].Value.ToString().Trim(), attributeCollection[2].Value.ToString().Trim(), attributeCollection[3].Value.ToString().Trim(),description);
                        liFeatures.Add(feature);
                    }
                }
            }
            return liFeatures;
        }
        #endregion

        #region Features Group 17
        /// <summary>
        /// return the URL of the server from where we need to get the features XML (return null when there is no URL)
        /// </summary>
        /// <returns></returns>
        public string GetUrlToUpdateFeatures()
        {
            // Null, not empty, when the type is neither UPD_FEATURES nor PKG_UPD, or when URL is
            // missing or blank.
            string urlForFeatures = null;

            //UPD_FEATURES(313) or PKG_UPD(416)
            if (_typeOfMessage == Shared.Enums.MessageTypes.UPD_FEATURES || _typeOfMessage == Shared.Enums.MessageTypes.PKG_UPD)
            {
                //1. try to get the URL node -> URL
                XmlNode xnURL = _xmlDoc.SelectSingleNode("/ULM/URL");
                // The blank check runs on the trimmed text, and the trimmed text is also what is
                // returned.
                if (xnURL != null && xnURL.InnerXml.Trim() != "")
                {
                    urlForFeatures = xnURL.InnerXml.Trim();
                }
            }

            return urlForFeatures;
        }

        /// <summary>
        /// return the features and packages of features to update (return null when there are no features)
        /// </summary>
        /// <returns></returns>
        public List<FeaturesPackagesRequest> GetUpdateFeaturesPackagesRequest(Stream xmlStream)
        {
            // Stays null, not an empty list, when no FEATURE elements are found. This method does
            // not check the message type, so it parses whatever stream or stored document it is
            // given.
            List<FeaturesPackagesRequest> lstFeaturesPackages = null;
            XmlNodeList xnlFeatures = null;

            //in case we get the XML document from HTTP request, set the document and the get the nodes
            if (xmlStream != null)
            {
                // A given stream is expected to have a FEATURES root; otherwise features come from
                // /ULM/FEATURES in the stored message.
                XmlDocument httpXml = new XmlDocument();
                // External DTD and entity references in the stream are not resolved during Load.
                httpXml.XmlResolver = null;
                httpXml.Load(xmlStream);
                xnlFeatures = httpXml.SelectNodes("/FEATURES/FEATURE");
            }
            else//otherwise, get the nodes from the existing document
            {
                xnlFeatures = _xmlDoc.SelectNodes("/ULM/FEATURES/FEATURE");
            }

            if (xnlFeatures != null && xnlFeatures.Count > 0)
            {
                lstFeaturesPackages = new List<FeaturesPackagesRequest>();

                foreach (XmlNode xnFeature in xnlFeatures)
                {
                    // One request per FEATURE element, in document order, with package members
                    // nested inside it instead of flattened into the list.
                    FeaturesPackagesRequest featuresPackage = new FeaturesPackagesRequest();

                    // name, description and vendor are copied exactly as given, untrimmed, and
                    // each FEATURE element is expected to carry all three.
                    XmlAttribute xaAttribute = xnFeature.Attributes["name"];
                    featuresPackage.Feature = xaAttribute.Value;

                    xaAttribute = xnFeature.Attributes["description"];
                    featuresPackage.Description = xaAttribute.Value;

                    xaAttribute = xnFeature.Attributes["vendor"];
                    featuresPackage.Vendor = xaAttribute.Value;

                    xaAttribute = xnFeature.Attributes["feature_version"];
                    // A missing or empty feature_version becomes ""; a whitespace-only one also
                    // ends as "" once it is trimmed in the else branch, for example "  " becomes
                    // "".
                    if (xaAttribute == null || string.IsNullOrEmpty(xaAttribute.Value.ToString()))
                    {
                        featuresPackage.FeatureVersion = "";
                    }
                    else
                    {
                        featuresPackage.FeatureVersion = xaAttribute.Value.Trim();
                    }

                    xaAttribute = xnFeature.Attributes["is_package"];
                    // The comparison is exact and case-sensitive: only "true" marks a package, so
                    // "True" or "1" gives '0'.
                    featuresPackage.IsPackage = xaAttribute.Value == "true" ? '1' : '0';

                    //in case of a package, get the features of the package
                    if (featuresPackage.IsPackage == '1')
                    {
                        // Every child node of a package FEATURE is treated as a member and read
                        // with the same attribute names as its parent.
                        XmlNodeList xnlPackageFeatures = xnFeature.ChildNodes;
                        if (xnlPackageFeatures != null && xnlPackageFeatures.Count > 0)
                        {
                            // The member list is created only when the package has children, so a
                            // childless package leaves PackageFeatures at its default.
                            featuresPackage.PackageFeatures = new List<FeatureDescription>();

                            foreach (XmlNode xnPackageFeature in xnlPackageFeatures)
                            {
                                FeatureDescription featureDescription = new FeatureDescription();

                                XmlAttribute xaPackageAttribute = xnPackageFeature.Attributes["name"];
                                featureDescription.Feature = xaPackageAttribute.Value;

                                xaPackageAttribute = xnPackageFeature.Attributes["description"];
                                featureDescription.Description = xaPackageAttribute.Value;

                                xaPackageAttribute = xnPackageFeature.Attributes["vendor"];
                                featureDescription.Vendor = xaPackageAttribute.Value;

                                xaPackageAttribute = xnPackageFeature.Attributes["feature_version"];
                                // Same version rule as the parent feature: missing or empty gives
                                // "", anything else is trimmed.
                                if (xaPackageAttribute == null || string.IsNullOrEmpty(xaPackageAttribute.Value.ToString()))
                                {
                                    featureDescription.FeatureVersion = "";
                                }
                                else
                                {
                                    featureDescription.FeatureVersion = xaPackageAttribute.Value.Trim();
                                }

                                // Members are always marked as plain features, so nested packages
                                // are not expanded any further.
                                featureDescription.IsPackage = '0';
                                featuresPackage.PackageFeatures.Add(featureDescription);
                            }
                        }
                    }

                    lstFeaturesPackages.Add(featuresPackage);
                }
            }

            return lstFeaturesPackages;
        }
        #endregion


        #region Features Group 19 (318 & 375)
        /// <summary>
        /// return the selected statistics request parameters
        /// </summary>
        /// <returns></returns>
        public List<SelectedStatisticsRequest> GetFeatureUsageStatisticsRequestDetails()
        {
            // Empty unless the message is GET_FEATURE_STATISTICS; each /ULM/SELECTED/PARM element
            // that has attributes adds one request.
            List<SelectedStatisticsRequest> lstSelectedStatisticsRequest = new List<SelectedStatisticsRequest>();

            if (_typeOfMessage == Shared.Enums.MessageTypes.GET_FEATURE_STATISTICS)
            {
                XmlNodeList selectedList = _xmlDoc.SelectNodes("/ULM/SELECTED/PARM");

                if (selectedList != null && selectedList.Count > 0)
                {
                    foreach (XmlNode item in selectedList)
                    {
                        XmlAttributeCollection attributes = item.Attributes;

                        if (attributes != null)
                        {
                            SelectedStatisticsRequest selectedStatisticsRequest = new SelectedStatisticsRequest();

                            // Attributes are matched by name, so their order does not matter;
                            // unknown names are ignored and absent ones leave the property at its
                            // default. For example <PARM feature=" F1 " server="S"/> sets
                            // FeatureName "F1" and ServerName "S".
                            foreach (XmlAttribute attribute in attributes)
                            {
                                // The switch compares names case-sensitively, so an attribute
                                // named "Server" is ignored.
                                switch (attribute.Name)
                                {
                                    case "server":
                                        selectedStatisticsRequest.ServerName = attribute.Value.Trim();
                                        break;
                                    case "vendor":
                                        selectedStatisticsRequest.VendorName = attribute.Value.Trim();
                                        break;
                                    case "feature":
                                        selectedStatisticsRequest.FeatureName = attribute.Value.Trim();
                                        break;
                                    case "version":
                                        selectedStatisticsRequest.FeatureVersion = attribute.Value.Trim();
                                        break;
                                }
                            }

                            lstSelectedStatisticsRequest.Add(selectedStatisticsRequest);
                        }
                    }
                }
            }
            return lstSelectedStatisticsRequest;
        }

        /// <summary>
        /// return the request of selected statistics (with only one member in the list)
        /// </summary>
        /// <returns></returns>
        public List<SelectedStatisticsRequest> GetSelectedStatisticsRequestDetails()
        {
            // A one-element list for REMOVE_FROM_CHECKOUT_DATA or DELETE_DEMO_RECORD, and an empty
            // list for every other type.
            List<SelectedStatisticsRequest> lstSelectedStatisticsRequest = new List<SelectedStatisticsRequest>();

            //Remove from checkout data
            if (_typeOfMessage == Shared.Enums.MessageTypes.REMOVE_FROM_CHECKOUT_DATA || _typeOfMessage == Shared.Enums.MessageTypes.DELETE_DEMO_RECORD)
            { 
                //we have only one checkout at the time to remove, therefore we will have only one member in the list
                SelectedStatisticsRequest selectedStatisticsRequest = new SelectedStatisticsRequest();

                //1. server 
                XmlNode xnServer = _xmlDoc.SelectSingleNode("/ULM/SERVER/text()");
                // The text() step selects only the first text node child of SERVER; the blank
                // check trims, but the stored value is untrimmed, so " S1 " is kept as " S1 ".
                if (xnServer != null && xnServer.Value.Trim() != "")
                {
                    selectedStatisticsRequest.ServerName = xnServer.Value;
                }
                
                //2. vendor
                XmlNode xnVendor = _xmlDoc.SelectSingleNode("/ULM/VENDOR/text()");
                // Vendor, feature and version below follow the same rule: a blank value leaves the
                // property at its default, and a non-blank one is stored untrimmed.
                if (xnVendor != null && xnVendor.Value.Trim() != "")
                {
                    selectedStatisticsRequest.VendorName = xnVendor.Value;
                }
                
                //3. feature
                XmlNode xnFeature = _xmlDoc.SelectSingleNode("/ULM/FEATURE/text()");
                if (xnFeature != null && xnFeature.Value.Trim() != "")
                {
                    selectedStatisticsRequest.FeatureName = xnFeature.Value;
                }
                
                //4. version
                XmlNode xnVersion = _xmlDoc.SelectSingleNode("/ULM/VERSION/text()");
                if (xnVersion != null && xnVersion.Value.Trim() != "")
                {
                    selectedStatisticsRequest.FeatureVersion = xnVersion.Value;
                }

                //5. User Id
                XmlNode xnUserID = _xmlDoc.SelectSingleNode("/ULM/USERID/text()");
                if (xnUserID != null && xnUserID.Value.Trim() != "")
                {
                    int userId = 0;
                    // TryParse writes 0 to the out variable on failure, so "12a" or an
                    // out-of-range number gives UserID 0 rather than an exception.
                    int.TryParse(xnUserID.Value, out userId);
                    selectedStatisticsRequest.UserID = userId;
                }

                //7. id
                XmlNode xnCheckoutID = _xmlDoc.SelectSingleNode("/ULM/ID/text()");
                if (xnCheckoutID != null && xnCheckoutID.Value.Trim() != "")
                {
                    int checkoutID = 0;
                    // Same fallback as the user ID: text that cannot be parsed stores ID 0.
                    int.TryParse(xnCheckoutID.Value, out checkoutID);
                    selectedStatisticsRequest.ID = checkoutID;
                }

                //8. license Type
                List<LicenseTypes> liLicenseTypes = ParseLicenseTypes("/ULM/LICENSE_TYPE");
                // Whatever ParseLicenseTypes returns, only its first entry is used, since a single
                // checkout has one license type.
                if (liLicenseTypes != null && liLicenseTypes.Count > 0)
                {
                    selectedStatisticsRequest.LicenseType = liLicenseTypes[0];
                }

                //9. additional key
                XmlNodeList xnlpublicKeys = _xmlDoc.SelectNodes("/ULM/ADDITIONAL_KEY");
                if (xnlpublicKeys != null && xnlpublicKeys.Count > 0)
                {
                    // Only the first ADDITIONAL_KEY element is used, and InnerText is trimmed.
                    selectedStatisticsRequest.AdditionalKey = xnlpublicKeys[0].InnerText.Trim();
                }

                //add selected Stats request 
                lstSelectedStatisticsRequest.Add(selectedStatisticsRequest);
            }

            return lstSelectedStatisticsRequest;
        }


        /// <summary>
        /// return the add selected statistic request
        /// </summary>
        /// <returns></returns>
        public AddSelectedStatisticsRequest GetAddSelectedStatisticsRequestDetails()
        {
            // Null unless the message is ADD_SELECTED; on a match the object is always returned,
            // even when it has no features, user or ID.
            AddSelectedStatisticsRequest addSelectedStatisticsRequest = null;

            //ADD_SELECTED(370)
            if (_typeOfMessage == Shared.Enums.MessageTypes.ADD_SELECTED)
            {
                addSelectedStatisticsRequest = new AddSelectedStatisticsRequest();
                
                //1. get the feature the user want to find the users that use it
                XmlNodeList xnlFeatures = _xmlDoc.SelectNodes("/ULM/FEATURE");

                if (xnlFeatures != null && xnlFeatures.Count > 0)
                {
                    // Features is created only when at least one FEATURE element exists; otherwise
                    // it keeps its default.
                    addSelectedStatisticsRequest.Features = new List<FeatureVendorServer>();
                    foreach (XmlNode xnFeature in xnlFeatures)
                    {
                        XmlAttribute xaServerName  = xnFeature.Attributes["server"];
                        XmlAttribute xaVendorName = xnFeature.Attributes["vendor"];
                        XmlAttribute xaFeatureName = xnFeature.Attributes["name"];
                        XmlAttribute xaFeatureVersion = xnFeature.Attributes["version"];
                        // The license type is read through the shared attribute helper, and
                        // server, vendor and version are read directly.
                        LicenseTypes? licenseType = ParseLicenseTypeAttribute(xnFeature, "license_type");
                        XmlAttribute xaAdditionalKey = xnFeature.Attributes["additional_key"];  

                        // Features with a missing or blank name are skipped. For the rest, a
                        // missing server, vendor or additional key stays null, while a missing
                        // version becomes "". For example <FEATURE name=" F " vendor="V"/> gives
                        // Feature "F", Vendor "V", Server null and Version "".
                        if (!String.IsNullOrWhiteSpace(xaFeatureName?.Value))
                        {
                            addSelectedStatisticsRequest.Features.Add(
                                new FeatureVendorServer()
                                {
                                    Server = xaServerName?.Value?.Trim(),
                                    Vendor = xaVendorName?.Value?.Trim(),
                                    Feature = xaFeatureName.Value.Trim(),
                                    Version = xaFeatureVersion?.Value?.Trim() ?? string.Empty,
                                    LicenseType = licenseType,
                                    AdditionalKey = xaAdditionalKey?.Value?.Trim()
                                });
                        }

                    }
                }
              

                //2. get the user ID
                XmlNode xnUserID = _xmlDoc.SelectSingleNode("/ULM/USERID/text()");
                if (xnUserID != null && xnUserID.Value.Trim() != "")
                {
                    int iUserID = 0;
                    // Text that cannot be parsed gives UserID 0 through TryParse's out value.
                    int.TryParse(xnUserID.Value, out iUserID);
                    addSelectedStatisticsRequest.UserID = iUserID;
                }

                //3.  get the product ID
                XmlNode xnProductID = _xmlDoc.SelectSingleNode("/ULM/ID/text()");
                if (xnProductID != null && xnProductID.Value.Trim() != "")
                {
                    int iProductID = 0;
                    // The product ID is read from /ULM/ID, with the same fallback to 0 when the
                    // text is not a valid int.
                    int.TryParse(xnProductID.Value, out iProductID);
                    addSelectedStatisticsRequest.ID = iProductID;
                }
            }
            return addSelectedStatisticsRequest;
        }
        #endregion



        #region Features Group 20
        /// <summary>
        /// return the license information request
        /// </summary>
        /// <returns></returns>
        public LicensesInformationRequest GetLicensesInformationRequestDetails()
        {
            // Null unless TypeOfMessage is GET_LICENSES_INFO; on a match an object is returned
            // even when PARAM is missing.
            LicensesInformationRequest licensesInformationRequest = null;

            if (TypeOfMessage == Shared.Enums.MessageTypes.GET_LICENSES_INFO)
            {
                licensesInformationRequest = new LicensesInformationRequest();
                
                //1. select the PARAM node and get the Feature, server and vendor name
                XmlNode xnParam = _xmlDoc.SelectSingleNode("/ULM/PARAM");
                if (xnParam != null)
                {
                    // PARAM attributes are matched by name; other attributes are ignored, and a
                    // blank value leaves its property at the default.
                    foreach (XmlAttribute attribute in xnParam.Attributes)
                    {
                        switch (attribute.Name)
                        {
                            case "server":
                                // Only non-blank values are stored, and they are trimmed; for
                                // example server="  " leaves Server unset.
                                if (attribute.Value != null && attribute.Value.Trim() != "")
                                {
                                    licensesInformationRequest.Server = attribute.Value.Trim();
                                }
                                break;
                            case "vendor":
                                if (attribute.Value != null && attribute.Value.Trim() != "")
                                {
                                    licensesInformationRequest.Vendor = attribute.Value.Trim();
                                }
                                break;
                            case "feature":
                                if (attribute.Value != null && attribute.Value.Trim() != "")
                                {
                                    licensesInformationRequest.Feature = attribute.Value.Trim();
                                }
                                break;
                        }
                    }
                }
            }

            return licensesInformationRequest;
        }
        #endregion



        #region Features Group 44
        /// <summary>
        /// return the new admin name in case of editing the admin
        /// </summary>
        /// <returns></returns>
        public string GetSetAdminName()
        {
            // Empty unless the message is SET_ADMIN and it has a NAME element.
            string admin = "";

            if (_typeOfMessage == Shared.Enums.MessageTypes.SET_ADMIN)
            {
                // The relative path from the document node reaches the same ULM root as
                // "/ULM/NAME".
                XmlNode xnOldAdminName = _xmlDoc.SelectSingleNode("ULM/NAME");
                if (xnOldAdminName != null)
                {
                    // InnerXml is returned untrimmed and keeps escaped markup, so a NAME of
                    // a&amp;b comes back as "a&amp;b", whereas the password getter below uses
                    // InnerText and decodes it.
                    admin = xnOldAdminName.InnerXml;
                }
            }
            return admin;
        }




        /// <summary>
        /// return the new admin password in case of editing the admin
        /// </summary>
        /// <returns></returns>
        public string GetSetAdminPWD()
        {
            string admin = "";

            if (_typeOfMessage == Shared.Enums.MessageTypes.SET_ADMIN)
            {
                XmlNode xnOldAdminPWD = _xmlDoc.SelectSingleNode("ULM/PWD");
                if (xnOldAdminPWD != null)
                {
                    // InnerText decodes entities and joins all descendant text, so a PWD of
                    // a&amp;b comes back as "a&b", untrimmed.
                    admin = xnOldAdminPWD.InnerText;
                }
            }
            return admin;
        }
        #endregion


        #region Features Group 47 version 3
        /// <summary>
        /// return the request of the workstations status (list of workstations - hardware and software details)
        /// </summary>
        /// <returns></returns>
        public WorkstationsStatusRequest GetWorkstationsStatus3Request()
        {
            // Null unless the message is GET_USERS_STAT3; on a match the paging data is copied
            // from the analyzer, and each filter is set only when its element has non-blank text.
            WorkstationsStatusRequest workstationsRequest = null;

            //check the type of message is GET_USERS_STAT3(323)
            if (_typeOfMessage == Shared.Enums.MessageTypes.GET_USERS_STAT3)
            {
                workstationsRequest = new WorkstationsStatusRequest();
                // Paging is taken from the analyzer itself, not from the elements read below.
                workstationsRequest.Paging = this.Paging;

                XmlNode xnHostName = _xmlDoc.SelectSingleNode("/ULM/HOSTNAME");
                if (xnHostName != null && xnHostName.InnerText.Trim() != "")
                {
                    // The check trims, but HostName and AgentVersion are stored untrimmed.
                    workstationsRequest.HostName = xnHostName.InnerText;
                }

                XmlNode xnAgentVersion = _xmlDoc.SelectSingleNode("/ULM/AGENT_VERSION");
                if (xnAgentVersion != null && xnAgentVersion.InnerText.Trim() != "")
                {
                    workstationsRequest.AgentVersion = xnAgentVersion.InnerText;
                }

                XmlNode xnOnline = _xmlDoc.SelectSingleNode("/ULM/ONLINE");
                if (xnOnline != null && xnOnline.InnerText.Trim() != "")
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case after
                    // trimming; any other text, such as "1", throws FormatException. A missing or
                    // blank element leaves the property at its default.
                    workstationsRequest.Online = Convert.ToBoolean(xnOnline.InnerText.Trim());
                }

                XmlNode xnIdle = _xmlDoc.SelectSingleNode("/ULM/IDLE");
                if (xnIdle != null && xnIdle.InnerText.Trim() != "")
                {
                    // IDLE and INSTALLED follow the same parsing rule as ONLINE.
                    workstationsRequest.Idle = Convert.ToBoolean(xnIdle.InnerText.Trim());
                }

                XmlNode xnInstalled = _xmlDoc.SelectSingleNode("/ULM/INSTALLED");
                if (xnInstalled != null && xnInstalled.InnerText.Trim() != "")
                {
                    workstationsRequest.Installed = Convert.ToBoolean(xnInstalled.InnerText.Trim());
                }
            }
            return workstationsRequest;
        }
        #endregion

        #region Features Group 54 version 2
        /// <summary>
        /// return the new license information request
        /// </summary>
        /// <returns></returns>
        public LicenseInfoRequest GetLicenseInfo2Request()
        {
            // Any other message type gives null, and no partial request is built.
            if (_typeOfMessage != Shared.Enums.MessageTypes.GET_LICENSE_INFO2 && _typeOfMessage != Shared.Enums.MessageTypes.GET_LICENSE_INFO
                // the agents' types AgentsListener hands to ProcessLicenseInfo2Request
                && _typeOfMessage != Shared.Enums.MessageTypes.LicenseInfo2 && _typeOfMessage != Shared.Enums.MessageTypes.ReqArcGisLevelUsage)
                return null;

            // The stored document is wrapped so that the root is read through item helpers rather
            // than raw XPath.
            var rootItem = XmlUlmContext.Create(_xmlDoc).Ulm;

            // IncludeObsolete is false when the value is missing or not a boolean, and "True"
            // parses as true. EXCLUDE_LICENSES is split on commas and each piece goes through
            // int.Parse, so "3,8" gives [3, 8] and "3,,8" throws FormatException. Features and
            // products without a non-blank name are dropped. Blank ADDITIONAL_KEY values are
            // skipped, and LicenseTypes is read from /ULM/LICENSE_TYPE.
            return new LicenseInfoRequest
            {
                BaseInfo = { PagingData = Paging },
                ServerName = rootItem.GetSingleItemOrNull("SERVER")?.GetInnerValueOrDefault(),
                VendorName = rootItem.GetSingleItemOrNull("VENDOR")?.GetInnerValueOrDefault(),
                IncludeObsolete =
                    rootItem.GetSingleItemOrNull("INCLUDE_OBSOLETE")?.GetInnerValueOrDefault(item =>
                        bool.TryParse(item, out bool result) ? result : false) ?? false,
                ExcludeLicenseIds = rootItem.GetSingleItemOrNull("EXCLUDE_LICENSES")?.GetInnerValueOrDefault(
                    item => item.Split(',').Select(int.Parse).ToList()),
                Features = rootItem.GetItems("FEATURE")
                    .Select(item => new { item, featureName = item.GetAttribute("name") })
                    .Where(a => !String.IsNullOrWhiteSpace(a.featureName))
                    .Select(a => new FeatureVendorServer
                    {
                        Feature = a.featureName,
                        Server = a.item.GetAttribute("server")?.Trim(),
                        Vendor = a.item.GetAttribute("vendor")?.Trim(),
                        Version = a.item.GetAttribute("version", string.Empty),
                        LicenseType = ParseLicenseTypeAttribute(a.item.Element, "license_type"),
                        AdditionalKey = a.item.GetAttribute("additional_key")
                    })
                    .ToList(),
                Products = rootItem.GetItems("PRODUCT")
                    .Select(item => new { item, productName = item.GetAttribute("name") })
                    .Where(a => !string.IsNullOrWhiteSpace(a.productName))
                    .Select(a => new FeatureVendorServer(){ Feature = a.productName, Version = a.item.GetAttribute("version", String.Empty) })
                    .ToList(),                  
                AdditionalKey = rootItem.GetItems("ADDITIONAL_KEY")
                    .Select(item => new {item, value = item.GetInnerValueOrDefault()})
                    .Where(a => !string.IsNullOrWhiteSpace(a.value))
                    .Select(a => a.value)
                    .ToList(),
                LicenseTypes = ParseLicenseTypes("/ULM/LICENSE_TYPE")
            };
        }
        #endregion
    }
}
