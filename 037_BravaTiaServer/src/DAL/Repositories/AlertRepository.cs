/*
 * Stores and queries alert records for one customer's database through NHibernate. Every method
 * opens its own session from SessionProducer for CustomerName and disposes it before returning.
 * Writes run inside a transaction that is committed once, after the single save, update or delete.
 * The date-range read runs without a transaction, and removal by age uses a native SQL delete
 * instead of loading entities.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    public class AlertRepository
    {
        /// <summary>
        /// Picks which customer database SessionProducer opens a session for; the constructor sets
        /// it and every method reads it.
        /// </summary>
        public string CustomerName;

        public AlertRepository(string custName)
        {
            this.CustomerName = custName;
        }

        public void Add(Alert alert)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(alert);
                    transaction.Commit();
                }
            }
        }
        public void AddAlertDestination(AlertDestination destination)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(destination);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        ///     This version also adds the destinations!
        /// </summary>
        /// <param name="alert"></param>
        public void AddAlertAndDestinations(Alert alert)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(alert);
                    transaction.Commit();
                }
            }
        }

        public void Update(Alert alert)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Update(alert);
                    transaction.Commit();
                }
            }
        }

        public void Remove(Alert alert)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Delete(alert);
                    transaction.Commit();
                }
            }
        }

        public IList<Alert> GetByAttributes(DateTime startTimeUTC, DateTime? endTimeUTC)
        {
            IList<Alert> alerts = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // DeliveryTimeUTC must be at least startTimeUTC and, only when endTimeUTC has a
                // value, at most that value, with both bounds inclusive; with no end value every
                // alert delivered from the start onward is returned.
                var criteria = session.CreateCriteria(typeof(Alert));
                var conj = Restrictions.Conjunction();
                conj.Add(Restrictions.Ge("DeliveryTimeUTC", startTimeUTC));
                if (endTimeUTC.HasValue)
                {
                    conj.Add(Restrictions.Le("DeliveryTimeUTC", endTimeUTC.Value));
                }

                criteria.Add(conj);
                // Passing false to the Order constructor sorts descending, so the newest delivery
                // comes first.
                criteria.AddOrder(new Order("DeliveryTimeUTC", false));

                alerts = criteria.List<Alert>();
            }

            return alerts;
        }

        public void DeleteOlderThan(DateTime date)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // The strict less-than keeps rows delivered exactly at date: with date 10:00
                    // an alert at 09:59 is removed but one at 10:00 stays. Rows are deleted in the
                    // database without being loaded into the session, and the date is bound as a
                    // parameter.
                    var query = session.CreateSQLQuery("Delete from " + Tables.JALDEREN_ALERTS + " where DELIVERY_TIME_UTC < " + ":date");
                    query.SetDateTime("date", date);
                    query.ExecuteUpdate();
                    transaction.Commit();
                }
            }
        }
    }
} // END NAMESPACE
