/*
 * Turns LDAP-related UI requests into typed objects. Each request class passes its UIRequestHeader
 * to UIRequestBase and, in InitBody, reads its fields from _header.XmlDoc under the ULM root.
 * Classes whose InitBody is empty carry nothing beyond the header. Id lists are parsed node by
 * node, and any entry that fails is logged and skipped so the rest still load. The filter classes
 * let a missing sync_id fail quietly but require their other attributes.
 * LdapMessageGetLdapSyncEntities has no base type and no members.
 */
namespace BravaTia.Server.VO.LDAP
{
    using System.Collections.Generic;
    using System.Xml;

    using BravaTia.Server.DAL.Domain;
    using BravaTia.Server.Logic.LDAP;

    using log4net;

    /// <summary>
    /// Requests a sync of one entity, named by the Id attribute of ULM/LdapEntity. EntityId stays
    /// null if the node is missing, and is set to null if Id is missing or not an integer.
    /// </summary>
    internal class LdapMessageSyncEntityNow : UIRequestBase, ILdapMessage
    {
        public LdapMessageSyncEntityNow(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
            var node = _header.XmlDoc.SelectSingleNode("ULM/LdapEntity");
            if (node != null)
            {
                // The ?. operators guard both a null Attributes collection and a missing Id
                // attribute, leaving strVal null.
                var strVal = node.Attributes?["Id"]?.Value;
                // Id="42" gives 42. Id=" 7 " gives 7, because TryParse allows surrounding white
                // space. Id="x" or a missing Id gives null.
                EntityId = int.TryParse(strVal, out var intVal) ? (int?)intVal : null;
            }
        }

        public int? EntityId { get; private set; }
    }

    internal class LdapMessageGetLdapSyncEntities
    {
    }

    /// <summary>
    /// Both lists start empty and are only appended to, so an id can appear in both lists, and
    /// repeated ids are kept.
    /// </summary>
    internal class LdapMessageEnableDisableLdapSyncDef : UIRequestBase, ILdapMessage
    {
        public IList<int> EnableSyncDefIds = new List<int>();
        public IList<int> DisableSyncDefIds = new List<int>();
        public LdapMessageEnableDisableLdapSyncDef(UIRequestHeader header)
            : base(header)
        {
        }
        protected override void InitBody()
        {
            var enable = _header.XmlDoc.SelectSingleNode("ULM/EnableSyncDef");
            if (enable != null)
            {
                var syncDefNodes = enable.SelectNodes("LdapSyncDef");
                // A missing id attribute, a non-numeric value or a value beyond the int range
                // raises an exception that is logged, and only that node is skipped: ids 3, x and
                // 5 give 3 and 5.
                foreach (XmlNode node in syncDefNodes)
                {
                    try
                    {
                        EnableSyncDefIds.Add(int.Parse(node.Attributes["id"].Value));
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error("Error getting enabled syncId ", ex);
                    }
                }
            }
            // Disable ids are read the same way, independently of the enable block.
            var disable = _header.XmlDoc.SelectSingleNode("ULM/DisableSyncDef");
            if (disable != null)
            {
                var syncDefNodes = disable.SelectNodes("LdapSyncDef");
                foreach (XmlNode node in syncDefNodes)
                {
                    try
                    {
                        DisableSyncDefIds.Add(int.Parse(node.Attributes["id"].Value));
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error("Error getting disabled syncId ", ex);
                    }
                }
            }

        }
    }

    /// <summary>
    /// Filter for an entity listing, taken from the attributes of ULM/Filter; without that node
    /// every field stays null.
    /// </summary>
    internal class LdapMessageGetEntities : UIRequestBase, ILdapMessage
    {


        // Filter
        public string SyncId;
        public string Name;
        public string BravaTiaObjectTypeId;
        public System.DateTime? LatestDate2;
        public string Show;

