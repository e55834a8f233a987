/*
 * Stores and queries version notifications in one customer's database. Each method opens its own
 * session from CustomerName. Add and Remove wrap a single save or delete in a transaction that
 * commits before the session closes, while the two queries run HQL filtered on the Version string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BravaTia.Server.DAL.Domain;
namespace BravaTia.Server.DAL.Repositories
{
    internal class VersionNotificationRepository
    {
        /// <summary>
        /// Customer name used in DB connection string
        /// </summary>
        public string CustomerName;

        public VersionNotificationRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Adding new version notification
        /// </summary>
        /// <param name="version"></param>
        public void Add(VersionNotification version)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Disposing the transaction without reaching Commit rolls the save back.
                using (var tx = session.BeginTransaction())
                {
                    session.Save(version);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Remove existing version notification
        /// </summary>
        /// <param name="version"></param>
        public void Remove(VersionNotification version)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var tx = session.BeginTransaction())
                {
                    session.Delete(version);
                    tx.Commit();
                }
            }

        }
        /// <summary>
        /// Get latest version notificaton 
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public VersionNotification GetLatest(string version)
        {
            VersionNotification ver = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Orders matching notifications newest first by NotificationDate and keeps only
                // the first row, so UniqueResult returns the most recent one, or null when the
                // version has none.
                StringBuilder sb = new StringBuilder("from VersionNotification v where v.Version = :verNum ");
                sb.Append("order by v.NotificationDate desc ");
                ver = session.CreateQuery(sb.ToString())
                    .SetString("verNum", version)
                    .SetFirstResult(0)
                    .SetMaxResults(1)
                    .UniqueResult<VersionNotification>();
            }
            return ver;
        }
        /// <summary>
        /// Get version notification by version number
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public IList<VersionNotification> GetByVersion(string version)
        {
            // Returns every notification for the version in no specified order; an unknown version
            // gives an empty list.
            IList<VersionNotification> verList = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                StringBuilder sb = new StringBuilder("from VersionNotification v where v.Version = :verNum");
                verList = session.CreateQuery(sb.ToString())
                    .SetString("verNum", version)
                    .List<VersionNotification>();
            }
            return verList;
        }
    }
}
