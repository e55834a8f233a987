/*
 * Keeps the stored feature usage rows of one license server in step with the latest parsed output.
 * UpdateServerFeatureUsageStatistics loads the server's stored rows in a short session, and
 * PrepareComparedStatisticsList splits them against the incoming list by key. Obsolete and
 * duplicate rows are then deleted and committed in a session of their own, and new and matched
 * rows are saved or updated through the caller's session, which the caller must flush and commit.
 * When the output is unchanged, UpdateServerFeatureUsageStatisticsForSameOutput only moves the two
 * timestamps of the server's rows in one bulk HQL update.
 */
using NHibernate;
using NHibernate.Criterion;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;
using SeltaNo.DbCore.HqlLayer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    public class FeatureUsageStatisticsRepository : RepositoryBase<FeatureUsageStatistics, int?>
    {
        public FeatureUsageStatisticsRepository(string custName) : base(custName, item => item.ID) { }

        /// <summary>
        /// Only registers the change with the given session; nothing is flushed or committed here.
        /// </summary>
        public void Update(ISession session, FeatureUsageStatistics statistics)
        {
            session.Update(statistics);
        }

        /// <summary>
        /// Runs in its own session and transaction, so it commits apart from any caller session.
        /// The update touches every row whose LicenseServer.ID matches without loading them, and
        /// returns what PerformOperation hands back, with -1 as the starting value.
        /// </summary>
        public int UpdateServerFeatureUsageStatisticsForSameOutput(LicenseServer licenseServer, DateTime executionTimeUtc, DateTime outputTimeUtc)
        {
            int count = -1;
            using (var dbSession = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = dbSession.BeginTransaction())
            {
                HqlTable<FeatureUsageStatistics> fusTable = Hql.Table<FeatureUsageStatistics>();

                HqlBinaryOperator equalsCondition = Hql.Equal(fusTable.Column<int>(item => item.LicenseServer.ID), licenseServer.ID);
                HqlUpdate<FeatureUsageStatistics> update = Hql
                        .Update(fusTable, equalsCondition)
                        .Set(fusTable.Column(item => item.ExecutionTimeUtc), Hql.Value(executionTimeUtc))
                        .Set(fusTable.Column(item => item.OutputTimeUtc), Hql.Value(outputTimeUtc));
                // The lambda ignores its session argument and runs the update on dbSession, the
                // session bound to the transaction committed on the next line.
                count = PerformOperation(session => dbSession.ExecuteUpdate(update));
                transaction.Commit();
            }
            return count;
        }

        /// <summary>
        /// Null or empty input returns at once, so an empty output never deletes stored rows.
        /// Deletes are committed in a separate session first and persist even if the caller later
        /// rolls back, while saves and updates wait for the caller's commit.
        /// </summary>
        public void UpdateServerFeatureUsageStatistics(ISession session, LicenseServer licenseServer, IList<FeatureUsageStatistics> updatedFeatureUsageStatistics)
        {
            if (updatedFeatureUsageStatistics != null && updatedFeatureUsageStatistics.Count > 0)
            {
                // Loaded in a session that is closed on return, so these rows are detached by the
                // time they are deleted or updated below.
                IList<FeatureUsageStatistics> featureUsageStatisticsInDB = GetUsageStatistics(licenseServer);

                CompareListResult<FeatureUsageStatistics, FeatureUsageStatistics> result = PrepareComparedStatisticsList(featureUsageStatisticsInDB, updatedFeatureUsageStatistics);

                this.HandleDelete(result.Obsolete);
                PluginLogger.Instance().DebugFormatEx($"Feature usage statistics - Deleted statistics for obsolete features in output. License manager: [{licenseServer?.Description}]. {result.Obsolete?.Count()} feature usage statistics records deleted");

                HandleNew(session, result.New);
                PluginLogger.Instance().DebugFormatEx($"Feature usage statistics - Added statistics for new features in output. License manager: [{licenseServer?.Description}]. {result.New?.Count()} feature usage statistics records added");

                HandleUpdates(session, result.Exist);
                PluginLogger.Instance().DebugFormatEx($"Feature usage statistics - Updated statistics for features in output. License manager: [{licenseServer?.Description}]. {result.Exist?.Count()} feature usage statistics records updated");

            }
        }

        /// <summary>
        /// When several stored rows share a key, only the one with the latest OutputTimeUtc takes
        /// part in the comparison, and the rest are added to Obsolete so they get deleted. Example:
        /// three stored rows for one key with OutputTimeUtc 10:00, 11:00 and 12:00 keep the 12:00
        /// row and mark the other two obsolete.
        /// </summary>
        public CompareListResult<FeatureUsageStatistics, FeatureUsageStatistics> PrepareComparedStatisticsList(IList<FeatureUsageStatistics> featureUsageStatisticsInDB, IList<FeatureUsageStatistics> updatedFeatureUsageStatistics)
        {
            var comparer = new FeatureUsageStatisticsKeyComparer();
            List<FeatureUsageStatistics> distinctFusInDB = featureUsageStatisticsInDB.Distinct(comparer).ToList();

            List<FeatureUsageStatistics> duplicates = new List<FeatureUsageStatistics>();
            // Distinct dropping rows is the cheap test for duplicates; only then is the list
            // rebuilt by grouping.
            if (distinctFusInDB.Count < featureUsageStatisticsInDB.Count)
            {
                distinctFusInDB.Clear();
                foreach (var fusGroup in featureUsageStatisticsInDB.GroupBy(fs => fs, comparer))
                {
                    distinctFusInDB.Add(fusGroup.OrderByDescending(fs => fs.OutputTimeUtc).First());
                    if (fusGroup.Count() > 1)
                    {
                        duplicates.AddRange(fusGroup.OrderByDescending(fs => fs.OutputTimeUtc).Skip(1));
                    }
                }
            }

            var listComparer = new ListCompareHelper();
            CompareListResult<FeatureUsageStatistics, FeatureUsageStatistics> result = listComparer.CompareLists(distinctFusInDB, updatedFeatureUsageStatistics, comparer);
            // Duplicates are appended after the comparison, so they can never be matched to
            // incoming rows.
            result.Obsolete.AddRange(duplicates);
            return result;
        }

        private void HandleDelete(List<FeatureUsageStatistics> obsoleteFusList)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                foreach (FeatureUsageStatistics fus in obsoleteFusList)
                {
                    PluginLogger.Instance().DebugFormat("FeatureUsageStatistics session.Delete id {0}", fus.ID);
                    session.Delete(fus);
                }
                transaction.Commit();
                PluginLogger.Instance().DebugFormat("FeatureUsageStatistics Delete committed");
            }
        }

        /// <summary>
        /// Item1 is the stored row and takes every listed value from Item2, while its ID and
        /// LicenseServer stay as they are. Writing the stored ID back into Item2 lets the caller's
        /// incoming objects refer to the persisted rows.
        /// </summary>
        private void HandleUpdates(ISession session, List<Tuple<FeatureUsageStatistics, FeatureUsageStatistics>> exist)
        {
            foreach (Tuple<FeatureUsageStatistics, FeatureUsageStatistics> item in exist)
            {
                var fusInDb = item.Item1;
                var fus = item.Item2;
                fusInDb.FeatureName = fus.FeatureName;
                fusInDb.Vendor = fus.Vendor;
                fusInDb.Version = fus.Version;
                fusInDb.AdditionalKey = fus.AdditionalKey;
                fusInDb.LicenseType = fus.LicenseType;
                fusInDb.OutputTimeUtc = fus.OutputTimeUtc;
                fusInDb.ExecutionTimeUtc = fus.ExecutionTimeUtc;
                fusInDb.InUse = fus.InUse;
                fusInDb.Reserved = fus.Reserved;
                fusInDb.Total = fus.Total;
                PluginLogger.Instance().DebugFormat("FeatureUsageStatistics session.Update id {0}", fusInDb.ID);
                session.Update(fusInDb);
                fus.ID = fusInDb.ID;
            }
        }

        /// <summary>
        /// The log line follows Save because Save assigns the identifier; the insert itself is left
        /// to the caller's flush or commit.
        /// </summary>
        private void HandleNew(ISession session, List<FeatureUsageStatistics> newFusList)
        {
            foreach (FeatureUsageStatistics fus in newFusList)
            {
                session.Save(fus);
                PluginLogger.Instance().DebugFormat("FeatureUsageStatistics session.Add id {0}", fus.ID);
            }
        }

        /// <summary>
        /// Returns the server's rows in ascending OutputTimeUtc order; the transaction is never
        /// committed and only scopes the read.
        /// </summary>
        internal IList<FeatureUsageStatistics> GetUsageStatistics(LicenseServer licenseServer)
        {
            IList<FeatureUsageStatistics> list = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (ITransaction transaction = session.BeginTransaction())
            {
                FeatureUsageStatistics statisticsAlias = null;
                list = session.QueryOver<FeatureUsageStatistics>(() => statisticsAlias).Where(() => statisticsAlias.LicenseServer == licenseServer).OrderBy(() => statisticsAlias.OutputTimeUtc).Asc.List();
            }

            return list;
        }
    }
}
