/*
 * Stores activity log entries reported by a router, using a session and parent router supplied by
 * the caller.
 */
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Repositories.Router
{
    public class RouterActivityLogRepository : RouterBaseRepository
    {
        public RouterActivityLogRepository(string customerName) : base(customerName)
        {

        }

        /// <summary>
        /// Only UserDetails entries become ActivityLog rows linked to parentRouter and saved; other
        /// log types are skipped and not counted. A null ActivityLogs list yields 0. No transaction
        /// is opened here, so the caller's commit decides whether the saves persist.
        /// </summary>
        internal int AddActivityLogs(ISession session, RouterActivityLogMessage activityLogMessage, DAL.Domain.Router.Router parentRouter)
        {
            int insertedItems = 0;

            if (activityLogMessage.ActivityLogs != null)
            {
                foreach (RouterActivityLog log in activityLogMessage.ActivityLogs)
                {
                    switch (log.LogType)
                    {
                        case RouterActivityLogType.UserDetails:
                            _logger.DebugFormat("Adding UserDetails activity log:{0}", log);
                            ActivityLog dbActivityLog = new ActivityLog();
                            dbActivityLog.Init(log, parentRouter);
                            session.Save(dbActivityLog);
                            insertedItems++;
                            break;
                    }
                }
            }
            return insertedItems;
        }

    }
}
