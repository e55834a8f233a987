/*
 * Inserts or updates per-port statistics reported by a router, in a session owned by the caller.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Services.DataContracts.Router;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories.Router
{
    internal class RouterStatisticsRepository : BaseRouterMessage
    {
        /// <summary>
        /// Loads the router by the message's router ID and returns 0 if it does not exist. For each
        /// reported port statistic it reuses the router's stored row with the same port and
        /// protocol or creates one, fills it through Init, and calls SaveOrUpdate. Every reported
        /// entry is counted, whether inserted or updated. Two stored rows with the same port and
        /// protocol make SingleOrDefault throw.
        /// </summary>
        internal int AddStatistics(ISession session, RouterStatisticsMessage statisticsMessage)
        {
            int insertItems = 0;
            DAL.Domain.Router.Router dbRouter = session.Get<DAL.Domain.Router.Router>(statisticsMessage.RouterId.RouterId);

            if (dbRouter != null)
            {
                if (statisticsMessage.PortsStatistics != null)
                {
                    var dbPortStatistics = dbRouter.PortStatistics;

                    foreach (Services.DataContracts.Router.RouterPortStatistics statistic in statisticsMessage.PortsStatistics)
                    {
                        DAL.Domain.Router.RouterPortStatistics dbStatistic = dbPortStatistics.Where(ps => ps.ReportingPort == statistic.PortReported && ps.ReportingPortProtocol == statistic.PortProtocolReported).SingleOrDefault();
                        if (dbStatistic == null)
                        {
                            dbStatistic = new DAL.Domain.Router.RouterPortStatistics();
                        }
                        dbStatistic.Init(statistic, dbRouter);
                        session.SaveOrUpdate(dbStatistic);
                        insertItems++;
                    }
                }
            }
            return insertItems;
        }
    }
}
