/*
 * Turns license sessions into a step function of licenses in use over time. Each session becomes a
 * start point and an end point, and the points are sorted by time. FixSessions then pulls each
 * short session's end back onto the preceding point. The points are folded into one DateLevel per
 * distinct time, each carrying the running level after every change at that time.
 */
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Logic
{
    /// <summary>
    /// should calculate date-usage and date-concurrency models.
    /// This class is stateless needs to be used per new requet.
    /// The results (list<BravaTia.Server.VO.DateLevel>) are not cached and returns a new list every time we query the class.
    /// methods are not static in order to enable continious querying with the same object.
    /// </summary>
    public class FeaturesUsageLogic
    {
        internal List<DateLevel> GetFeatureUsageLevels(IList<LicenseSession> sessions, string custName)
        {
            var sessionDates = new List<LicenseSessionDate>();

            foreach (var ses in sessions)
            {
                var currLicSessionDate = new LicenseSessionDate()
                {
                    NumOfLicenses = ses.NumOfLicenses,
                    TimeUTC = ses.StartTimeUTC,
                    TypeOfSession = LicenseSessionType.Start
                };

                sessionDates.Add(currLicSessionDate);

                currLicSessionDate = new LicenseSessionDate()
                {
                    NumOfLicenses = ses.NumOfLicenses,
                    TimeUTC = ses.EndTimeUTC,
                    TypeOfSession = LicenseSessionType.End
                };

                sessionDates.Add(currLicSessionDate);
            }

            // LINQ OrderBy is stable, so points with equal times keep their insertion order, with
            // a session's start ahead of its end.
            sessionDates = sessionDates.OrderBy(f => f.TimeUTC).ToList();
            FixSessions(ref sessionDates, custName);
            var newList = new List<DateLevel>();

            if (sessionDates != null && sessionDates.Count > 0)
            {
                // The first point seeds the level with its license count as is, without the
                // session-type multiplier.
                newList.Add(new DateLevel() { DateUTC = sessionDates[0].TimeUTC, Level = sessionDates[0].NumOfLicenses });

                for (int i = 1; i < sessionDates.Count; i++)
                {
                    // Points at the same time are merged into one entry: two points at 10:00 add
                    // into a single DateLevel, while a point at 10:05 starts a new entry from the
                    // previous level.
                    if (newList[newList.Count - 1].DateUTC == sessionDates[i].TimeUTC)
                    {
                        // The session type's integer value times the license count is the amount
                        // added to the level.
                        newList[newList.Count - 1].Level += (int)sessionDates[i].TypeOfSession * sessionDates[i].NumOfLicenses;
                    }
                    else
                    {
                        newList.Add(new DateLevel() { DateUTC = sessionDates[i].TimeUTC, Level = newList[newList.Count - 1].Level + ((int)sessionDates[i].TypeOfSession * sessionDates[i].NumOfLicenses) });
                    }
                }
            }

            return newList;
        }

        /// <summary>
        /// For each end point, finds the nearest earlier start point in the sorted list, which need
        /// not belong to the same session. If the end lies within the timeout of that start, the
        /// end takes the time of the point just before it, so the fold merges the two. Example:
        /// timeout 120, a start at 10:00:00 directly before an end at 10:01:30 gives 90 ≤ 120, and
        /// the end moves to 10:00:00.
        /// </summary>
        private void FixSessions(ref List<LicenseSessionDate> flatList, string custName)
        {
            // The per-customer value from GetMaxLicenseSampleInterval, used as a threshold in
            // seconds.
            int bravaTiaLicenseServerTimeoutSeconds = ServerTools.GetMaxLicenseSampleInterval(custName);
            if (flatList != null && flatList.Count > 1)
            {
                for (int i = 1; i < flatList.Count; i++)
                {
                    if (flatList[i].TypeOfSession == LicenseSessionType.End)
                    {
                        int minStartSession = -1;
                        for (int j = i - 1; j >= 0; j--)
                        {
                            if (flatList[j].TypeOfSession == LicenseSessionType.Start)
                            {
                                minStartSession = j;
                                break;
                            }
                        }
                        if (flatList[i].TimeUTC.Subtract(flatList[minStartSession].TimeUTC).TotalSeconds <= bravaTiaLicenseServerTimeoutSeconds)
                        {
                            // The point at i-1 is at or after the found start and at or before
                            // this end, so the list stays sorted after the move.
                            flatList[i].TimeUTC = flatList[i - 1].TimeUTC;
                        }
                    }
                }
            }
        }
    }
}
