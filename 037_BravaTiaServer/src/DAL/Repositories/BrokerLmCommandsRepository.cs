/*
 * Stores and reads broker commands for one customer's database, on top of RepositoryBase keyed by
 * the nullable ID. Status changes are written as bulk HQL updates built with the Hql layer and run
 * through PerformOperation, then logged with the affected row count. The single-ID status update
 * goes through the collection version. GetByBroker finds recent commands for one host by joining
 * each command to its parent LMHost.
 */
using System;
using System.Collections.Generic;
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using System.Linq.Expressions;
using NHibernate.Criterion;
using BravaTia.Server.Enums;
using SeltaNo.DbCore.HqlLayer;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Repositories
{
    public class BrokerLmCommandsRepository : RepositoryBase<BrokerLmCommands, int?>
    {
        private static ILog _logger = LogManager.GetLogger(typeof(BrokerLmCommandsRepository));

        /// <summary>
        /// The lambda tells the base class which property holds the entity key; custName is passed
        /// through unchanged.
        /// </summary>
        public BrokerLmCommandsRepository(string custName) : base(custName, item => item.ID)
        {
        }
        public void UpdateCommandStatus(int commandID, BrokerCommandExecutionStatus newStatus)
        {
            // Wraps the ID in a one-element list so single and batch updates share one query path.
            UpdateCommandsStatus(new List<int> { commandID },newStatus);
        }

        public void UpdateCommandsStatus(ICollection<int> commandIDs, BrokerCommandExecutionStatus newStatus)
        {
            // Returning early means no update with an empty IN list is built or sent.
            if (commandIDs.IsNullOrEmpty())
            {
                return;
            }

            var table = Hql.Table<BrokerLmCommands>();
            // Matches every command whose ID is in commandIDs; the new status is written to
            // ExecutionResult.
            var where = Hql.In(table.Column(item => item.ID), Hql.Value(commandIDs));
            var update = Hql.Update(table, where).Set(table.Column(item => item.ExecutionResult), Hql.Value(newStatus));

            // updateCount is the number of rows the database reports as changed, so IDs that do
            // not exist lower it rather than raising an error.
            int updateCount = PerformOperation((session) => session.ExecuteUpdate(update));
            
            _logger.DebugFormat("{0} Broker Commands status updated to: {1}", updateCount, newStatus);
        }

        public void UpdateCommandsStatusAndData(int commandID, BrokerCommandExecutionStatus newStatus, string commandData)
        {
            var table = Hql.Table<BrokerLmCommands>();
            var where = Hql.Equal(table.Column(item => item.ID), commandID);
            // Changes status and CommandData together in one statement, so a reader never sees one
            // changed without the other.
            var update = Hql.Update(table, where)
                .Set(table.Column(item => item.ExecutionResult), Hql.Value(newStatus))
                .Set(table.Column(item => item.CommandData), Hql.Value(commandData));
            int updateCount = PerformOperation((session) => session.ExecuteUpdate(update));
            
            _logger.DebugFormat("{0} Broker Commands status updated to: {1}", updateCount, newStatus);

        }

        public BrokerLmCommands GetById(int brokerLmCommandID)
        {
            return GetByIdInternal(brokerLmCommandID);           
        }

        public IList<BrokerLmCommands> GetByBroker(string hostName, BrokerCommandExecutionStatus requestedStatus)
        {
            BrokerLmCommands brokerLmCommandsAlias = null;
            LMHost lmHostAlias = null;

            // Filters on three conditions: case-insensitive host name match, exact status, and
            // RequestTime later than the current UTC time minus ten minutes; older commands are
            // never returned.
            var query = QueryOver.Of(() => brokerLmCommandsAlias)
                .JoinAlias(() => brokerLmCommandsAlias.ParentHost, () => lmHostAlias)
                .WhereRestrictionOn(() => lmHostAlias.Hostname).IsInsensitiveLike(hostName)
                .And(() => brokerLmCommandsAlias.ExecutionResult == requestedStatus)
                .And(() => brokerLmCommandsAlias.RequestTime > System.DateTime.UtcNow.AddMinutes(-10));
            
            return PerformOperation(session => query.GetExecutableQueryOver(session).List());

        }
    }
}
