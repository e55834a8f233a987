/*
 * Stores, updates, deletes and loads JALDERENMessage records for one customer, and checks whether
 * a matching message was delivered within that customer's alert interval. Each method opens its
 * own session from SessionProducer for the CustomerName given to the constructor and disposes it
 * before returning, so no session or entity tracking carries over between calls. The write methods
 * each commit a single-operation transaction.
 */
using NHibernate;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace BravaTia.Server.DAL.Repositories
{
    public class JALDERENMessageRepository
    {
        /// <summary>
        /// Chooses both the session source and, in SentMessageRecently, the CustomerMapper entry
        /// whose config supplies the interval.
        /// </summary>
        public string CustomerName;
           public JALDERENMessageRepository (string custName)
        {
            this.CustomerName = custName;
        }

        public void Add (JALDERENMessage message)
        {
            // If Save or Commit throws, disposing the uncommitted transaction rolls it back and
            // nothing is stored.
            using (ISession session = SessionProducer.Instance.OpenSession (CustomerName) )
            using (ITransaction transaction = session.BeginTransaction () )
            {
                session.Save (message);
                transaction.Commit ();
            }
        }

        public void Update (JALDERENMessage message)
        {
            using (ISession session = SessionProducer.Instance.OpenSession (CustomerName) )
            using (ITransaction transaction = session.BeginTransaction () )
            {
                session.Update (message);
                transaction.Commit ();
            }
        }

        public void Remove (JALDERENMessage message)
        {
            using (ISession session = SessionProducer.Instance.OpenSession (CustomerName) )
            using (ITransaction transaction = session.BeginTransaction () )
            {
                session.Delete (message);
                transaction.Commit ();
            }
        }

        public JALDERENMessage GetById (int messageID)
        {
            using (ISession session = SessionProducer.Instance.OpenSession (CustomerName) )
            {
                // Returns null when no row has this ID.
                return session.Get<JALDERENMessage> (messageID);
            }
        }

        //count of messages of that type in the configured alert interval
        public bool SentMessageRecently (string hostname, string userName, string featureName, JALDERENMessageTypes_Obsolete messageType)
         {
            bool result = false;
            
            // Missing setting gives 0 minutes, so timeStart equals now and only messages stamped
            // later than now count.
            double minutes = CustomerMapper.Map[CustomerName].Config.GetDouble("alerts_interval_in_minutes", 0);
            // Example: 30 minutes at 10:00 local time gives a start of 9:30; DateTime.Now is
            // local, not UTC.
            DateTime timeStart = DateTime.Now.Subtract(TimeSpan.FromMinutes(minutes));
            

            using (ISession session = SessionProducer.Instance.OpenSession (CustomerName) )
            {
               
                // The feature clause comes first so it needs no leading "and"; each AppendLine's
                // line break separates the clauses.
                StringBuilder plainQuery = new StringBuilder("select count(m.ID) from JALDERENMessage m where ");

                // A null argument becomes "is null" because an equality test against a null
                // parameter matches no rows in SQL.
                if (featureName == null)
                    plainQuery.AppendLine("m.FeatureName is null");
                else
                    plainQuery.AppendLine("m.FeatureName=:featurename");

                if (hostname == null)
                    plainQuery.AppendLine("and m.Hostname is null");
                else
                    plainQuery.AppendLine("and m.Hostname=:hostname");

                if (userName == null)
                    plainQuery.AppendLine("and m.MessageUser is null");
                else
                    plainQuery.AppendLine("and m.MessageUser.UserName=:username");

                plainQuery.AppendLine("and m.DeliveryTime > :start");
                plainQuery.AppendLine("and m.MessageType = :messagetype");
                IQuery query = session.CreateQuery(plainQuery.ToString());

                // Each parameter is bound only when its placeholder was written above, so these
                // checks must match the null checks that built the query.
                if(featureName != null)
                    query.SetString("featurename", featureName);
                if (hostname != null)
                    query.SetString("hostname", hostname);
                if (userName != null)
                    query.SetString("username", userName);
                query.SetTimestamp("start", timeStart);
                query.SetInt32("messagetype", (int)messageType);
                object count = query.UniqueResult();
                if(count != null)
                    result = Convert.ToInt32(count) > 0;
            }
            return result;
		}
    }
}