        public LdapMessageGetEntities(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
            var filterNode = _header.XmlDoc.SelectSingleNode("ULM/Filter");
            if (filterNode != null)
            {
                try
                {
                    // A missing sync_id throws NullReferenceException here, which is caught and
                    // logged, leaving SyncId null.
                    SyncId = filterNode.Attributes["sync_id"].Value;
                }
                catch (System.Exception ex)
                {
                    _logger.Error(string.Format("Attribute sync_id does not exist under ULM/Filter in this request: {0}", _header, ex));
                }
                // name, type_id and show are read with no guard, so a missing one throws
                // NullReferenceException out of InitBody.
                Name = filterNode.Attributes["name"].Value;
                BravaTiaObjectTypeId = filterNode.Attributes["type_id"].Value;
                // latest_date2 is optional: if it is absent or blank, LatestDate2 stays null.
                // Otherwise the trimmed text is converted from the requesting user's time zone to
                // UTC using the request header.
                if (filterNode.Attributes["latest_date2"] != null && filterNode.Attributes["latest_date2"].Value.Trim() != string.Empty)
                {
                    this.LatestDate2 = XmlAnalyzer.ConvertDateTimeFromUserTimeZoneToUTC(filterNode.Attributes["latest_date2"].Value.Trim(), _header.ReqHeader);
                }
                Show = filterNode.Attributes["show"].Value;
            }

        }
    }

    /// <summary>
    /// Carries nothing beyond the header.
    /// </summary>
    internal class LdapMessageGetLdapSyncNames : UIRequestBase, ILdapMessage
    {
        public LdapMessageGetLdapSyncNames(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
        }
    }

    /// <summary>
    /// Same filter handling as LdapMessageGetEntities, but with entity_name and parent in place of
    /// name and type_id.
    /// </summary>
    internal class LdapMessageGetSyncEntities : UIRequestBase, ILdapMessage
    {

        // Filter
        public string SyncId;
        public string EntityName;
        public string ParentName;
        public System.DateTime? LatestDate2;
        public string Show;

        public LdapMessageGetSyncEntities(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
            var filterNode = _header.XmlDoc.SelectSingleNode("ULM/Filter");
            if (filterNode != null)
            {
                try
                {
                    SyncId = filterNode.Attributes["sync_id"].Value;
                }
                catch (System.Exception ex)
                {
                    _logger.Error(string.Format("Attribute sync_id does not exist under ULM/Filter in this request: {0}", _header, ex));
                }
                // entity_name and parent, like show, must be present, or InitBody throws.
                EntityName = filterNode.Attributes["entity_name"].Value;
                ParentName = filterNode.Attributes["parent"].Value;
                if (filterNode.Attributes["latest_date2"] != null && filterNode.Attributes["latest_date2"].Value.Trim() != string.Empty)
                {
                    this.LatestDate2 = XmlAnalyzer.ConvertDateTimeFromUserTimeZoneToUTC(filterNode.Attributes["latest_date2"].Value.Trim(), _header.ReqHeader);
                }
                Show = filterNode.Attributes["show"].Value;

            }
        }
    }

    /// <summary>
    /// Another request whose body is empty.
    /// </summary>
    internal class LdapMessageGetLdapSyncs : UIRequestBase, ILdapMessage
    {
        public LdapMessageGetLdapSyncs(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
        }
    }

    /// <summary>
    /// Needs exactly one ADDOMAINCONFIG node whose parsed domain holds exactly one sync definition.
    /// Zero or several domains, or a domain with zero or two definitions, log an error and leave
    /// SyncDefinition null.
    /// </summary>
    internal class LdapMessageGetPreview : UIRequestBase, ILdapMessage
    {
        public ConfigLdapSyncDef SyncDefinition;
        public LdapMessageGetPreview(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
            ConfigLdapDomain domain = null;
            var domainNodes = _header.XmlDoc.SelectNodes("ULM/ADDOMAINCONFIG");
            if (domainNodes != null && domainNodes.Count == 1)
            {
                domain = LdapMessageFactory.ParseConfigLdapDomainNode(domainNodes[0]);
            }

            if (domain != null && domain.LdapSyncDefs != null && domain.LdapSyncDefs.Count == 1)
            {
                this.SyncDefinition = domain.LdapSyncDefs[0];
            }
            else
            {
                _logger.ErrorFormat("The GetPreviewMessage request did not contain the syncDef node !!");
            }
        }
    }

