/*
 * Reads an XML reply whose root is ULM and turns its parts into server objects. A constructor
 * loads or takes the document and classifies it once, from the type attribute of its single
 * MESSAGE element. The message-specific getters (error text, error code, host details, session ID,
 * authentication, monitored processes) check that stored type and return empty results when it
 * does not match. The configuration getters ignore the type and read their own child elements of
 * ULM directly. GetConfigElements also fills the licensing properties as a side effect, so those
 * properties hold their defaults until it has been called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.VO.LDAP;

namespace BravaTia.Server
{
    public class XmlAnalyzer
    {
        /// <summary>
        /// The parsed reply that every getter reads from; only a constructor sets it, and the
        /// string constructor never leaves it null.
        /// </summary>
        private XmlDocument _xmlDoc;
        /// <summary>
        /// Result of GetTypeOfMessage, computed once in the constructor, so the getters that check
        /// it never scan the document again.
        /// </summary>
        private MessageTypes _typeOfMessage;
        /// <summary>
        /// This and the licensing values below are written only by GetConfigElements, from
        /// attributes of /ULM/LICENSING; a property whose attribute is absent keeps its earlier
        /// value.
        /// </summary>
        public bool IsLDAPLicensed { get; set; }

        public bool IsReadLicenseFileLicensed { get; set; }

        public bool IsTokenFlexLicensed { get; set; }

        public bool IsOptionFileLicensed { get; set; }

        public bool IsLightVersion { get; set; }

        public bool IsLiveMonitoringVersion { get; set; }

        /// <summary>
        /// Only GetConfigElements assigns this, through Convert.ToInt32, so non-numeric
        /// Number_of_Ports text throws there rather than leaving this at zero.
        /// </summary>
        public int NumberOfLicensedPorts { get; private set; }

        public string MasterID { get; private set; }
        /// <summary>
        /// Malformed text makes LoadXml throw XmlException, so the message type is classified only
        /// after a successful load.
        /// </summary>
        public XmlAnalyzer(string answerString)
        {
            _xmlDoc = new XmlDocument();
            // With the resolver cleared before LoadXml, external DTDs or entities referenced in
            // the text are not fetched while loading.
            _xmlDoc.XmlResolver = null;
            _xmlDoc.LoadXml(answerString);
            _typeOfMessage = GetTypeOfMessage();
        }
        /// <summary>
        /// Uses an already parsed document as given, without changing its resolver; a null document
        /// classifies as Unknown, but the configuration getters then throw NullReferenceException
        /// when they query it.
        /// </summary>
        public XmlAnalyzer(XmlDocument doc)
        {
            _xmlDoc = doc;
            _typeOfMessage = GetTypeOfMessage();
        }

        /// <summary>
        /// Get the type Of the received message.
        /// </summary>
        private MessageTypes GetTypeOfMessage()
        {
            // Unknown is returned when there is no document or when the number of MESSAGE elements
            // is not exactly one; zero and several matches are treated alike.
            MessageTypes messageType = MessageTypes.Unknown;
            if (_xmlDoc == null) return messageType;
            // GetElementsByTagName searches the whole tree at any depth, unlike the rooted XPath
            // used elsewhere, so a MESSAGE element anywhere counts.
            XmlNodeList o = _xmlDoc.GetElementsByTagName("MESSAGE");
            if (o.Count == 1)
            {
                // A MESSAGE element without a type attribute makes the indexer return null, and
                // this line then throws NullReferenceException.
                var type = o[0].Attributes["type"].Value;
                // Case-insensitive, so type="error" and type="ERROR" both give MessageTypes.Error;
                // a name that is not in the enum throws ArgumentException, and a numeric string is
                // accepted as the underlying value.
                messageType = (MessageTypes)Enum.Parse(typeof(MessageTypes), type, true);
            }

            return messageType;
        }

        /// <summary>
        /// Returns the type found at construction; the value is not recomputed if the document
        /// passed to the second constructor is changed later.
        /// </summary>
        public MessageTypes TypeOfMessage { get { return _typeOfMessage; } }

        /// <summary>
        /// Returns the MESSAGE text only for Error replies; any other type, or a missing element,
        /// gives the empty string.
        /// </summary>
        public string GetErrorMessage()
        {
            string lce = "";
            if (_typeOfMessage == MessageTypes.Error)
            {
                // The leading // lets ULM sit at any depth, and InnerText joins all descendant
                // text, so any nested markup is flattened into one string.
                var message = _xmlDoc.SelectSingleNode("//ULM/MESSAGE");
                if (message != null)
                {
                    lce = message.InnerText;
                }
            }

            return lce;
        }

        /// <summary>
        /// Convert a string to int.
        /// </summary>
        private int ConvertToInt(string value)
        {
            // Maps any unparsable text to -1: "42" gives 42, while "4x", null or "3000000000"
            // (beyond Int32) give -1. A real "-1" in the text therefore looks the same as a
            // failure, and GetConfigServerElements treats both as no value.
            int converted = -1;
            try
            {
                int i;
                if (Int32.TryParse(value, out i))
                {
                    converted = i;
                }
            }
            catch { }
            return converted;
        }


        /// <summary>
        /// Yields the character only when the text is exactly one character long: "1" gives '1',
        /// but "10", "" or null give the space character, which GetConfigServerElements then stores
        /// as Enabled.
        /// </summary>
        private char ConvertStringToChar(string Enabledvalue)
        {
            char converted = ' ';

            try
            {
                char i;
                if (char.TryParse(Enabledvalue, out i))
                {
                    converted = i;
                }

            }
            catch { }
            return converted;
        }

        /// <summary>
        /// Does two jobs in one call: it first copies the LICENSING attributes into this object's
        /// properties, then returns every CONFIG element keyed by its name attribute. Callers that
        /// need the licensing properties must call this first.
        /// </summary>
        public Dictionary<string, Config> GetConfigElements()
        {
            // When LICENSING is absent, every licensing property keeps its previous value;
            // attribute names are matched case-sensitively, and unknown ones are ignored.
            var xmlNode = _xmlDoc.SelectSingleNode("/ULM/LICENSING");
            if (xmlNode != null)
            {
                foreach (XmlAttribute attr in xmlNode.Attributes)
                {
                    switch (attr.Name)
                    {
                        case "Read_License_File":
                            // Boolean.Parse accepts only true or false in any letter case, with
                            // surrounding whitespace allowed; "1" or "yes" throws FormatException
                            // and aborts the whole call, and the other flags below follow the same
                            // rule.
                            IsReadLicenseFileLicensed = Boolean.Parse(attr.Value);
                            break;
                        case "FLEXlm_Option_File_Management":
                            IsOptionFileLicensed = Boolean.Parse(attr.Value);
                            break;
                        case "LDAP_Group_Synchronization":
                            IsLDAPLicensed = Boolean.Parse(attr.Value);
                            break;
                        case "Number_of_Ports":
                            NumberOfLicensedPorts = Convert.ToInt32(attr.Value);
                            break;
                        case "IsLightVersion":
                            IsLightVersion = Boolean.Parse(attr.Value);
                            break;
                        case "IsLiveMonitoringVersion":
                            IsLiveMonitoringVersion = Boolean.Parse(attr.Value);
                            break;
                        case "MasterID":
                            // Stored verbatim, without trimming.
                            MasterID = attr.Value;
                            break;
                        case "TokenFlex":
                            IsTokenFlexLicensed = Boolean.Parse(attr.Value);
                            break;
                    }
                }
            }
            var result = new Dictionary<string, Config>();
            var configList = _xmlDoc.SelectNodes("/ULM/CONFIG");
            // Each CONFIG element becomes one Config; attributes missing from the element leave
            // that Config's own defaults.
            foreach (XmlNode node in configList)
            {
                var config = new Config();
                foreach (XmlAttribute attr in node.Attributes)
                {
                    switch (attr.Name)
                    {
                        case "id":
                            // Int32.Parse throws on non-numeric or out-of-range text, unlike
                            // ConvertToInt, which falls back to -1; category is read the same way.
                            config.ID = Int32.Parse(attr.Value);
                            break;
                        case "name":
                            config.ConfigName = attr.Value;
                            break;
                        case "type":
                            config.ConfigType = attr.Value;
                            break;
                        case "value":
                            config.ConfigVal = attr.Value;
                            break;
                        case "category":
                            config.ConfigCategory = Int32.Parse(attr.Value);
                            break;

                    }
                }
                // Dictionary.Add throws ArgumentException when two CONFIG elements share a name,
                // and ArgumentNullException when one has no name attribute, so names must be
                // present and unique; keys are case-sensitive.
                result.Add(config.ConfigName, config);
            }

            return result;
        }

        public IList<ConfigDontSave> GetConfigDontSaveElements()
        {
            // Collects every DONOTSAVECONFIG child of ULM in document order; the result is an
            // empty list, never null, when there are none.
            IList<ConfigDontSave> configDontSaveColl = new List<ConfigDontSave>();
            var configList = _xmlDoc.SelectNodes("/ULM/DONOTSAVECONFIG");
            foreach (XmlNode node in configList)
            {
                var config = new ConfigDontSave();
                foreach (XmlAttribute attr in node.Attributes)
                {
                    switch (attr.Name)
                    {
                        case "id":
                            config.ID = Int32.Parse(attr.Value);
                            break;
                        case "dirPath":
                            config.DirPath = attr.Value;
                            break;
                    }
                }
                // Added even when neither id nor dirPath was present, in which case it carries
                // only defaults.
                configDontSaveColl.Add(config);
            }

            return configDontSaveColl;
        }

        public IList<ConfigUnreported> GetConfigUnreportedElements()
        {
            // Follows the same pattern for UNREPORTEDCONFIG elements, keeping id and name; order
            // follows the document, and duplicates are kept.
            IList<ConfigUnreported> configUnreportedColl = new List<ConfigUnreported>();
            var configList = _xmlDoc.SelectNodes("/ULM/UNREPORTEDCONFIG");
            foreach (XmlNode node in configList)
            {
                var config = new ConfigUnreported();
                foreach (XmlAttribute attr in node.Attributes)
                {
                    switch (attr.Name)
                    {
                        case "id":
                            config.ID = Int32.Parse(attr.Value);
                            break;
                        case "name":
                            config.Name = attr.Value;
                            break;
                    }
                }
                configUnreportedColl.Add(config);
            }

            return configUnreportedColl;
        }

        public IList<HierarchyObject> GetPreviewData()
        {
            // This relative XPath, evaluated on the document node, selects ULM at the root, so it
            // matches the same element as /ULM/PREVIEW.
            var preview = _xmlDoc.SelectSingleNode("ULM/PREVIEW");
            if (preview != null)
            {
                // Only the markup inside PREVIEW is deserialized, so the list's own root element
                // must be the first child of PREVIEW.
                var innerXml = preview.InnerXml;

                var xmlSerializerNamespaces = new System.Xml.Serialization.XmlSerializerNamespaces();
                xmlSerializerNamespaces.Add("", "");


                // By default, XmlSerializer for List<HierarchyObject> expects a root element named
                // ArrayOfHierarchyObject with one HierarchyObject child per item; a different root
                // throws InvalidOperationException.
                var xs = new System.Xml.Serialization.XmlSerializer(typeof(List<HierarchyObject>));
                using (StringReader stringReader = new StringReader(innerXml))
                using (XmlTextReader xmlReader = new XmlTextReader(stringReader))
                {
                    // With DTDs prohibited, any DOCTYPE inside the preview makes the reader throw
                    // XmlException instead of processing it, and the null resolver means nothing
                    // external is resolved.
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlReader.XmlResolver = null;
                    return (List<HierarchyObject>)xs.Deserialize(xmlReader);
                }

            }

            // Returns null, not an empty list, when PREVIEW is missing, so callers must tell the
            // two apart.
            return null;
        }


        /// <summary>
        /// Get ConfigServers
        /// </summary>
        public IList<LicenseServerConfiguration> GetConfigServerElements(bool isImport)
        {
            // Builds one LicenseServerConfiguration per SERVERCONFIG element, in document order,
            // together with its HOST children. With isImport, server IDs become -1 and host IDs
            // are not read, so host IDs keep their defaults.
            IList<LicenseServerConfiguration> lcsColl = new List<LicenseServerConfiguration>();
            var configServerList = _xmlDoc.SelectNodes("/ULM/SERVERCONFIG");


            foreach (XmlNode node in configServerList)
            {
                var lcs = new LicenseServerConfiguration();

                // Holds the current attribute name and is reused by both the server loop and the
                // host loop.
                string name;
                foreach (XmlAttribute attrib in node.Attributes)
                {
                    name = attrib.Name;
                    switch (name)
                    {
                        case "id":
                            // On import the id text is never parsed, so a malformed id does not
                            // throw; -1 is set only when an id attribute exists, and otherwise the
                            // default stays.
                            if (!isImport)
                                lcs.ID = Int32.Parse(attrib.Value);
                            else
                                lcs.ID = -1;
                            break;
                        case "description":
                            lcs.Description = attrib.Value;
                            break;
                        case "timezone":
                            lcs.TimeZone = attrib.Value;
                            break;
                        case "enabled":
                            if (attrib.Value == null)
                                break;
                            // A value that is not exactly one character is stored as a space, as
                            // ConvertStringToChar returns.
                            lcs.Enabled = ConvertStringToChar(attrib.Value);
                            break;
                        case "sampleRate":
                            // The -1 fallback from ConvertToInt leaves SampleRate at its default:
                            // "60" sets 60, while "abc" or "-1" sets nothing.
                            int converted = ConvertToInt(attrib.Value);
                            if (converted == -1)
                                break;
                            lcs.SampleRate = converted;
                            break;
                        case "is_triad":
                            // Convert.ToChar(string) demands exactly one character: "Y" gives 'Y',
                            // while "" or "YES" throws FormatException and ends the whole call.
                            // The other char flags below follow the same rule.
                            lcs.IsTriad = Convert.ToChar(attrib.Value);
                            break;
                        case "vendor_name":
                            lcs.VendorName = attrib.Value;
                            break;


                        case "licensemanager":
                            // Only the exact, case-sensitive text Other is replaced by a fixed
                            // generic label; every other value, including "other", is copied
                            // unchanged.
                            if (attrib.Value == "Other")
                                lcs.LicenseManagerType = "BravaTia Generic";
                            else
                                lcs.LicenseManagerType = attrib.Value;
                            break;
                        case "has_license_file":
                            lcs.HasLicenseFile = Convert.ToChar(attrib.Value);
                            break;
                        case "server_side_sampling":
                            lcs.ServerSideSampling = Convert.ToChar(attrib.Value);
                            break;
                        case "cluster_name":
                            lcs.ClusterName = attrib.Value;
                            break;
                        case "show_allocations":
                            lcs.ShowAllocations = Convert.ToChar(attrib.Value);
                            break;
                        case "related_servers_exist":
                            lcs.RelatedServersExist = Convert.ToChar(attrib.Value);
                            break;
                        case "is_token_enabled":
                            lcs.IsTokenEnabled = Convert.ToChar(attrib.Value);
                            break;
                        case "configuration_dirty":
                            lcs.ConfigurationIsDirty = Convert.ToChar(attrib.Value);
                            break;
                        case "config_request_id":
                            // Convert.ToInt32(string) parses with the current culture and throws
                            // FormatException on invalid text.
                            lcs.ConfigurationRequestID = Convert.ToInt32(attrib.Value);
                            break;
                    }

                }
                // Only HOST elements that are direct children of this SERVERCONFIG are read; when
                // there are none, LMHosts is not assigned and keeps whatever the new object holds.
                var hosts = node.SelectNodes("HOST");
                if (hosts != null && hosts.Count > 0)
                {
                    lcs.LMHosts = new List<LMHostBase>();
                    foreach (XmlNode cs in hosts)
                    {
                        var h = new LMHostBase();
                        foreach (XmlAttribute attrib in cs.Attributes)
                        {
                            name = attrib.Name;
                            switch (name)
                            {
                                case "id":
                                    // On import the host ID is skipped and keeps its default,
                                    // matching the server ID handling above.
                                    if (isImport)
                                        break;
                                    h.ID = Int32.Parse(attrib.Value);
                                    break;
                                case "hostname":
                                    // Hostname and password are trimmed, so " srv01 " is stored as
                                    // "srv01"; port, by contrast, is parsed strictly and throws on
                                    // bad text.
                                    h.Hostname = attrib.Value.Trim();
                                    break;
                                case "port":
                                    h.Port = Int32.Parse(attrib.Value);
                                    break;
                                case "password":
                                    h.LoginPassword = attrib.Value.Trim();
                                    break;
                            }
                        }
                        lcs.LMHosts.Add(h);
                    }
                }
                // Each server is appended even if none of its attributes matched a case.
                lcsColl.Add(lcs);
            }

            return lcsColl;
        }

        public IList<LdapDomain> GetConfigLdapDomainsElements()
        {
            // Reads each ADDOMAINCONFIG with its nested ADSYNCCONFIG definitions and their
            // ADSYNCCONFIGDAY entries, three levels deep, into LdapDomain objects in document
            // order.
            IList<LdapDomain> ldapDomains = new List<LdapDomain>();
            var configLdapDomainsList = _xmlDoc.SelectNodes("/ULM/ADDOMAINCONFIG");

            foreach (XmlNode node in configLdapDomainsList)
            {
                var ldapDomain = new LdapDomain();

                foreach (XmlAttribute attrib in node.Attributes)
                {
                    switch (attrib.Name)
                    {
                        //ldap setup
                        case "id":
                            // Unlike the other readers, domain values are trimmed before use;
                            // Convert.ToInt32 still throws on non-numeric text.
                            ldapDomain.Id = Convert.ToInt32(attrib.Value.Trim());
                            break;
                        case "user_name":
                            ldapDomain.User = attrib.Value.Trim();
                            break;
                        case "password":
                            // A blank or whitespace-only password becomes the empty string without
                            // calling cTripleDES.Decrypt; otherwise the trimmed text is passed to
                            // it, and its result is stored.
                            ldapDomain.Password = (!string.IsNullOrEmpty(attrib.Value.Trim()))
                                ? cTripleDES.Decrypt(attrib.Value.Trim())
                                : "";
                            break;
                        case "domain":
                            ldapDomain.DomainName = attrib.Value.Trim();
                            break;
                        case "ldap_server":
                            // Matched case-insensitively against the LDAPServers names; an unknown
                            // name throws ArgumentException.
                            ldapDomain.ServerType = (LDAPServers)Enum.Parse(typeof(LDAPServers), attrib.Value, true);
                            break;
                        case "ldaps":
                            // Only the exact, untrimmed text 1 turns LDAPS on; "true", " 1" or
                            // anything else gives false.
                            ldapDomain.LdapOverSSL = attrib.Value == "1" ? true : false;
                            break;
                    }
                }

                //ldap sync definitions
                var adsyncConfigNodeList = node.SelectNodes("ADSYNCCONFIG");


                // Sync definitions use capitalised attribute names (Id, Name and so on), unlike
                // the lower-case names on the domain element; the switch is case-sensitive, so a
                // lower-case id here is ignored.
                foreach (XmlNode adsyncConfigNode in adsyncConfigNodeList)
                {
                    var ldapSyncDef = new LdapSyncDefinition();

                    foreach (XmlAttribute ldapSyncDefAttrib in adsyncConfigNode.Attributes)
                    {
                        switch (ldapSyncDefAttrib.Name)
                        {
                            case "Id":
                                ldapSyncDef.Id = Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "Name":
                                ldapSyncDef.Name = ldapSyncDefAttrib.Value.Trim();
                                break;
                            case "Enabled":
                                // The trimmed text must equal 1 to give true; "0", "true" or empty
                                // give false, and BravatiaUsersOnly is read the same way.
                                ldapSyncDef.Enabled = ldapSyncDefAttrib.Value.Trim().Equals("1") ? true : false;
                                break;
                            case "FlatFixGroupName":
                                ldapSyncDef.FlatFixGroupName = ldapSyncDefAttrib.Value.Trim();
                                break;
                            case "BravatiaUsersOnly":
                                ldapSyncDef.BravatiaUsersOnly = ldapSyncDefAttrib.Value.Trim().Equals("1") ? true : false;
                                break;
                            case "RecentSyncUtc":
                                // The "HH" format is a 24-hour clock. For example,
                                // "05/03/2024 13:30:00" parses to 13:30. Whitespace-only text
                                // gives null.
                                if (ldapSyncDefAttrib.Value.Trim() != "")
                                    ldapSyncDef.RecentSyncUtc =
                                        DateTime.ParseExact(ldapSyncDefAttrib.Value.Trim(), "dd/MM/yyyy HH:mm:ss",
                                            CultureInfo.InvariantCulture);
                                else
                                {
                                    ldapSyncDef.RecentSyncUtc = null;
                                }
                                break;
                            case "StartNodePath":
                                ldapSyncDef.StartNodePath = ldapSyncDefAttrib.Value.Trim();
                                break;
                            case "StartNodeIsGroup":
                                // Convert.ToBoolean on a string accepts only true or false in any
                                // case, so "1" throws FormatException, unlike the 1/0 flags above;
                                // SetDefaultGroup and ByInterval follow the same rule.
                                ldapSyncDef.StartNodeBecomesGroup = Convert.ToBoolean(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "SyncInterval":
                                ldapSyncDef.SyncInterval = Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "SyncType":
                                // The integer is cast straight to the enum without a range check,
                                // so 7 yields a value of 7 even if LdapSyncType names no such
                                // member; ObjectsToSync and UserMembershipFilter are read the same
                                // way.
                                ldapSyncDef.SyncType = (LdapSyncType)Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "ObjectsToSync":
                                ldapSyncDef.ObjectTypesToSync =
                                    (LdapObjectsTypeToSync)Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "UserMembershipFilter":
                                ldapSyncDef.UserMembershipFilter =
                                    (LdapSyncUserMembership)Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "UsernameAttribute":
                                ldapSyncDef.UsernameAttribute = ldapSyncDefAttrib.Value.Trim();
                                break;
                            case "GroupAttribute":
                                ldapSyncDef.GroupAttribute = ldapSyncDefAttrib.Value.Trim();
                                break;
                            case "GroupAttributePattern":
                                ldapSyncDef.GroupAttributePattern = ldapSyncDefAttrib.Value.Trim();
                                break;
                            case "UserSyncDepth":
                                ldapSyncDef.UserSyncDepth = Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "GroupSyncDepth":
                                ldapSyncDef.GroupSyncDepth = Int32.Parse(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "SetDefaultGroup":
                                ldapSyncDef.SetDefaultGroup = Convert.ToBoolean(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "ByInterval":
                                ldapSyncDef.ByInterval = Convert.ToBoolean(ldapSyncDefAttrib.Value.Trim());
                                break;
                            case "StartFrom":
                                ldapSyncDef.StartFrom = ldapSyncDefAttrib.Value.Trim();
                                break;
                        }
                    }

                    //ldap sync days
                    var adsyncConfigDayNodeList = adsyncConfigNode.SelectNodes("ADSYNCCONFIGDAY");
                    // The day list is always created, so a definition without ADSYNCCONFIGDAY
                    // children has an empty list, not null.
                    ldapSyncDef.LdapSyncDays = new List<LdapSyncDays>();
                    foreach (XmlNode adsyncConfigDayNode in adsyncConfigDayNodeList)
                    {
                        var ldapSyncDays = new LdapSyncDays();
                        foreach (XmlAttribute ldapSyncDayAttrib in adsyncConfigDayNode.Attributes)
                        {
                            switch (ldapSyncDayAttrib.Name)
                            {
                                case "Id":
                                    ldapSyncDays.Id = Int32.Parse(ldapSyncDayAttrib.Value.Trim());
                                    break;
                                case "WeekDay":
                                    // WeekDay is kept as trimmed text, and no check is made on the
                                    // day name.
                                    ldapSyncDays.WeekDay = ldapSyncDayAttrib.Value.Trim();
                                    break;
                            }
                        }
                        ldapSyncDef.LdapSyncDays.Add(ldapSyncDays);
                    }
                    // Appends to the domain's SyncDefinitions collection; this method does not
                    // create that collection.
                    ldapDomain.SyncDefinitions.Add(ldapSyncDef);
                }
                ldapDomains.Add(ldapDomain);
            }

            return ldapDomains;
        }

        public string GetSessionID()
        {
            // Empty unless the reply is a SessionId message with non-blank SESSIONID content;
            // InnerXml is used, so any child markup inside SESSIONID is returned literally.
            var res = "";
            if (_typeOfMessage == MessageTypes.SessionId)
            {
                var node = _xmlDoc.SelectSingleNode("/ULM/SESSIONID");
                if (node != null && node.InnerXml.Trim() != "")
                    res = node.InnerXml.Trim();
            }

            return res;
        }

        public bool GetUserCheck(out string authenticationID)
        {
            // Reads the reply by position: the node right after MESSAGE is the status and must
            // trim to exactly OK, and the node after that, whatever its name, supplies the ID. For
            // example, <MESSAGE/><S>OK</S><I> 42 </I> returns true with ID "42".
            if (_typeOfMessage == MessageTypes.Authentication)
            {
                var node = _xmlDoc.SelectSingleNode("/ULM/MESSAGE");
                if (node != null)
                {
                    var statusNode = node.NextSibling;
                    if (statusNode != null && statusNode.InnerXml.Trim() == "OK")
                    {
                        var idNode = statusNode.NextSibling;
                        // A missing ID node still counts as success, with an empty ID.
                        authenticationID = idNode != null ? idNode.InnerText.Trim() : String.Empty;
                        return true;
                    }
                }
            }
            // Every failure path, including a type other than Authentication or a status other
            // than OK, sets the out value to empty before returning false.
            authenticationID = String.Empty;
            return false;
        }

        public string GetErrorCode()
        {
            // Gated on Error like GetErrorMessage, but reads ERROR_CODE under the root ULM,
            // trimmed; blank text gives the empty string.
            string res = string.Empty;
            if (_typeOfMessage == MessageTypes.Error)
            {
                var node = _xmlDoc.SelectSingleNode("/ULM/ERROR_CODE");
                if (node != null && node.InnerXml.Trim() != "")
                    res = node.InnerXml.Trim();
            }

            return res;
        }

        public HostDetails GetHostDetails()
        {
            // Always returns an object, never null; outside Error replies, or when HOSTNAME or MAC
            // is blank or absent, the matching fields keep their defaults.
            var res = new HostDetails();
            if (_typeOfMessage == MessageTypes.Error)
            {
                var node = _xmlDoc.SelectSingleNode("/ULM/HOSTNAME");
                if (node != null && node.InnerXml.Trim() != "")
                    res.HostName = node.InnerXml.Trim();

                node = _xmlDoc.SelectSingleNode("/ULM/MAC");
                if (node != null && node.InnerXml.Trim() != "")
                    res.MacAddress = node.InnerXml.Trim();
            }

            return res;
        }


        internal IList<MonitoredProcess> GetConfigMonitoredProcessesRequest()
        {
            // Returns an empty list unless the reply type is MonitoredProcessesConfiguration; each
            // MONITORED_PROCESSES element becomes one MonitoredProcess with its features and
            // unreleased-product entries.
            var lcs = new List<MonitoredProcess>();
            if (_typeOfMessage == MessageTypes.MonitoredProcessesConfiguration)
            {
                var configServerList = _xmlDoc.SelectNodes("//ULM/MONITORED_PROCESSES");
                if (configServerList != null)
                {
                    foreach (XmlNode node in configServerList)
                    {
                        var monitProc = new MonitoredProcess();

                        foreach (XmlAttribute attrib in node.Attributes)
                        {
                            switch (attrib.Name)
                            {
                                case "id":
                                    monitProc.ID = Int32.Parse(attrib.Value);
                                    break;
                                case "consider_cpu":
                                    // Only the exact text 1 maps to '1'; any other value,
                                    // including "true", becomes '0', and the other flag attributes
                                    // below are read the same way.
                                    monitProc.ConsiderCPU = attrib.Value == "1" ? '1' : '0';
                                    break;
                                case "cpu_rate":
                                    // Double.Parse uses the current thread culture, so the decimal
                                    // separator it expects follows that culture; IoRate and
                                    // UserRate are parsed the same way.
                                    monitProc.CpuRate = Double.Parse(attrib.Value);
                                    break;
                                case "cycle_time_in_seconds":
                                    monitProc.CycleTimeInSeconds = Int32.Parse(attrib.Value);
                                    break;
                                case "enabled":
                                    monitProc.Enabled = attrib.Value == "1" ? '1' : '0';
                                    break;
                                case "io_rate":
                                    monitProc.IoRate = Double.Parse(attrib.Value);
                                    break;
                                case "min_idle_time_in_minutes":
                                    monitProc.MinIdleTimeInMinutes = Int32.Parse(attrib.Value);
                                    break;
                                case "proc_desc":
                                    monitProc.ProcDesc = attrib.Value;
                                    break;
                                case "proc_name":
                                    monitProc.ProcName = attrib.Value;
                                    break;
                                case "proc_unreleased":
                                    // Unlike GetTypeOfMessage, this Enum.Parse is case-sensitive:
                                    // the text must match a LicenseReleaseMethod name exactly, or
                                    // be numeric.
                                    monitProc.ReleaseMethod = (LicenseReleaseMethod)Enum.Parse(typeof(LicenseReleaseMethod), attrib.Value);
                                    break;
                                case "release_threshold":
                                    monitProc.ReleaseThreshold = Int32.Parse(attrib.Value);
                                    break;
                                case "shut_idle_sessions":
                                    monitProc.ShutIdleSessions = attrib.Value == "1" ? '1' : '0';
                                    break;
                                case "track_idle_times":
                                    monitProc.TrackIdleTimes = attrib.Value == "1" ? '1' : '0';
                                    break;
                                case "user_rate":
                                    monitProc.UserRate = Double.Parse(attrib.Value);
                                    break;
                                case "deleted":
                                    monitProc.IsDeleted = attrib.Value == "1" ? '1' : '0';
                                    break;
                                case "faked":
                                    monitProc.IsFake = attrib.Value == "1" ? '1' : '0';
                                    break;
                                case "vendor":
                                    monitProc.Vendor = attrib.Value;
                                    break;
                            }
                        }

                        var monitProcFeatures = node.SelectNodes("MONITORED_PROCESS_FEATURES");
                        if (monitProcFeatures != null && monitProcFeatures.Count > 0)
                        {
                            // The feature list is created only when at least one
                            // MONITORED_PROCESS_FEATURES child exists, so a process without
                            // features keeps its initial ProcFeatures value.
                            if (monitProc.ProcFeatures == null)
                                monitProc.ProcFeatures = new List<MonitoredProcFeature>();

                            foreach (XmlNode monitProcFeatureNode in monitProcFeatures)
                            {
                                var monitProcFeature = new MonitoredProcFeature();
                                foreach (XmlAttribute monitProcFeatureAttrib in monitProcFeatureNode.Attributes)
                                {
                                    switch (monitProcFeatureAttrib.Name)
                                    {
                                        case "id":
                                            monitProcFeature.ID = Int32.Parse(monitProcFeatureAttrib.Value);
                                            break;
                                        case "feature_name":
                                            monitProcFeature.FeatureName = monitProcFeatureAttrib.Value;
                                            break;
                                    }
                                }

                                monitProc.ProcFeatures.Add(monitProcFeature);
                            }
                        }

                        var monitProcUnreleasedsList = node.SelectNodes("MONITORED_PROCESS_UNRELEASED");
                        if (monitProcUnreleasedsList != null && monitProcUnreleasedsList.Count > 0)
                        {
                            foreach (XmlNode monitProcUnreleasedsListNode in monitProcUnreleasedsList)
                            {
                                // Here the list is created inside the loop, on the first entry,
                                // with the same effect: ProcUnreleased stays untouched when there
                                // are no MONITORED_PROCESS_UNRELEASED children.
                                if (monitProc.ProcUnreleased == null)
                                    monitProc.ProcUnreleased = new List<MonitoredProcUnreleased>();

                                var monitProcUnreleased = new MonitoredProcUnreleased();
                                foreach (XmlAttribute monitProcUnreleasedsListAttrib in monitProcUnreleasedsListNode.Attributes)
                                {
                                    switch (monitProcUnreleasedsListAttrib.Name)
                                    {
                                        case "id":
                                            monitProcUnreleased.ID = Int32.Parse(monitProcUnreleasedsListAttrib.Value);
                                            break;
                                        case "product_name":
                                            monitProcUnreleased.ProductName = monitProcUnreleasedsListAttrib.Value;
                                            break;
                                    }
                                }

                                monitProc.ProcUnreleased.Add(monitProcUnreleased);
                            }
                        }

                        // Added in document order; a process with no recognised attributes is
                        // still added, with defaults.
                        lcs.Add(monitProc);
                    }
                }
            }

            return lcs;
        }

    }
}
