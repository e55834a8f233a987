/*
 * Reads and writes LDAP sync definitions through NHibernate, opening a fresh session for every
 * call against the database picked by CustomerName. Each write runs in its own transaction,
 * committed before the session closes. Reads return either the entities or, for UI requests,
 * LdapSync and SyncName view objects built from them. ResetSyncData clears a sync's progress with
 * raw SQL on two tables in one transaction. UpdateNextRunTime loads through GetById and saves in a
 * second session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using log4net;
using BravaTia.Server.DAL.Domain;
using System.Data.SqlTypes;
using BravaTia.Server.VO.LDAP;
using NHibernate.Criterion.Lambda;
using BravaTia.Shared.VO.LDAP.Response;
using System.Collections;
using BravaTia.Shared.VO.LDAP;


namespace BravaTia.Server.DAL.Repositories.LDAP
{
    internal class ConfigLdapSyncDefRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConfigLdapSyncDefRepository));


        /// <summary>
        /// Every method passes this value to SessionProducer to choose the customer's session, so
        /// changing it after construction sends later calls to another customer's data.
        /// </summary>
        public string CustomerName;

        /// <summary>
        /// With no argument the repository uses Logic.CustomerMapper.noneCustomerId as its
        /// customer.
        /// </summary>
        public ConfigLdapSyncDefRepository(string custName = Logic.CustomerMapper.noneCustomerId)
        {
            CustomerName = custName;
        }

        public void Add(ConfigLdapSyncDef sync)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // The timestamp is written onto the caller's object before Save, so it is part
                    // of the insert and is also visible to the caller afterwards.
                    sync.CreatedUtc = DateTime.UtcNow;

                    session.Save(sync);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// returns IList<LdapSync> containing all the syncs
        /// </summary>
        /// <returns>IList<LdapSync> containing all the syncs</returns>
        internal IList<LdapSync> GetAll(int runningSyncId,  LdapMessageGetLdapSyncs filter)
        {
            // JoinAlias defaults to an inner join, so a sync definition without a matching
            // LdapDomain row is left out of the result.
            ConfigLdapDomain domainAlias = null;
            ConfigLdapSyncDef syncDefAlias = null;
            IList<ConfigLdapSyncDef> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                result = session.QueryOver<ConfigLdapSyncDef>(() => syncDefAlias)
                    .JoinAlias(() => syncDefAlias.LdapDomain, () => domainAlias)
                    .List();
            }
            // Mapping runs after the session is disposed, on the already loaded list. Dates are
            // converted from UTC with the request header, so filter and filter.UIHeader must not
            // be null.
            return result.Select(s =>
            {
                var ldapSync =  new LdapSync
                {
                    SyncID = s.Id.ToString(),
                    Domain = s.LdapDomain.DomainName,
                    StartNode = s.StartNodePath,
                    //Editable used to indicate if the sync is running and should not be able to edit it.
                    Editable = s.Id == runningSyncId ? "0" : "1" ,
                    Enabled = s.Enabled,
                    LatestSyncDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(s.RecentSyncUtc, filter.UIHeader.ReqHeader),
                    Name = s.Name,
                    NextSyncDate = s.NextRunTime != null ? SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(s.NextRunTime, filter.UIHeader.ReqHeader) : new BravaTia.Shared.VO.SlimDateTime(DateTime.MinValue, null),
                    ObjectType = s.ObjectsTypeToSync.ToString(),
                    SyncType = ((LdapSyncType)s.SyncType).ToString(),
                    SetDefaultGroup = s.SetDefaultGroup.ToString(),
                    DuringReset = s.DuringReset.ToString()
                };
                return ldapSync;
            }).ToList();
        }

        /// <summary>
        /// returns IList<ConfigLdapSyncDef> containing all the syncs with their sync days
        /// </summary>
        /// <returns>IList<ConfigLdapSyncDef> containing all the syncs with their sync days</returns>
        internal IList<ConfigLdapSyncDef> GetAll()
        {
            ConfigLdapSyncDef syncDefAlias = null;
            IList<ConfigLdapSyncDef> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // The eager fetch of LdapSyncDays joins one row per sync day, which repeats the
                // root entity. A sync with three days comes back as three rows. DistinctRootEntity
                // collapses these, so each sync appears once with its days filled in.
                result = session.QueryOver<ConfigLdapSyncDef>(() => syncDefAlias).Fetch(x => x.LdapSyncDays).Eager
                    .TransformUsing(Transformers.DistinctRootEntity)
                    .List();


            }
            return result;
        }

        /// <summary>
        /// returns IList<SyncName> containing ids and names of the syncs.
        /// this method is used from the UI to populate sync names.
        /// </summary>
        /// <returns>IList<SyncName> containing ids and names of the syncs</returns>
        internal IList<SyncName> GetSyncNames(LdapMessageGetLdapSyncNames ldapMessageGetLdapSyncNames)
        {
            IList<SyncName> result = new List<SyncName>();
            // syncName stays null; it is only a target inside the WithAlias expressions that name
            // the projected columns.
            SyncName syncName = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Only Id and Name are projected, and AliasToBean copies them into new SyncName
                // objects by alias. The aliases must therefore match SyncName property names
                // exactly.
                result = session.QueryOver<ConfigLdapSyncDef>()
                .SelectList(list => list
                    .Select(x => x.Id)
                        .WithAlias(() => syncName.SyncId)
                    .Select(x => x.Name)
                        .WithAlias(() => syncName.Name))
                .TransformUsing(Transformers.AliasToBean<SyncName>()).List<SyncName>();
            }
            return result;
        }


        /// <summary>
        /// Reset sync data : set the date of all the entities that are bounded to the sync to the earliest date.
        /// also set the RELATION_BUILT flag to 0;
        /// </summary>
        /// <param name="syncId">sync id whom we wish to reset</param>
        internal void ResetSyncData(int syncId)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // The first statement clears BRAVATIA_OBJECT_ID and ages LAST_SYNC_DATE on
                    // every entity linked to this sync. An entity that is also linked to another
                    // sync is reset as well, because rows are chosen by ENTITY_ID alone.
                    var sqlEntitiesStr = new StringBuilder();
                    sqlEntitiesStr.AppendLine("update ");
                    sqlEntitiesStr.AppendLine(Tables.JALDEREN_LDAP_ENTITIES + "  ");
                    sqlEntitiesStr.AppendLine("set BRAVATIA_OBJECT_ID = null , LAST_SYNC_DATE = :veryOldDate ");
                    sqlEntitiesStr.AppendLine("where ID in (SELECT distinct ENTITY_ID ");
                    sqlEntitiesStr.AppendLine("FROM ");
                    sqlEntitiesStr.AppendLine(Tables.JALDEREN_LDAP_SYNC_ENTITIES + "  ");
                    sqlEntitiesStr.AppendLine("where SYNC_DEF_ID = :SYNC_DEF_ID) ");

                    // The second statement marks every link row of this sync as not having its
                    // relation built and ages its date, so a later run treats them as never
                    // synced.
                    var sqlEntitiesRelationsStr = new StringBuilder();
                    sqlEntitiesRelationsStr.AppendLine("update  ");
                    sqlEntitiesRelationsStr.AppendLine(Tables.JALDEREN_LDAP_SYNC_ENTITIES + "  ");
                    sqlEntitiesRelationsStr.AppendLine("set RELATION_BUILT = '0' , LAST_SYNC_DATE = :veryOldDate ");
                    sqlEntitiesRelationsStr.AppendLine("where SYNC_DEF_ID = :SYNC_DEF_ID ");

                        
                    var ilastUpdateEntities = session.CreateSQLQuery(sqlEntitiesStr.ToString())
                        .SetInt32("SYNC_DEF_ID", syncId)
                        .SetDateTime("veryOldDate", SqlDateTime.MinValue.Value);
                    ilastUpdateEntities.ExecuteUpdate();

                    var ilastUpdateEntitiesRelation = session.CreateSQLQuery(sqlEntitiesRelationsStr.ToString())
                        .SetInt32("SYNC_DEF_ID", syncId)
                        .SetDateTime("veryOldDate", SqlDateTime.MinValue.Value);
                    ilastUpdateEntitiesRelation.ExecuteUpdate();


                    // Both updates commit together. If either throws, Commit is never reached and
                    // disposing the transaction rolls both back.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// return the sync by its Id. If it exist return the sync, otherwise return null.
        /// </summary>
        /// <param name="syncId">sync id</param>
        /// <returns>the sync if exist, otherwise null</returns>
        internal ConfigLdapSyncDef GetById(int syncId)
        {
            ConfigLdapSyncDef result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // The transaction is disposed without Commit. For this read-only query, nothing is
                // written.
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // SingleOrDefault returns null when no row matches, and throws if more than
                    // one row matches.
                    result = session.QueryOver<ConfigLdapSyncDef>()
                        .Where(x => x.Id == syncId)
                        .SingleOrDefault();


                }
            }
            return result;
        }

        /// <summary>
        /// updates given sync
        /// </summary>
        /// <param name="syncDef">Sync to update in the DB</param>
        internal void Update(ConfigLdapSyncDef syncDef)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Update attaches an entity loaded in another session and writes all of its
                    // mapped columns. The caller must pass a fully populated object, not just the
                    // changed fields.
                    session.Update(syncDef);
                    transaction.Commit();
                }
            }
        }
     
        internal void UpdateNextRunTime(int syncId, DateTime nextRunTime)
        {
            // If no sync has this id, sync is null and the next line throws
            // NullReferenceException.
            ConfigLdapSyncDef sync = GetById(syncId);

            // nextRunTime is read as server local time. For example, 10:00 on a UTC+2 server is
            // stored as 08:00 UTC. A value whose Kind is Utc makes ConvertTimeToUtc throw
            // ArgumentException.
            sync.NextRunTime = TimeZoneInfo.ConvertTimeToUtc(nextRunTime, TimeZoneInfo.Local);

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // The entity came from GetById's closed session. Update attaches it to this
                    // session so the new NextRunTime is written on commit.
                    session.Update(sync);
                    transaction.Commit();
                }
            }
        }
    }
}
