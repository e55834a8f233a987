/*
 * Turns UI request headers into LDAP message handlers by message type, and builds LDAP domain
 * configuration objects from XML nodes. GetMessage picks one handler class per type under a shared
 * static lock, and returns null for unknown types or when construction throws.
 * ParseConfigLdapDomainNode reads a domain element's attributes, then hands each ADSYNCCONFIG
 * child to ParseConfigLdapSyncDefNode. That method reads the sync definition's attributes and its
 * ADSYNCCONFIGDAY children, linking each definition and day back to its parent. A small extension
 * turns an empty entity array into a one-null sequence.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.VO.LDAP;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO.LDAP;
using NHibernate;
using NHibernate.SqlCommand;
using NHibernate.Util;

#endregion

namespace BravaTia.Server.Logic.LDAP
{
    internal static class LdapSyncEnumerableExt
    {
        /// <summary>
        /// Maps an empty array to a sequence holding a single null, so a foreach over the result
        /// still runs once. A null array comes back as null, and a non-empty array is returned as
        /// the same instance typed as IEnumerable. Example: length 0 gives {null}, and length 2
        /// gives both entries unchanged.
        /// </summary>
        public static IEnumerable<LdapSyncEntity> AddNullOnEmpty(this LdapSyncEntity[] collection)
        {
            return (collection != null && collection.Length == 0)
                       ? new LdapSyncEntity[] { null }
                       : (IEnumerable<LdapSyncEntity>)collection;
        }
    }

    /// <summary>
    /// Carries no message or data of its own; only its type tells it apart from other exceptions.
    /// </summary>
    internal class AnalyzeLdapMessageException : Exception
    {
    }

    /// <summary>
    /// used to create ldap message object
    /// </summary>
    internal class LdapMessageFactory
    {
        /// <summary>
        /// Shared by all callers, so only one thread at a time constructs a message in GetMessage.
        /// </summary>
        private static readonly object GetMessageLocker = new object();

        private static readonly ILog _logger = LogManager.GetLogger(typeof(LdapMessageFactory));


        /// <summary>
        /// Returns a new handler built from the header for the matched message type, and an
        /// unmatched type leaves the result null. Any exception from a constructor is logged with
        /// the type and swallowed, so callers also get null then and must check for it.
        /// </summary>
        internal static ILdapMessage GetMessage(UIRequestHeader header)
        {
            ILdapMessage message = null;

            try
            {
                lock (GetMessageLocker)
                {
                    switch (header.TypeOfMessage)
                    {
                        // The UI listener hands its LDAP_SYNC_REQUEST here (sync now of one definition).
                        case MessageTypes.LDAP_SYNC_REQUEST:
                        // The sync-request and sync-now types fall through to the same handler
                        // class.
                        case MessageTypes.LDAP_SYNC_NOW_MESSAGE_TYPE:
                            message = new LdapMessageSyncNow(header);
                            break;
                        case MessageTypes.LDAP_GET_PREVIEW_MESSAGE_TYPE:
                            message = new LdapMessageGetPreview(header);
                            break;

                        case MessageTypes.LDAP_GET_SYNCS_MESSAGE_TYPE:
                            message = new LdapMessageGetLdapSyncs(header);
                            break;

                        case MessageTypes.LDAP_ENABLE_DISABLE_MESSAGE_TYPE:
                            message = new LdapMessageEnableDisableLdapSyncDef(header);
                            break;

                        case MessageTypes.LDAP_GET_ENTITIES_MESSAGE_TYPE:
                            message = new LdapMessageGetEntities(header);
                            break;

                        case MessageTypes.LDAP_GET_SYNC_ENTITIES_MESSAGE_TYPE:
                            message = new LdapMessageGetSyncEntities(header);
                            break;

                        case MessageTypes.LDAP_UPDATE_ENTITIES_MESSAGE_TYPE:
                            message = new LdapMessageUpdateLdapEntities(header);
                            break;


                        case MessageTypes.LDAP_UPDATE_SYNC_ENTITIES_MESSAGE_TYPE:
                            message = new LdapMessageUpdateLdapSyncEntities(header);
                            break;

                        case MessageTypes.LDAP_GET_LDAPSYNCS_NAMES_MESSAGE_TYPE:
                            message = new LdapMessageGetLdapSyncNames(header);
                            break;

                        case MessageTypes.LDAP_SYNC_SINGLE_ENTITY_MESSAGE_TYPE:
                            message = new LdapMessageSyncEntityNow(header);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed to GetMessage type {0} from LdapMessageFactory", header.TypeOfMessage), ex);
            }

            return message;
        }

        /// <summary>
        /// Builds a sync definition from one ADSYNCCONFIG element. Attribute names are matched
        /// exactly and case-sensitively, and unknown names are ignored. Blank or whitespace-only
        /// values leave the property at its default. Numbers go through Convert.ToInt32 and most
        /// flags through Convert.ToBoolean, so a bad value throws FormatException out of this
        /// method.
        /// </summary>
        private static ConfigLdapSyncDef ParseConfigLdapSyncDefNode(XmlNode syncNode,
                                                                    ConfigLdapDomain adDomainConfigElement = null)
        {
            var syncDef = new ConfigLdapSyncDef();
            // When given, the domain becomes the definition's parent; ParseConfigLdapDomainNode
            // always passes itself here.
            if (adDomainConfigElement != null)
                syncDef.LdapDomain = adDomainConfigElement;

            foreach (XmlAttribute attr in syncNode.Attributes)
            {
                if (attr.Name == "Enabled")
                {
                    if (attr.Value.Trim() != "")
                    {
                        // Enabled accepts TRUE or 1 in any case after trimming; every other
                        // non-blank value, such as "yes", becomes "0".
                        if (attr.Value.Trim().ToUpper().Equals("TRUE") || attr.Value.Trim().ToUpper().Equals("1"))
                            syncDef.Enabled = "1";
                        else
                            syncDef.Enabled = "0";
                    }
                }
                else if (attr.Name == "FlatFixGroupName")
                {
                    // Only the blank test trims; the stored string keeps any surrounding spaces.
                    if (attr.Value.Trim() != "")
                        syncDef.FlatFixGroupName = attr.Value;
                }
                else if (attr.Name == "GroupAttribute")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.GroupAttribute = attr.Value;
                }
                else if (attr.Name == "GroupAttributePattern")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.GroupAttributePattern = attr.Value;
                }
                else if (attr.Name == "GroupSyncDepth")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.GroupSyncDepth = Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "Id")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.Id = Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "Name")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.Name = attr.Value;
                }
                else if (attr.Name == "BravatiaUsersOnly")
                {
                    if (attr.Value.Trim() != "")
                    {
                        if (attr.Value.Trim().ToUpper().Equals("TRUE") || attr.Value.Trim().ToUpper().Equals("1"))
                            syncDef.BravatiaUsersOnly = 1;
                        else
                            syncDef.BravatiaUsersOnly = 0;
                    }
                }
                else if (attr.Name == "StartNodePath")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.StartNodePath = attr.Value;
                }
                else if (attr.Name == "StartNodeIsGroup")
                {
                    // Unlike Enabled, this flag goes through Convert.ToBoolean, so "1" throws
                    // instead of meaning true; true maps to the char '1' and false to '0'.
                    if (attr.Value.Trim() != "")
                        syncDef.CreateGroupFromStartNode = Convert.ToBoolean(attr.Value) ? '1' : '0';
                }
                else if (attr.Name == "SyncInterval")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.SyncInterval = Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "SyncType")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.SyncType = Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "ObjectsToSync")
                {
                    // The integer is cast to the enum without a range check, so an undefined
                    // number is stored as is.
                    if (attr.Value.Trim() != "")
                        syncDef.ObjectsTypeToSync = (LdapObjectsTypeToSync)Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "UserMembershipFilter")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.UserMembershipFilter = (LdapSyncUserMembership)Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "UsernameAttribute")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.UsernameAttribute = attr.Value;
                }
                else if (attr.Name == "UserSyncDepth")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.UserSyncDepth = Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "SetDefaultGroup")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.SetDefaultGroup = Convert.ToBoolean(attr.Value) ? '1' : '0';
                }
                else if (attr.Name == "ByInterval")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.ByInterval = Convert.ToBoolean(attr.Value) ? '1' : '0';
                }
                else if (attr.Name == "StartFrom")
                {
                    if (attr.Value.Trim() != "")
                        syncDef.StartFrom = attr.Value;
                }
            }

            // A fresh empty list is always assigned, so a definition without day children still
            // has a non-null LdapSyncDays.
            syncDef.LdapSyncDays = new List<ConfigLdapSyncDays>();
            // A bare element name in SelectNodes matches only direct children of the sync element.
            XmlNodeList xmlDaysNodes = syncNode.SelectNodes("ADSYNCCONFIGDAY");
            if (xmlDaysNodes != null && xmlDaysNodes.Count > 0)
            {
                foreach (XmlNode dayNode in xmlDaysNodes)
                {
                    var day = new ConfigLdapSyncDays();
                    // Each day points back to its definition, like the definition's link to its
                    // domain.
                    day.LdapSyncDef = syncDef;
                    foreach (XmlAttribute attr in dayNode.Attributes)
                    {
                        if (attr.Name == "Id")
                        {
                            // Day attributes get no blank check, so Int32.Parse throws on an empty
                            // or non-numeric Id.
                            day.Id = Int32.Parse(attr.Value.Trim());
                        }
                        else if (attr.Name == "WeekDay")
                        {
                            day.WeekDay = attr.Value.Trim();
                        }
                    }
                    syncDef.LdapSyncDays.Add(day);
                }
            }

            return syncDef;
        }

        /// <summary>
        /// Builds a domain configuration from an element whose attribute names are lowercase,
        /// skipping blank values as the sync parser does. It then appends one sync definition per
        /// ADSYNCCONFIG child, in document order.
        /// </summary>
        public static ConfigLdapDomain ParseConfigLdapDomainNode(XmlNode node)
        {
            var adDomainConfigElement = new ConfigLdapDomain();

            foreach (XmlAttribute attr in node.Attributes)
            {
                if (attr.Name == "id")
                {
                    if (attr.Value.Trim() != "")
                        adDomainConfigElement.Id = Convert.ToInt32(attr.Value);
                }
                else if (attr.Name == "domain")
                {
                    if (attr.Value.Trim() != "")
                        adDomainConfigElement.DomainName = attr.Value;
                }
                else if (attr.Name == "user_name")
                {
                    if (attr.Value.Trim() != "")
                        adDomainConfigElement.Username = attr.Value;
                }
                else if (attr.Name == "password")
                {
                    if (attr.Value.Trim() != "")
                        adDomainConfigElement.Password = attr.Value;
                }
                else if (attr.Name == "ldap_server")
                {
                    // The name is matched to an LDAPServers member ignoring case and stored as its
                    // integer value. Enum.Parse also accepts a numeric string and throws
                    // ArgumentException for an unknown name.
                    if (attr.Value.Trim() != "")
                        adDomainConfigElement.LdapServerType = (int)(LDAPServers)Enum.Parse(typeof(LDAPServers), attr.Value, true);
                }
                else if (attr.Name == "ldaps")
                {
                    if (attr.Value.Trim() != "")
                        adDomainConfigElement.LdapOverSSL = Convert.ToBoolean(attr.Value) ? '1' : '0';
                }
            }

            XmlNodeList syncConfigs = node.SelectNodes("ADSYNCCONFIG");

            // sync defs
            if (syncConfigs != null && syncConfigs.Count > 0)
            {
                foreach (XmlNode syncNode in syncConfigs)
                {
                    var syncDef = ParseConfigLdapSyncDefNode(syncNode, adDomainConfigElement);
                    adDomainConfigElement.LdapSyncDefs.Add(syncDef);
                }
            }

            return adDomainConfigElement;
        }
    }
}
