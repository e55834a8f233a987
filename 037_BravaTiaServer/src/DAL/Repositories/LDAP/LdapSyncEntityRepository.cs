/*
 * Reads and writes LdapSyncEntity rows, each linking an LDAP entity to a sync definition and
 * optionally to a parent sync entity, through NHibernate. Add, Update, Delete and the
 * session-taking GetAll work inside a session supplied by the caller and neither commit nor flush,
 * so the caller owns the transaction. The other methods open their own session named "none" and
 * dispose it before returning. GetRelations builds a filtered, projected count and page query,
 * hands it to SortRelations for ordering, and maps each row to an LdapRelation by column position.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Server.VO.LDAP;
using BravaTia.Shared.VO.LDAP.Response;
using System;
using System.Collections.Generic;
using System.Linq;
using LdapSyncEntity = BravaTia.Server.DAL.Domain.LdapSyncEntity;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.DAL.Repositories.LDAP
{
    class LdapSyncEntityRepository
    {
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(LdapSyncEntityRepository));

        /// <summary>
        /// Saves every entity as new and sets ShouldBeSync to '1' first. A failure on one item is
        /// logged and the loop continues with the rest, so a partial batch can reach the session.
        /// </summary>
        internal void Add(ISession session, IList<LdapSyncEntity> directorySyncEntities)
        {
            foreach (LdapSyncEntity directorySyncEntity in directorySyncEntities)
            {
                try
                {
                    // '1' is the flag value that RelationExistsInOtherSyncs counts and that
                    // GetRelations shows as Ignored "0".
                    directorySyncEntity.ShouldBeSync = '1';

                    session.Save(directorySyncEntity);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to add LdapSyncEntity: {0}", directorySyncEntity.Path), ex);
                }
            }
        }

        /// <summary>
        /// Leaves ShouldBeSync as the caller set it. Like Add, it logs each failure and goes on
        /// with the next item.
        /// </summary>
        internal void Update(ISession session, IList<LdapSyncEntity> directorySyncEntities)
        {
            foreach (LdapSyncEntity directorySyncEntity in directorySyncEntities)
            {
                try
                {
                    session.SaveOrUpdate(directorySyncEntity);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed to update LdapSyncEntity: {0}", directorySyncEntity.Path), ex);
                }
            }
        }

        /// <summary>
        /// The session is disposed on return. ParentLdapSyncEntity is eagerly fetched in the
        /// overload, so it can still be read from the returned entities.
        /// </summary>
        internal IList<LdapSyncEntity> GetAll(ConfigLdapSyncDef ldapSyncDef)
        {
            using(ISession session = SessionProducer.Instance.OpenSession("none"))
            {
                return GetAll(ldapSyncDef, session);
            }
        }

        /// <summary>
        /// The inner join to Entity drops sync entities that have no entity. The alias is joined
        /// but never used in a restriction.
        /// </summary>
        internal IList<LdapSyncEntity> GetAll(ConfigLdapSyncDef ldapSyncDef, ISession session)
        {
            LdapEntity ldapEntityAlias = null;
            LdapSyncEntity ldapSyncEntityAlias = null;

            var query = session.QueryOver(() => ldapSyncEntityAlias)
                            .Fetch(s => s.ParentLdapSyncEntity).Eager
                            .JoinAlias(() => ldapSyncEntityAlias.Entity, () => ldapEntityAlias);

            // A null definition, or one with Id 0, applies no filter, so rows from every sync
            // definition are returned.
            if(ldapSyncDef != null && ldapSyncDef.Id != 0)
                query = query.Where(() => ldapSyncEntityAlias.LdapSyncDef == ldapSyncDef);

            return query.List<LdapSyncEntity>();
        }

        /// <summary>
        /// Only marks each entity for deletion in the session. Committing is left to the caller, as
        /// DeleteSyncEntitiesBySyncDefId does.
        /// </summary>
        internal void Delete(ISession session, IList<LdapSyncEntity> deletedList)
        {
            foreach(LdapSyncEntity toDelete in deletedList)
            {
                session.Delete(toDelete);
            }
        }

        /// <summary>
        /// Returns true when at least one row flagged '1' links ldapEntityId to a parent whose
        /// entity is parentLdapEntityId, or to no parent when parentLdapEntityId is null. A session
        /// passed in is left open.
        /// </summary>
        internal bool RelationExistsInOtherSyncs(int ldapEntityId, int? parentLdapEntityId, ISession session = null)
        {
            // Starts as true, so a query that throws is reported as "relation exists".
            bool ret = true;
            LdapSyncEntity ldapSyncEntityAlias = null;
            LdapSyncEntity ldapSyncEntityAliasParents = null;
            try
            {
                bool shouldCloseSession = false;
                if(session == null)
                {
                    session = SessionProducer.Instance.OpenSession("none");
                    // Only a session opened here is closed below.
                    shouldCloseSession = true;
                }

                // A left join is used on the parent here. Rows without a parent sync entity are
                // therefore kept for the null-parent check.
                var query = session.QueryOver(() => ldapSyncEntityAlias)
                            .Left.JoinAlias(() => ldapSyncEntityAlias.ParentLdapSyncEntity, () => ldapSyncEntityAliasParents);

                // The Where calls are not reassigned. QueryOver adds each restriction to this same
                // query object.
                query.Where(() => ldapSyncEntityAlias.Entity.Id == ldapEntityId);

                if(parentLdapEntityId.HasValue)
                {
                    query.Where(() => ldapSyncEntityAliasParents.Entity.Id == parentLdapEntityId);
                }
                else
                {
                    query.Where(() => ldapSyncEntityAliasParents.Entity == null);
                }

                query.Where(() => ldapSyncEntityAlias.ShouldBeSync == '1');

                // RowCount runs a SQL count instead of loading the entities.
                if(query.RowCount() == 0)
                {
                    ret = false;
                }

                if(shouldCloseSession)
                {
                    session.Close();
                }
            }
            catch(Exception ex)
            {
                _logger.Error("Failed to check id relation exists in other syncs", ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns one page of relations and sets total to the number of rows that match the
        /// filters before paging.
        /// </summary>
        internal IList<LdapRelation> GetRelations(LdapMessageGetSyncEntities filter, out int total)
        {
            IList<LdapRelation> roots = null;

            using(ISession session = SessionProducer.Instance.OpenSession("none"))
            {
                ConfigLdapDomain domainAlias = null;
                ConfigLdapSyncDef syncDefAlias = null;
                LdapEntity ldapEntityAlias = null;
                LdapSyncEntity ldapSyncEntityAlias = null;
                LdapEntity ldapEntityParentAlias = null;
                LdapSyncEntity ldapSyncEntityParentAlias = null;

                var query = session.QueryOver(() => ldapSyncEntityAlias)
                    .JoinAlias(() => ldapSyncEntityAlias.LdapSyncDef, () => syncDefAlias)
                    .JoinAlias(() => syncDefAlias.LdapDomain, () => domainAlias)
                    .JoinAlias(() => ldapSyncEntityAlias.Entity, () => ldapEntityAlias)
                    .Left.JoinAlias(() => ldapSyncEntityAlias.ParentLdapSyncEntity, () => ldapSyncEntityParentAlias)
                    .Left.JoinAlias(() => ldapSyncEntityParentAlias.Entity, () => ldapEntityParentAlias);

                // int.Parse throws on a non-numeric SyncId, and the exception leaves this method.
                if(!string.IsNullOrEmpty(filter.SyncId))
                {
                    int syncId = int.Parse(filter.SyncId);
                    query = query.Where(() => syncDefAlias.Id == syncId);
                }

                if(!string.IsNullOrEmpty(filter.EntityName))
                {
                    // Names of up to 255 characters use a case-insensitive contains match. Longer
                    // names are compared for exact equality.
                    if(filter.EntityName.Length <= 255)
                    {
                        query = query.Where(() => ldapEntityAlias.Name.IsInsensitiveLike(filter.EntityName, MatchMode.Anywhere));
                    }
                    else
                    {
                        query = query.Where(() => ldapEntityAlias.Name == filter.EntityName);
                    }
                }

                // The parent is left-joined, so setting this filter drops rows that have no
                // parent, because their parent name is null.
                if(!string.IsNullOrEmpty(filter.ParentName))
                {
                    if(filter.ParentName.Length <= 255)
                    {
                        query = query.Where(() => ldapEntityParentAlias.Name.IsInsensitiveLike(filter.ParentName, MatchMode.Anywhere));
                    }
                    else
                    {
                        query = query.Where(() => ldapEntityParentAlias.Name == filter.ParentName);
                    }
                }

                if(!string.IsNullOrEmpty(filter.Show))
                {
                    // Any Show value other than "1" filters on '0'.
                    char show = filter.Show == "1" ? '1' : '0';
                    query = query.Where(() => ldapSyncEntityAlias.ShouldBeSync == show);
                }

                if (filter.LatestDate2.HasValue)
                {
                    // Inclusive lower bound: rows synced exactly at LatestDate2 are kept.
                    query = query.Where(() => ldapSyncEntityAlias.LastSyncDate >= filter.LatestDate2);
                }

                // Column 0 is the distinct entity id and columns 1 to 8 hold the values read by
                // the mapping below. For example, properties[3] is the sync definition Id.
                query = query.Select(
                    Projections.Distinct(Projections.Id()),
                    Projections
                        .ProjectionList()
                        .Add(Projections.Property(() => domainAlias.DomainName))
                        .Add(Projections.Property(() => syncDefAlias.Name))
                        .Add(Projections.Property(() => syncDefAlias.Id))
                        .Add(Projections.Property(() => ldapSyncEntityAlias.Path))
                        .Add(Projections.Property(() => ldapEntityAlias.Name))
                        .Add(Projections.Property(() => ldapEntityParentAlias.Name))
                        .Add(Projections.Property(() => ldapSyncEntityAlias.LastSyncDate))
                        .Add(Projections.Property(() => ldapSyncEntityAlias.ShouldBeSync))
                );

                // Counted before Skip and Take are applied, so total covers all filtered rows, not
                // just the page.
                total = query.RowCount();

                IList<object[]> datas = new List<object[]>();
                // With no Paging, datas stays empty, so an empty list is returned even when total
                // is greater than zero.
                if(filter.UIHeader.Paging != null)
                {
                    // SortRelations declares its own null aliases. QueryOver resolves an alias by
                    // its variable name, so those names must match the aliases used here.
                    SortRelations(query, filter.UIHeader.Paging);
                    datas = query.Skip(filter.UIHeader.Paging.StartRecord).Take(filter.UIHeader.Paging.NumOfRecord).List<object[]>().ToList();
                }

                // Ignored is the inverse of ShouldBeSync: '1' becomes "0" and any other value
                // becomes "1". LastSyncDate is converted from UTC using the request header.
                roots = datas.Select(properties => new LdapRelation 
                    {
                        DomainName = (string)properties[1],
                        SyncName = (string)properties[2],
                        SyncId = ((int)properties[3]).ToString(),
                        Path = (string)properties[4],
                        EntityName = (string)properties[5],
                        ParentGroupName = (string)properties[6],
                        LatestSyncDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone((DateTime)properties[7], filter.UIHeader.ReqHeader),
                        Ignored = ((char)properties[8]).ToString().Equals("1") ? "0" : "1"
                    }).ToList();
            }

            return roots;
        }

        /// <summary>
        /// Adds one ordering per recognised field, in the order the fields are listed. All fields
        /// share a single direction. A null or blank Direction means ascending, and anything other
        /// than "asc" means descending. For example, Sort ["name","recentSyncDate"] with Direction
        /// "DESC" orders by entity name descending, then by last sync date descending.
        /// </summary>
        private void SortRelations(IQueryOver<LdapSyncEntity, LdapSyncEntity> query, PagingData pagingData)
        {
            ConfigLdapDomain domainAlias = null;
            ConfigLdapSyncDef syncDefAlias = null;
            LdapEntity ldapEntityAlias = null;
            LdapEntity ldapEntityParentAlias = null;
            LdapSyncEntity ldapSyncEntityAlias = null;

            const int ORDER_ASC = 1;
            const int ORDER_DESC = 2;

            int order = ORDER_ASC;

            List<string> sortingFields = pagingData.Sort;
            if(pagingData.Direction != null && pagingData.Direction.Trim() != "")
            {
                if(pagingData.Direction.Trim().ToLower() == "asc")
                {
                    order = ORDER_ASC;
                }
                else
                {
                    order = ORDER_DESC;
                }
            }

            if(sortingFields != null)
            {
                foreach(string sortField in sortingFields)
                {
                    // Names are trimmed but matched case-sensitively. Unknown names add no
                    // ordering.
                    switch(sortField.Trim())
                    {
                        case "domain_name":
                            if(order == ORDER_ASC)
                                query.OrderBy(() => domainAlias.DomainName).Asc();
                            else
                                query.OrderBy(() => domainAlias.DomainName).Desc();
                            break;
                        case "sync_name":
                            if(order == ORDER_ASC)
                                query.OrderBy(() => syncDefAlias.Name).Asc();
                            else
                                query.OrderBy(() => syncDefAlias.Name).Desc();
                            break;
                        case "name":
                            if(order == ORDER_ASC)
                                query.OrderBy(() => ldapEntityAlias.Name).Asc();
                            else
                                query.OrderBy(() => ldapEntityAlias.Name).Desc();
                            break;
                        case "parentGroup":
                            if(order == ORDER_ASC)
                                query.OrderBy(() => ldapEntityParentAlias.Name).Asc();
                            else
                                query.OrderBy(() => ldapEntityParentAlias.Name).Desc();
                            break;
                        case "ignored":
                            // This sorts on the raw flag, which is the opposite of the displayed
                            // Ignored value. Ascending therefore puts '0' rows, shown as Ignored
                            // "1", first.
                            if(order == ORDER_ASC)
                                query.OrderBy(() => ldapSyncEntityAlias.ShouldBeSync).Asc();
                            else
                                query.OrderBy(() => ldapSyncEntityAlias.ShouldBeSync).Desc();
                            break;
                        case "recentSyncDate":
                            if(order == ORDER_ASC)
                                query.OrderBy(() => ldapSyncEntityAlias.LastSyncDate).Asc();
                            else
                                query.OrderBy(() => ldapSyncEntityAlias.LastSyncDate).Desc();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads every sync entity of the definition and deletes them in one transaction that
        /// commits only after all deletes are queued.
        /// </summary>
        internal void DeleteSyncEntitiesBySyncDefId(int syncId)
        {
            LdapSyncEntity ldapSyncEntityAlias = null;
            LdapSyncEntityRepository ldapSyncEntityRepository = new LdapSyncEntityRepository();

            using (ISession session = SessionProducer.Instance.OpenSession("none"))
            using(ITransaction transaction = session.BeginTransaction())
            {
                IList<LdapSyncEntity> listToDelete = session.QueryOver(() => ldapSyncEntityAlias).Where(() => ldapSyncEntityAlias.LdapSyncDef.Id == syncId).List<LdapSyncEntity>();
                if(listToDelete != null)
                {
                    ldapSyncEntityRepository.Delete(session, listToDelete);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the sync entity for ldapEntityId within ldapSyncDef, or null if there is none.
        /// ldapSyncDef must not be null. The definition, its domain, the entity, the parent and the
        /// parent's entity are fetched eagerly so they can be read after the session closes.
        /// </summary>
        public LdapSyncEntity GetById(int ldapEntityId, ConfigLdapSyncDef ldapSyncDef)
        {
            LdapSyncEntity directorySyncEntity = null;

            // The transaction is begun and then disposed without a commit. This method only reads.
            using (ISession session = SessionProducer.Instance.OpenSession("none"))
            using(ITransaction transaction = session.BeginTransaction())
            {
                directorySyncEntity = session.Query<LdapSyncEntity>()
                .Where(s => s.LdapSyncDef.Id == ldapSyncDef.Id)
                .Fetch(s => s.LdapSyncDef)
                .ThenFetch(s => s.LdapDomain)
                .Fetch(s => s.Entity)
                .Fetch(s => s.ParentLdapSyncEntity)
                .ThenFetch(s => s.Entity)
                .FirstOrDefault(s => s.Entity.Id == ldapEntityId);
            }

            return directorySyncEntity;
        }
    }
}
