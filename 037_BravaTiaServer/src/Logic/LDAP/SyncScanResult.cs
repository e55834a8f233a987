/*
 * Holds the outcome of a sync scan: the entity list and, per entry path, a property map, the same
 * shapes as SimpleSync's EntitiesList and RequiredDirectoryEntryProperties.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using BravaTia.Shared.VO.LDAP;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Server.Logic.LDAP.SyncLogic;
using System.DirectoryServices.Protocols;
using BravaTia.Shared;
using log4net;
using System.Xml.Serialization;
using System.Xml.XPath;
using Newtonsoft.Json;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP
{
    public class SyncScanResult
    {
        /// <summary>
        /// Both arguments are stored as passed, so later changes to them show through.
        /// </summary>
        public SyncScanResult(IList<LdapEntity> entities, Dictionary<string, Dictionary<string,string>> entryProperties)
        {
            Entities = entities;
            EntryProperties = entryProperties;
        }

		public IList<LdapEntity> Entities { get; }
		public Dictionary<string, Dictionary<string, string>> EntryProperties { get; }
    }
}