    /// <summary>
    /// SyncId defaults to 0 when ULM/LdapSyncDef or its Id is absent or empty. A non-numeric Id
    /// throws FormatException, which is not caught here.
    /// </summary>
    internal class LdapMessageSyncNow : UIRequestBase, ILdapMessage
    {
        public int SyncId;
        public LdapMessageSyncNow(UIRequestHeader header)
            : base(header)
        {
        }

        protected override void InitBody()
        {
            var lsdNode = _header.XmlDoc.SelectSingleNode("ULM/LdapSyncDef");
            if (lsdNode != null)
            {
                // XML attribute names are case-sensitive, so this reads Id while the list requests
                // read id.
                var strId = lsdNode.Attributes["Id"]?.Value;
                if (!string.IsNullOrEmpty(strId))
                {
                    SyncId = int.Parse(strId);
                }
            }
        }
    }
    /// <summary>
    /// Same per-node parsing as LdapMessageEnableDisableLdapSyncDef, applied to the LdapEnt
    /// children of ULM/ShouldSync and ULM/ShouldNotSync.
    /// </summary>
    internal class LdapMessageUpdateLdapEntities : UIRequestBase, ILdapMessage
    {
        public IList<int> ShouldSync = new List<int>();
        public IList<int> ShouldNotSync = new List<int>();
        public LdapMessageUpdateLdapEntities(UIRequestHeader header)
            : base(header)
        {
        }
        protected override void InitBody()
        {
            var shouldSyncNode = _header.XmlDoc.SelectSingleNode("ULM/ShouldSync");
            if (shouldSyncNode != null)
            {
                var ldapEntNodes = shouldSyncNode.SelectNodes("LdapEnt");
                foreach (XmlNode node in ldapEntNodes)
                {
                    try
                    {
                        ShouldSync.Add(int.Parse(node.Attributes["id"].Value));
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error("Error getting shouldSync enitity Id ", ex);
                    }
                }


            }
            var shouldNotSyncNode = _header.XmlDoc.SelectSingleNode("ULM/ShouldNotSync");
            if (shouldNotSyncNode != null)
            {
                var ldapEntNodes = shouldNotSyncNode.SelectNodes("LdapEnt");
                foreach (XmlNode node in ldapEntNodes)
                {
                    try
                    {
                        ShouldNotSync.Add(int.Parse(node.Attributes["id"].Value));
                    }
                    catch (System.Exception ex)
                    {

                        _logger.Error("Error getting ShouldNotSync entity id ", ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same shape as LdapMessageUpdateLdapEntities, but it reads LdapSyncEnt nodes and keeps ids as
    /// strings. Only a missing id attribute fails, so values such as "abc" or an empty string are
    /// kept.
    /// </summary>
    internal class LdapMessageUpdateLdapSyncEntities : UIRequestBase, ILdapMessage
    {
        public IList<string> ShouldSync = new List<string>();
        public IList<string> ShouldNotSync = new List<string>();
        public LdapMessageUpdateLdapSyncEntities(UIRequestHeader header)
            : base(header)
        {
        }
        protected override void InitBody()
        {
            var shouldSyncNode = _header.XmlDoc.SelectSingleNode("ULM/ShouldSync");
            if (shouldSyncNode != null)
            {
                var ldapEntNodes = shouldSyncNode.SelectNodes("LdapSyncEnt");
                foreach (XmlNode node in ldapEntNodes)
                {
                    try
                    {
                        ShouldSync.Add(node.Attributes["id"].Value);
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error("Error getting shouldSync SyncEnitity Id ", ex);
                    }


                }


            }
            var shouldNotSyncNode = _header.XmlDoc.SelectSingleNode("ULM/ShouldNotSync");
            if (shouldNotSyncNode != null)
            {
                var ldapEntNodes = shouldNotSyncNode.SelectNodes("LdapSyncEnt");
                foreach (XmlNode node in ldapEntNodes)
                {
                    try
                    {
                        ShouldNotSync.Add(node.Attributes["id"].Value);
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Error("Error getting ShouldNotSync SyncEnitity id ", ex);
                    }
                }
            }
        }
    }
}
