/*
 * Reads and updates per-weekday rows of JALDERENWeekDay for one customer, and each method uses its
 * own short-lived session from SessionProducer. GetWeekDayData maps a date to its weekday row by
 * the day's name.
 */
using log4net;
using log4net.Repository.Hierarchy;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Repositories
{
    public class JALDERENWeekDayRepository
    {
        private string _customerName;

        public JALDERENWeekDayRepository(string custName)
        {
            _customerName = custName;
        }

        public void Update(JALDERENWeekDay weekDay)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Update(weekDay);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Loads every weekday row with an unfiltered criteria query.
        /// </summary>
        public IList<JALDERENWeekDay> GetList()
        {
            IList<JALDERENWeekDay> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                result = session.CreateCriteria(typeof(JALDERENWeekDay)).List<JALDERENWeekDay>();
            }

            return result;
        }

        public JALDERENWeekDay GetWeekDayData(DateTime time)
        {
            JALDERENWeekDay weekDay = null;
            // Enum name of the weekday, such as "Monday", which does not depend on culture; it
            // must match the stored DayName values.
            string dayName = time.DayOfWeek.ToString();
            using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
                // UniqueResult gives null when no row matches and throws when more than one does,
                // so each day name is expected to appear once.
                weekDay = session.CreateQuery(@"from JALDERENWeekDay w 
                                               where w.DayName=:dayname")
                    .SetString("dayname", dayName)
                    .UniqueResult<JALDERENWeekDay>();
            }

            return weekDay;
        }
    }
}
