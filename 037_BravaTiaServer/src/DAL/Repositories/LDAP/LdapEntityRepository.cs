/*
 * Reads and writes LDAP entity rows for one customer through NHibernate, with CustomerName picking
 * which customer's database SessionProducer opens. GetByName, the single-entity Add, GetEntities
 * and GetSyncDefByEntityId open and dispose their own session. The other methods work inside a
 * session the caller supplies and leave commit or rollback to the caller. The sync methods add,
 * update and delete batches, and Update saves plain entities before groups. The link-maintenance
 * methods find entities by BravatiaObjectId and then go through Update or Delete. GetEntities
 * turns a filter into a distinct, sorted, paged projection for the UI.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO.LDAP;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories.LDAP
{
    internal class LdapEntityRepository
    {
        /// <summary>
        /// Public and mutable, and read each time a method opens its own session, so changing it
        /// sends later calls to another customer's database.
        /// </summary>
        public string CustomerName;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LdapEntityRepository(String custName = Logic.CustomerMapper.noneCustomerId)
        {
            this.CustomerName = custName;
        }

        /// <summary>
        /// Get entity by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public LdapEntity GetByName(String name)
        {
            LdapEntity retVal = null;
            // The session is disposed before the entity is returned, so the caller gets an object
            // no longer attached to any session.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // List loads every row with this name, then SingleOrDefault returns null when
                // there are none and throws InvalidOperationException when two or more entities
                // share the name.
                retVal = session.QueryOver<LdapEntity>().Where(ll => ll.Name == name).List().SingleOrDefault<LdapEntity>();
            }
            return retVal;
        }

        /// <summary>
        /// Get all entities
        /// </summary>
        /// <returns></returns>
        public IList<LdapEntity> GetAll(ISession session)
        {
            // Eagerly fetches each entity's sync links, each link's parent and that parent's
            // entity in one query, so the caller can walk the graph. The caller owns the session
            // and its lifetime.
            return session.Query<LdapEntity>()
            .FetchMany(e => e.SyncEntities)
            .ThenFetch(s => s.ParentLdapSyncEntity)
            .ThenFetch(p => p.Entity)
            .ToList<LdapEntity>();
        }

        /// <summary>
        /// Add an entity into database
        /// </summary>
        /// <param name="ent">The new entity we want to add</param>
        internal void Add(LdapEntity ent)
        {
            // Self-contained insert: if Save throws, the transaction is disposed without Commit
            // and the row is not kept.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (NHibernate.ITransaction transaction = session.BeginTransaction())
                {
                    session.Save(ent);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Add an entity into database 
        /// </summary>
        /// <param name="session">Hibernate session</param>
        /// <param name="entities">a collection of the new entities we want to save</param>
        internal void Add(ISession session, IList<LdapEntity> entities, DateTime syncDate)
        {
            foreach (LdapEntity ent in entities)
            {
                // Every entity in an added batch starts as to-be-synced ('1') and is stamped with
                // the same syncDate, and so are all of its sync links.
                ent.ShouldBeSync = '1';
                ent.LastSyncDate = syncDate;
                foreach (var leSync in ent.SyncEntities)
                {
                    leSync.ShouldBeSync = '1';
                }
                session.Save(ent);
            }
            // Flush sends the pending inserts to the database but commits nothing; the caller's
            // transaction decides whether they persist.
            session.Flush();
        }

        /// <summary>
        /// Delete entities from database
        /// </summary>
        /// <param name="session"></param>
        /// <param name="deletedEntities"></param>
        internal void Delete(ISession session, IList<LdapEntity> deletedEntities)
        {
            foreach (LdapEntity ent in deletedEntities)
            {
                // Failures are caught one entity at a time, so a failing entity is logged by Name
                // and the loop goes on with the rest instead of stopping the batch.
                try
                {
                    session.Delete(ent);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to delete Entity:" + ent.Name, ex);
                }
            }

        }

        /// <summary>
        /// Update existing LDAP Entities
        /// </summary>
        /// <param name="session"></param>
        /// <param name="entities"></param>
        internal void Update(ISession session, IList<LdapEntity> entities)
        {
            // Update all entities (not groups) first
            foreach (LdapEntity ent in entities)
            {
                // if it's an entity - save or update it. Like user, or netgroup, etc..
                if (ent.EntityType == LdapEntityType.Other
                    || ent.EntityType == LdapEntityType.Computer
                    || ent.EntityType == LdapEntityType.Container
                    || ent.EntityType == LdapEntityType.User)
                {
                    // Entities whose type appears in neither list, in this loop or the group loop
                    // below, are never saved by Update.
                    session.SaveOrUpdate(ent);
                }
            }

            // Update/insert groups next - since now all groups' children are already in DB.
            foreach (LdapEntity ent in entities)
            {
                // if it's a group - update\save it.
                if (ent.EntityType == LdapEntityType.Group || ent.EntityType == LdapEntityType.UserGroup)
                {
                    // A group must be last, after all of its childs are in DB already.
                    session.SaveOrUpdate(ent);
                }
            }
        }

        /// <summary>
        /// Gets the BravaTia object with LDAP unique entity id
        /// </summary>
        /// <param name="ldapEntityUniqueId"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        internal Int32? GetBravaTiaObjectId(String ldapEntityUniqueId, ISession session)
        {
            // Null alias used only inside the query expressions to name the entity in the
            // projection.
            LdapEntity entityAlias = null;

            // Returns null both when no entity has this LdapUniqueId and when the matching entity
            // has no BravatiaObjectId; more than one match makes SingleOrDefault throw.
            var rtn = session.QueryOver(() => entityAlias)
                .Where(e => e.LdapUniqueId == ldapEntityUniqueId)
                .Select(Projections.ProjectionList()
                    .Add(Projections.Property<LdapEntity>(o => entityAlias.BravatiaObjectId)))
                .SingleOrDefault<Int32?>();

            return rtn;
        }

        /// <summary>
        /// Get LDAP entities
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        internal IList<BravaTia.Shared.VO.LDAP.Response.LdapEntity> GetEntities(LdapMessageGetEntities filter, out int total)
        {
            IList<BravaTia.Shared.VO.LDAP.Response.LdapEntity> ldapEntities = null;
            BravaTia.Server.DAL.Domain.LdapEntity ldapEntityAlias = null;
            BravaTia.Server.DAL.Domain.LdapSyncEntity ldapSyncEntityAlias = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // The query starts from sync links joined to their entity, so an entity linked to
                // several sync definitions yields several rows. This is why the count and the
                // projection below are distinct on LdapUniqueId.
                var query = session.QueryOver(() => ldapSyncEntityAlias)
                    .JoinAlias(() => ldapSyncEntityAlias.Entity, () => ldapEntityAlias);

                if (!String.IsNullOrEmpty(filter.SyncId))
                {
                    // Int32.Parse throws FormatException if SyncId is not a whole number.
                    int syncId = Int32.Parse(filter.SyncId);
                    query.Where(() => ldapSyncEntityAlias.LdapSyncDef.Id == syncId);
                }

                if (!String.IsNullOrEmpty(filter.Name))
                {
                    // Case-insensitive contains match, e.g. "adm" matches "Administrators".
                    query.Where(() => ldapEntityAlias.Name.IsInsensitiveLike(filter.Name, MatchMode.Anywhere));
                }

                if (!String.IsNullOrEmpty(filter.Show))
                {
                    // Only the exact text "1" selects entities to be synced; any other non-empty
                    // value selects those marked '0'.
                    Char show = filter.Show == "1" ? '1' : '0';
                    query.Where(() => ldapEntityAlias.ShouldBeSync == show);
                }

                if (!String.IsNullOrEmpty(filter.BravaTiaObjectTypeId))
                {
                    // Parsed ignoring case and accepting either an enum name or its numeric text;
                    // an unknown value throws ArgumentException.
                    BravaTiaObjectTypes bravaTiaType = (BravaTiaObjectTypes)Enum.Parse(typeof(BravaTiaObjectTypes), filter.BravaTiaObjectTypeId, true);
                    query.Where(() => (int)ldapEntityAlias.BravatiaObjectType == (int)bravaTiaType);
                }

                if (filter.LatestDate2.HasValue)
                {
                    // Inclusive lower bound on the last sync date.
                    query.Where(() => ldapEntityAlias.LastSyncDate >= filter.LatestDate2);
                }

                // The total is read before paging and the column projection are applied, so it
                // counts every distinct matching entity, not just the page. Reading Value runs the
                // count at once.
                total = query.Select(Projections.CountDistinct<LdapEntity>(x => ldapEntityAlias.LdapUniqueId)).FutureValue<int>().Value;

                // Column order sets the indexes read below: 0 LdapUniqueId, 1 Id, 2 Name, 3
                // ShouldBeSync, 4 LastSyncDate, 5 BravatiaObjectId, 6 BravatiaObjectType. Changing
                // or reordering a projection means updating the casts in the Select lambda.
                query = query.Select(Projections.Distinct(Projections.Property(() => ldapEntityAlias.LdapUniqueId)),
                         Projections.ProjectionList()
                         .Add(Projections.Property<LdapEntity>(o => ldapEntityAlias.Id))
                         .Add(Projections.Property<LdapEntity>(o => ldapEntityAlias.Name))
                         .Add(Projections.Property<LdapEntity>(o => ldapEntityAlias.ShouldBeSync))
                         .Add(Projections.Property<LdapEntity>(o => ldapEntityAlias.LastSyncDate))
                         .Add(Projections.Property<LdapEntity>(o => ldapEntityAlias.BravatiaObjectId))
                         .Add(Projections.Property<LdapEntity>(o => ldapEntityAlias.BravatiaObjectType)));

                IList<Object[]> list = new List<Object[]>();
                // With no paging from the UI, the first 30 records sorted by name descending are
                // returned, and the filter object is changed to hold these defaults.
                if (filter.UIHeader.Paging == null)
                {
                    filter.UIHeader.Paging = new BravaTia.Server.VO.PagingData()
                    {
                        Sort = new List<string>() { "name" },
                        Direction = "DESC",
                        StartRecord = 0,
                        NumOfRecord = 30
                    };
                }

                if (filter.UIHeader.Paging != null)
                {
                    // A missing or empty sort list falls back to sorting by name.
                    if (filter.UIHeader.Paging.Sort == null || filter.UIHeader.Paging.Sort.Count == 0)
                    {
                        filter.UIHeader.Paging.Sort = new List<string>() { "name" };
                    }

                    // Ordering is added to the same query object and must come before Skip/Take,
                    // so the page is cut from sorted rows.
                    SortEntities(query, filter.UIHeader.Paging);
                    // Paging is done in SQL; e.g. StartRecord 60 and NumOfRecord 30 return rows 61
                    // to 90 of the sorted result.
                    list = query.Skip(filter.UIHeader.Paging.StartRecord).Take(filter.UIHeader.Paging.NumOfRecord).List<Object[]>().ToList();
                }

                ldapEntities = list.Select(properties =>
                     {
                         BravaTia.Shared.VO.LDAP.Response.LdapEntity record = new BravaTia.Shared.VO.LDAP.Response.LdapEntity()
                         {
                             EntityID = (Int32)properties[1],
                             LdapPath = (String)properties[0]
                         };
                         // The unboxing casts need these columns to be non-null; ShouldBeSync
                         // comes back as a char.
                         System.Char sync = (System.Char)properties[3];

                         // Convert 1->ignored = false & 0->ignored=true.
                         record.Ignored = sync.ToString().Equals("1") ? "0" : "1";

                         // The stored sync date is converted from UTC to the requester's time zone
                         // using the request header.
                         record.LatestSyncDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone((DateTime)properties[4], filter.UIHeader.ReqHeader);
                         // An entity not linked to an object gets an empty string rather than
                         // null.
                         record.BravatiaObjectId = properties[5] != null ? properties[5].ToString() : "";
                         record.Name = (String)properties[2];
                         // The object type is sent to the UI as the text form of the projected
                         // value.
                         record.BravatiaType = properties[6].ToString();
                         return record;
                     }).ToList();
            }

            return ldapEntities;
        }

        /// <summary>
        /// Sort LDAP entities
        /// </summary>
        /// <param name="query"></param>
        /// <param name="pagingData"></param>
        private void SortEntities(IQueryOver<LdapSyncEntity, LdapSyncEntity> query, BravaTia.Server.VO.PagingData pagingData)
        {
            // QueryOver matches aliases by variable name, so this local must keep the name
            // ldapEntityAlias used in the JoinAlias of the query it sorts.
            BravaTia.Server.DAL.Domain.LdapEntity ldapEntityAlias = null;
            int direction = 1; // 1 - asc, 2 - desc

            var sort = pagingData.Sort;
            // A null or blank Direction keeps ascending; any other value that is not "asc" (any
            // case, trimmed) means descending.
            if (pagingData.Direction != null && !String.IsNullOrEmpty(pagingData.Direction.Trim()))
            {
                if (pagingData.Direction.Trim().ToLower() == "asc")
                {
                    direction = 1;
                }
                else
                {
                    direction = 2;
                }
            }

            if (sort != null)
            {
                // Each sort key adds another ORDER BY in list order, so the first key is the
                // primary sort, and all keys share one direction.
                foreach (var propertyName in sort)
                {
                    switch (propertyName.Trim().ToLower())
                    {
                        case "entity_id":
                            if (direction == 1)
                            {
                                query.OrderBy(() => ldapEntityAlias.Id).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => ldapEntityAlias.Id).Desc();
                            }
                            break;
                        case "name":
                            if (direction == 1) query.OrderBy(() => ldapEntityAlias.Name).Asc();
                            else query.OrderBy(() => ldapEntityAlias.Name).Desc();
                            break;
                        case "bravatia_type":
                            if (direction == 1) query.OrderBy(() => ldapEntityAlias.BravatiaObjectType).Asc();
                            else query.OrderBy(() => ldapEntityAlias.BravatiaObjectType).Desc();
                            break;
                        // Sorting on "ignored" orders by ShouldBeSync, which is the inverse of the
                        // Ignored value shown, so ascending puts ignored entities ('0') first.
                        case "ignored":
                            if (direction == 1) query.OrderBy(() => ldapEntityAlias.ShouldBeSync).Asc();
                            else query.OrderBy(() => ldapEntityAlias.ShouldBeSync).Desc();
                            break;
                        case "latest_sync_date":
                            if (direction == 1) query.OrderBy(() => ldapEntityAlias.LastSyncDate).Asc();
                            else query.OrderBy(() => ldapEntityAlias.LastSyncDate).Desc();
                            break;
                        // Unknown sort keys sort by name rather than failing.
                        default:
                            if (direction == 1) query.OrderBy(() => ldapEntityAlias.Name).Asc();
                            else query.OrderBy(() => ldapEntityAlias.Name).Desc();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Update entity ignoring\not ignoring status by ID
        /// </summary>
        /// <param name="session"></param>
        /// <param name="bravatiaId"></param>
        /// <param name="isValid"></param>
        internal void UpdateDisableBravaTiaEntities(ISession session, Int32 bravatiaId, Char isValid)
        {
            try
            {
                BravaTia.Server.DAL.Domain.LdapEntity entityAlias = null;

                // Matches on BravatiaObjectId alone, so entities linked to the same id under any
                // object type are all changed.
                IList<LdapEntity> entities = session.QueryOver(() => entityAlias)
            .Where(() => entityAlias.BravatiaObjectId == bravatiaId)
            .List<LdapEntity>();

                foreach (var e in entities)
                {
                    e.DisableEnable(isValid);
                }

                // Goes through Update so plain entities are saved before groups; nothing is
                // flushed or committed here.
                Update(session, entities);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Failed to Update ldap entities with enable\\disable bravatiaId:[{0}] ", bravatiaId), ex);
                // The error is logged and rethrown so the caller can roll back its transaction.
                throw;
            }
        }

        /// <summary>
        /// Unlink LDAP entity from BravaTia object
        /// </summary>
        /// <param name="session"></param>
        /// <param name="bravatiaId"></param>
        /// <param name="objectType"></param>
        internal void UnlinkDeletedBravaTiaEntity(ISession session, Int32 bravatiaId, BravaTiaObjectTypes objectType)
        {
            try
            {
                BravaTia.Server.DAL.Domain.LdapEntity entityAlias = null;

                // Unlike the disable path, this matches both id and object type, so only links to
                // the deleted object are touched.
                IList<LdapEntity> entities =
                    session.QueryOver(() => entityAlias)
                        .Where(() => entityAlias.BravatiaObjectId == bravatiaId &&
                            entityAlias.BravatiaObjectType == objectType)
                                .List<LdapEntity>();

                foreach (var e in entities)
                {
                    // Each matched entity is set with '0' and its object link cleared, so the row
                    // stays but no longer points at the deleted object.
                    e.DisableEnable('0');
                    e.BravatiaObjectId = null;
                }

                Update(session, entities);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Failed to unlink ldap entities from deleted bravatiaId:[{0}] ", bravatiaId), ex);
                throw;
            }
        }

        /// <summary>
        /// Delete (from our DB) LDAP entities linked to that BravaTia object
        /// </summary>
        /// <param name="session"></param>
        /// <param name="bravatiaId"></param>
        /// <param name="objectType"></param>
        /// <param name="keepIgnoredEntity"></param>
        internal void DeleteDeletedBravaTiaEntity(ISession session, Int32 bravatiaId, BravaTiaObjectTypes objectType,
            Boolean keepIgnoredEntity = true)
        {
            // Single-id form that wraps the id in a one-element list and uses the same rules as
            // the list overload.
            DeleteDeletedBravaTiaEntity(session, new List<int>() { bravatiaId }, objectType, keepIgnoredEntity);
        }

        /// <summary>
        /// Delete (from our DB) LDAP entities linked to those BravaTia objects
        /// </summary>
        /// <param name="session"></param>
        /// <param name="bravatiaIds"></param>
        /// <param name="objectType"></param>
        /// <param name="keepIgnoredEntity"></param>
        internal void DeleteDeletedBravaTiaEntity(ISession session, List<Int32> bravatiaIds, BravaTiaObjectTypes objectType,
            Boolean keepIgnoredEntity = true)
        {
            try
            {
                BravaTia.Server.DAL.Domain.LdapEntity entityAlias = null;

                var query =
                    session.QueryOver(() => entityAlias)
                        .Where(() => entityAlias.BravatiaObjectType == (BravaTiaObjectTypes)objectType && entityAlias.BravatiaObjectId != null
                                    && entityAlias.BravatiaObjectId.IsIn(bravatiaIds));

                if (keepIgnoredEntity)
                {
                    // By default only entities marked to be synced ('1') are deleted; those marked
                    // '0', shown as ignored in GetEntities, are kept.
                    query.Where(() => entityAlias.ShouldBeSync == '1');
                }

                IList<LdapEntity> entities = query.List<LdapEntity>();

                // Delete logs and skips entities that fail, so this catch mostly sees query
                // failures.
                Delete(session, entities);
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Failed to delete ldap entities"), ex);
                throw;
            }
        }

        /// <summary>
        /// Get entities by sync definition ID
        /// </summary>
        /// <param name="syncId"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        internal IList<LdapEntity> GetEntitiesOfSync(Int32 syncId, ISession session)
        {
            BravaTia.Server.DAL.Domain.LdapEntity ldapEntityAlias = null;
            BravaTia.Server.DAL.Domain.LdapSyncEntity ldapSyncEntityAlias = null;

            // Starts from the sync links of the given definition and joins each to its entity.
            var query = session.QueryOver<LdapSyncEntity>(() => ldapSyncEntityAlias)
                                .Where(() => ldapSyncEntityAlias.LdapSyncDef.Id == syncId)
                                .JoinQueryOver<LdapEntity>(() => ldapSyncEntityAlias.Entity, () => ldapEntityAlias);

            // Projects each link to its entity, so an entity appears once per matching link row.
            query.Select(e => e.Entity);

            return query.List<LdapEntity>();
        }

        /// <summary>
        /// Gets the def which own this entity
        /// </summary>
        /// <param name="entityId"></param>
        /// <returns></returns>
        public ConfigLdapSyncDef GetSyncDefByEntityId(int entityId)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Get returns null for an unknown id, and the next line then throws
                // NullReferenceException.
                var entity = session.Get<LdapEntity>(entityId);
                // Runs while the session is still open so the sync links can be loaded; returns
                // the first link that has a sync definition, or null if none does.
                return entity.SyncEntities.Select(e => e.LdapSyncDef).FirstOrDefault(s => s != null);
            }
        }

    }
}
