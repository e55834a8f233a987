/*
 * Turns LDAP directory entries, handed in one at a time by a caller walking the tree, into
 * LdapEntity objects and their LdapSyncEntity links. HandleEntry classifies each entry.
 * Container-like entries go to overridable hooks, while users and computers pass a membership
 * filter and an object-type filter before AddSyncEntity. Entities are cached by entry path, and
 * each gets one sync entity per parent group returned by GetGroups. Database marks loaded in the
 * constructor override dates and ShouldSync. UsersOnlyGroupSync takes parents from the entry's own
 * group list instead of the base single null parent.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared.Ldap;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using log4net;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP.SyncLogic
{
    class SimpleSync
    {
        /// <summary>
        /// Entity LdapUniqueId to stored LastSyncDate for entities the database marks not to sync;
        /// read by HandleEntity.
        /// </summary>
        private Dictionary<string, DateTime> _dbEntitiesMarkNotToBeSync;
        /// <summary>
        /// Sync entity Path to stored date for links marked not to sync; checked first in
        /// AddSyncSyncEntity.
        /// </summary>
        private Dictionary<string, DateTime> _dbSyncEntitiesMarkNotToBeSync;
        private Dictionary<string, DateTime> _dbSyncEntitiesMarkToBeSync;
        protected readonly ILog Logger;

		protected readonly ConfigLdapSyncDef SyncDef;

		/// <summary>
		/// Cache keyed by entry.Path ignoring case, so each directory object yields one LdapEntity
		/// however many groups link to it.
		/// </summary>
		protected readonly Dictionary<string, LdapEntity> Entities = new Dictionary<string, LdapEntity>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Per-path user properties, filled only for non-container entities that should sync, at
		/// most once per path.
		/// </summary>
		public Dictionary<string, Dictionary<string, string>> RequiredDirectoryEntryProperties { get; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);


		public SimpleSync(ConfigLdapSyncDef syncDef, IList<LdapSyncEntityDto> syncEntities, bool isPreview)
        {
            IsPreview = isPreview;
			SyncDef = syncDef;
			Logger = LogManager.GetLogger(GetType());
            // Must run before any HandleEntry, since the mark dictionaries are read without null
            // checks.
            SetSyncEntities(syncEntities);
		}

        public IList<LdapEntity> EntitiesList => Entities.Values.ToList();
        public bool IsPreview { get; }

        /// <summary>
        /// Returns the detected type, or null when none can be derived. A GroupSyncDepth of 0 means
        /// unlimited: with depth 2 and currentDepth 3 the container is skipped and a null container
        /// is pushed instead.
        /// </summary>
        public LdapEntityType? HandleEntry(ILdapData parentDir, ILdapData entry, int currentDepth)
		{
            Logger.DebugFormat("Handling entry [{0}] of parent [{1}]", entry.Name, parentDir?.Name);

            var type = entry.GetLdapEntityType((LdapSyncType)SyncDef.SyncType);
			if (!type.HasValue)
            {
                Logger.Warn("Entry " + entry.Name + " has EntryType null, hence will not be handled");
				return null;
			}

			switch (type.Value)
			{
				case LdapEntityType.Container:
				case LdapEntityType.OrganizationalUnit:
				case LdapEntityType.Group:
				case LdapEntityType.DomainDns:
					if (SyncDef.GroupSyncDepth == 0 || currentDepth <= SyncDef.GroupSyncDepth)
					{
                        // A null parent marks the start node; the setting is compared as the
                        // character '0'.
                        if (parentDir == null && SyncDef.CreateGroupFromStartNode == '0') {
                            Logger.DebugFormat("Dont create a group for start node: {0}, since CreateGroupFromStartNode = '0'", entry.Name);
                            PushNullContainer();
                            break; //dont create start node if CreateGroupFromStartNode=0
                        }

						HandleContainerEntry(entry);
					}
					else
					{
                        PushNullContainer();
                        Logger.DebugFormat("Not handing container entry {0}, since currentDepth is {1}", entry.Name, currentDepth);
					}
					break;
				case LdapEntityType.User:
				case LdapEntityType.Computer:
					HandleObject(parentDir, entry);
					break;
				default:
                    Logger.Warn("Unknown entry type for entry [" + entry.Name + "], skip it.");
					break;
			}

			return type;
		}

		private void HandleObject(ILdapData parentEntry, ILdapData entry)
		{
			// The membership verdict can only be narrowed by the object-type checks below, never
			// widened.
			var addUser = HandleMembershipFilter(parentEntry, entry);
            
			var type = entry.GetLdapEntityType((LdapSyncType)SyncDef.SyncType);
			if (type == LdapEntityType.Computer && SyncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.Users)
			{
				Logger.Debug(string.Format("Do not add computer entry [{0}], since syncing users in sync [{1},{2}].", entry.Name, SyncDef.Id, SyncDef.Name));
				addUser = false;
			}
			else if (type == LdapEntityType.User && SyncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.Computers)
			{
                Logger.Debug(string.Format("Do not add user entry [{0}], since syncing computers in sync [{1},{2}].", entry.Name, SyncDef.Id, SyncDef.Name));
				addUser = false;
			}

			if (addUser)
			{
				// In preview, matching users and computers are logged but not added.
				if (!IsPreview)
				{
                    Logger.Debug("Adding user entry [" + entry.Name + "], under parent " + (parentEntry?.Name ?? "null") + " ");
					AddSyncEntity(entry);
				}
			}
			else
			{
                Logger.Debug(string.Format("Not adding user entry {0} of parent {1} if UserMembershipFilter is {2}", entry.Name, parentEntry?.Name ?? "null", SyncDef.UserMembershipFilter));
			}
		}

		private bool HandleMembershipFilter(ILdapData parentEntry, ILdapData entry)
        {
			// The start node has no parent, so its direct objects always pass.
			if (parentEntry == null) return true;

			var parentType = parentEntry.GetLdapEntityType((LdapSyncType)SyncDef.SyncType);

			// Only the direct parent counts: OnlyInGroup needs a Group, NotInGroup needs a
			// Container, so an OrganizationalUnit parent fails both; any other filter value
			// rejects.
			switch (SyncDef.UserMembershipFilter)
			{
				case LdapSyncUserMembership.All:
					return true;
				case LdapSyncUserMembership.OnlyInGroup:
					return parentType == LdapEntityType.Group;
				case LdapSyncUserMembership.NotInGroup:
					return parentType == LdapEntityType.Container;
			}

			return false;
		}

		/// <summary>
		/// Empty when the entry type is unknown; otherwise one sync entity per group.
		/// </summary>
		internal LdapSyncEntity[] AddSyncEntity(ILdapData entry)
		{
			var entity = HandleEntity(entry);
			if (entity == null) 
				return new LdapSyncEntity[0];

			return GetGroups(entry)
				.AddNullOnEmpty()
				.Select(group => AddSyncSyncEntity(entry, group, entity))
				.ToArray(); 
		}
		
		LdapSyncEntity AddSyncSyncEntity(ILdapData entry, LdapSyncEntity parent, LdapEntity entity)
		{
			// This LastSyncDate is provisional and is replaced below.
			var syncEnt = new LdapSyncEntity { LastSyncDate = SyncDef.RecentSyncUtc ?? DateTime.UtcNow, ParentLdapSyncEntity = parent };

			var isGroup = entity.EntityType.IsContainer();
			// In preview, non-container links are built but not attached to the entity or the
			// parent's children.
			var shouldByPassAdd = IsPreview && 
				!isGroup;

			if (!shouldByPassAdd)
			{
				entity.AddSyncEntity(syncEnt);
				parent?.ChildSyncEntities.Add(syncEnt);
			}

			var name = GetEntryName(entry, entity.EntityType);
			// The path is the key against database marks, e.g. name "jdoe", parent "Sales", def 5
			// gives "jdoe-{guid}@Sales@5"; with no parent it reads "@Null@".
			syncEnt.Path = string.Format("{0}-{1}@{2}@{3}", name, entry.Guid, parent?.Entity.Name ?? "Null", SyncDef.Id);
			syncEnt.LdapSyncDef = SyncDef;
			syncEnt.Entity = entity;

			if (!isGroup && !shouldByPassAdd)
			{
				syncEnt.ChildSyncEntities = null;
			}

			// Date priority: not-to-sync mark, then to-sync mark, else RecentSyncUtc, which here
			// must have a value or .Value throws.
			if (_dbSyncEntitiesMarkNotToBeSync.TryGetValue(syncEnt.Path, out var markSyncDate))
			{
                Logger.Debug("SyncEnt: [" + syncEnt.Path + "] is marked NOT to be sync.");
                syncEnt.LastSyncDate = markSyncDate;
			}
			else if (_dbSyncEntitiesMarkToBeSync.TryGetValue(syncEnt.Path, out markSyncDate))
			{
				syncEnt.LastSyncDate = markSyncDate;
			}
			else
			{
				syncEnt.LastSyncDate = SyncDef.RecentSyncUtc.Value;
				// Only logged; the link itself keeps its date and is still returned.
				if (!entity.ShouldSync)
				{
                    Logger.Debug("Since entity " + entity.Name + " should not be sync, also all its syncEnt should not be sync");
                }
			}

			return syncEnt;
		}

		protected virtual void HandleContainerEntry(ILdapData entry) { }

        protected virtual void PushNullContainer() { }

        protected virtual LdapSyncEntity[] GetGroups(ILdapData entry)
		{
			// One null element, so AddSyncEntity creates a single link with no parent.
			return new LdapSyncEntity[1];
		}

		internal virtual void PopContainer(ILdapData entry) { }

		private LdapEntity HandleEntity(ILdapData entry)
		{
			// Cache hit returns the earlier entity, so its marks and properties are never
			// recomputed.
			if (Entities.ContainsKey(entry.Path))
			{
				return Entities[entry.Path];
			}

			var entryType = entry.GetLdapEntityType((LdapSyncType)SyncDef.SyncType);
			if (entryType == null)
			{
				return null;
			}

			var ldapEntity = new LdapEntity
			{
				LdapUniqueId = entry.Path,
				Name = GetEntryName(entry, entryType.Value),
				EntityType = entryType.Value,
			};


			if (_dbEntitiesMarkNotToBeSync.TryGetValue(ldapEntity.LdapUniqueId, out var markDate))
			{
				ldapEntity.ShouldSync = false;
				ldapEntity.LastSyncDate = markDate;
			}
			else
			{
				ldapEntity.ShouldSync = true;
			}

			// Preview caches only containers, so a preview non-container is rebuilt on each call.
			if (!IsPreview || entryType.Value.IsContainer())
			{
                Entities.Add(entry.Path, ldapEntity);
			}

			if (ldapEntity.ShouldSync)
			{
				ldapEntity.LastSyncDate = SyncDef.RecentSyncUtc ?? DateTime.Now;

				if (!ldapEntity.EntityType.IsContainer())
				{
					// A lookup that returns no properties is logged but not stored.
					if (!RequiredDirectoryEntryProperties.ContainsKey(entry.Path))
					{
						var requiredDirectoryEntryProperties = entry.GetUserProperties();
						if (requiredDirectoryEntryProperties.Count > 0)
						{
							RequiredDirectoryEntryProperties.Add(entry.Path, requiredDirectoryEntryProperties);
							if (Logger.IsDebugEnabled)
							{
								var debugMessage = string
									.Join(";", requiredDirectoryEntryProperties.Select(p => string.Format("({0}:{1})", p.Key, p.Value)));
								Logger.Debug("Object properties " + entry.Path + ": " + debugMessage);
							}
						}
						else
						{
							Logger.Warn("Could not find any of the required properties for entry: " + entry.Path + ". RequiredDirectoryEntryProperties is null or empty");
						}
					}
					else
					{
						Logger.Debug($"RequiredDirectoryEntryProperties already contains entry with Path: [{entry.Path}]");
					}
				}
			}
			else
			{
                Logger.Debug("entity [" + entry.Path + "] is marked not to be synced");
            }

            return ldapEntity;
		}

		private string GetEntryName(ILdapData entry, LdapEntityType type)
		{
			switch (type)
			{
				case LdapEntityType.Container:
				case LdapEntityType.OrganizationalUnit:
				case LdapEntityType.Group:
				case LdapEntityType.Computer:
				case LdapEntityType.DomainDns:
					// Falls back to the text after the first '=': "CN=Sales,OU=X" gives
					// "Sales,OU=X"; with no '=' IndexOf is -1 and the whole name is kept.
					return entry.GetValues("name").FirstOrDefault() ?? entry.Name.Substring(entry.Name.IndexOf('=') + 1);
				case LdapEntityType.User:
					// Users take the configured attribute, or an empty name when it is missing.
					return entry.GetValues(SyncDef.UsernameAttribute).FirstOrDefault() ?? "";
			}

			return entry.Name;
		}

		private void SetSyncEntities(IList<LdapSyncEntityDto> syncEntities)
		{
			// A null list is treated as empty, leaving all three maps empty.
			if (syncEntities == null)
				syncEntities = new List<LdapSyncEntityDto>();

			// Distinct drops only exact (path, date) repeats; the same path with another date or
			// letter case still makes ToDictionary throw ArgumentException.
			_dbSyncEntitiesMarkNotToBeSync = syncEntities
				.Where(e => !e.ShouldBeSync)
				.Select(e => new { e.Path, e.LastSyncDate })
				.Distinct()
				.ToDictionary(e => e.Path, e => e.LastSyncDate, StringComparer.OrdinalIgnoreCase);

			_dbSyncEntitiesMarkToBeSync = syncEntities
				.Where(e => e.ShouldBeSync)
				.Select(e => new { e.Path, e.LastSyncDate })
				.Distinct()
				.ToDictionary(e => e.Path, e => e.LastSyncDate, StringComparer.OrdinalIgnoreCase);

			// Every DTO must carry a non-null Entity.
			_dbEntitiesMarkNotToBeSync = syncEntities
				.Where(e => !e.Entity.ShouldBeSync)
				.Select(e => new { e.Entity.LdapUniqueId, e.Entity.LastSyncDate })
				.Distinct()
				.ToDictionary(e => e.LdapUniqueId, e => e.LastSyncDate, StringComparer.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// Links each object under the groups listed on its LdapElement rather than the single null
	/// parent of the base class.
	/// </summary>
	class UsersOnlyGroupSync : SimpleSync
	{
		private readonly Dictionary<string, LdapSyncEntity> _groups = new Dictionary<string, LdapSyncEntity>(StringComparer.OrdinalIgnoreCase);

		public UsersOnlyGroupSync(ConfigLdapSyncDef def, IList<LdapSyncEntityDto> ldapSyncEntities, bool isPreview) 
			: base(def, ldapSyncEntities, isPreview)
		{
		}

		protected override LdapSyncEntity[] GetGroups(ILdapData entry)
		{
			// Entries that are not LdapElement, or whose groups all get filtered out, fall back to
			// the base single null parent.
			if (entry is LdapElement lsr)
			{
				var syncType = (LdapSyncType)SyncDef.SyncType;
				var result = lsr.Groups
					.Where(g => g.Depth <= SyncDef.GroupSyncDepth || SyncDef.GroupSyncDepth == 0)
					.Where(g => IsAddGroup(syncType, g.GetLdapEntityType(syncType)))
					.Where(g => g.Groups != null && g.Groups.Count > 0 || SyncDef.CreateGroupFromStartNode == '1')
					.Select(gr =>
					{
						// Serializes checks and writes to _groups and the base caches, so each
						// group path gets one sync entity.
						lock (this)
						{
							if (_groups.ContainsKey(gr.Path))
							{
								return _groups[gr.Path];
							}

							// Recursion through AddSyncEntity builds the group's own parent chain
							// first.
							var g = AddSyncEntity(gr).FirstOrDefault();
							if (g != null)
							{
								_groups[gr.Path] = g;
							}
							return g;
						}
					})
					.Where(g => g != null)
					.ToArray();

				if (result.Length > 0) return result;
			}
			return new LdapSyncEntity[1];
		}

		/// <summary>
		/// Maps sync flags to accepted group types: User or SecurityGroup accept Group,
		/// DistributionGroup accepts Container, OrganizationalUnit accepts OrganizationalUnit;
		/// flags combine as a union.
		/// </summary>
		private static bool IsAddGroup(LdapSyncType synType, LdapEntityType? entityType)
		{
			bool found = false;

			if (synType.HasFlag(LdapSyncType.User) || synType.HasFlag(LdapSyncType.SecurityGroup))
			{
				found = found || entityType == LdapEntityType.Group;
			}

			if (synType.HasFlag(LdapSyncType.DistributionGroup))
			{
				found = found || entityType == LdapEntityType.Container;
			}

			if (synType.HasFlag(LdapSyncType.OrganizationalUnit))
			{
				found = found || entityType == LdapEntityType.OrganizationalUnit;
			}

			return found;
		}
	}
}
