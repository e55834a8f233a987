/*
 * Stores and reads one row of usage statistics per UTC hour for a single customer database,
 * opening a fresh NHibernate session from SessionProducer for each call.
 * CreateGeneralStatisticsPerHour drives the main path. It truncates a time to its hour, asks
 * GetByTime whether that hour is already recorded, computes user count and utilization through the
 * license repositories, and saves the result with Add. GetByTime also clears hours that hold more
 * than one row, so the next create call for that hour rebuilds a single row.
 */
using log4net;
using NHibernate.Criterion;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;

namespace BravaTia.Server.DAL.Repositories
{
    public class GeneralStatisticsPerHourRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(GeneralStatisticsPerHourRepository));

        /// <summary>
        /// Customer key passed to every OpenSession call, selecting which database each operation
        /// touches.
        /// </summary>
        private string _customerName;

        public GeneralStatisticsPerHourRepository(string custName)
        {
            _customerName = custName;
        }

        /// <summary>
        /// Add, Update and Remove each run in their own session and transaction, so one call
        /// commits one entity change.
        /// </summary>
        public void Add(GeneralStatisticsPerHour stat)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(stat);
                    transaction.Commit();
                }
            }
        }
        
        public void Update(GeneralStatisticsPerHour stat)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Update(stat);
                    transaction.Commit();
                }
            }
        }

        public void Remove(GeneralStatisticsPerHour stat)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Delete(stat);
                    transaction.Commit();
                }
            }
        }


        /// <summary>
        /// Matches StartHourUTC exactly, so only hour-aligned times such as those built by
        /// CreateGeneralStatisticsPerHour find stored rows; returns null when no row matches.
        /// </summary>
        public GeneralStatisticsPerHour GetByTime(DateTime time)
        {
            GeneralStatisticsPerHour result = null;
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                var repos = session.CreateQuery(
                             @"from GeneralStatisticsPerHour g
                               where g.StartHourUTC  = :time ")
                                   .SetDateTime("time", time)
                                   .List<GeneralStatisticsPerHour>();

                if (repos != null)
                {
                    // With duplicates, every row for that hour is removed by a raw SQL delete and
                    // null is returned, so the caller treats the hour as missing and computes it
                    // again.
                    if (repos.Count() > 1)
                    {
                        _logger.Warn(string.Format("More than one statistic record for: {0}. Records will be deleted (and recomputed)", time.ToString("G")));
                        var delCount = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_GENERAL_HOUR_STATISTICS + " WHERE START_HOUR_UTC = :time")
                                    .SetDateTime("time", time)
                                    .ExecuteUpdate();
                        _logger.Info(string.Format("{0} records deleted", delCount));
                    }
                    else if (repos.Count() == 1)
                    {
                        result = repos.First();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Half-open range: rows at start are included and rows at end are not, so consecutive
        /// ranges such as 00:00–06:00 and 06:00–12:00 never share an hour.
        /// </summary>
        public IList<GeneralStatisticsPerHour> GetByTimeRange(DateTime start, DateTime end)
        {
            IList<GeneralStatisticsPerHour> result = null;
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            {
                result = session.CreateQuery(
                              @"from GeneralStatisticsPerHour g
                                where g.StartHourUTC  >= :start 
                                  and g.StartHourUTC  <  :end ")
                                   .SetDateTime("start", start)
                                   .SetDateTime("end", end)
                                   .List<GeneralStatisticsPerHour>();
            }

            return result;
        }

        public void CreateGeneralStatisticsPerHour(DateTime timeUTC)
        {
            // Drops minutes and seconds, so 14:37:12 becomes 14:00:00 and endHour 15:00:00, giving
            // the one-hour window used by every count below.
            DateTime startHour = new DateTime(timeUTC.Year, timeUTC.Month, timeUTC.Day, timeUTC.Hour, 0, 0);
            DateTime endHour = startHour.AddHours(1);

            GeneralStatisticsPerHour stat = GetByTime(startHour);
            if (stat != null)
            {
                _logger.Info(string.Format("Statistics for {0} already exists", startHour.ToString("G")));
                return;
            }

            LicenseInUseRepository licsInUseRep = new LicenseInUseRepository(_customerName);
            LicenseRepository licRep = new LicenseRepository(_customerName);
            int activeUsersCount = licsInUseRep.GetNumOfActiveUsers(startHour, endHour);
            bool unlimitedFeatureExists = licRep.UnlimitedFeatureExists();
            // -99 marks total and actual days as not computed; they keep that value, with
            // utilization 0, when an unlimited feature exists.
            double totalDays = -99;
            double actualDays = -99;
            double utilization = 00;
            if (!unlimitedFeatureExists)
            {
                totalDays = licRep.GetLicenseTotalAvailableTime2(startHour, endHour);
                actualDays = licsInUseRep.GetTotalUsageTime2(startHour, endHour);
                // Percentage of available license time that was used, rounded to two decimals: 3
                // used days of 12 available gives 25, and zero available time gives 0 instead of a
                // division by zero.
                utilization = totalDays == 0 ? 0 : Math.Round(((actualDays / totalDays) * 100), 2);
            }

            // A ratio above 100 is logged as an error with its inputs and then stored as 100.
            if (utilization > 100)
            {
                _logger.ErrorFormat("Utilization (usage/total) exceeds 100%, : Usage: {0:F2} days, Total: {1:F2} days, Utilization: {2}", actualDays, totalDays, utilization);
                utilization = 100;
            }

            stat = new GeneralStatisticsPerHour()
            {
                ActualDays = actualDays,
                PotentialDays = totalDays,
                UsersCount = activeUsersCount,
                Utilization = utilization,
                StartHourUTC = startHour
            };

            // Saved through Add, which opens its own session and transaction, separate from the
            // one GetByTime used.
            Add(stat);
        }
    }
}
