/*
 * Turns license usage results into XML message strings, each with a ULM root and a MESSAGE element
 * whose type attribute names the message kind. The chart builder either merges all responses into
 * one series with MergeDateLevelsLists or writes one POINTS block per response. Both paths trim
 * and pad series to the requested range with FixLevels. These helpers edit the DateLevel lists and
 * objects in place, so the responses passed in are changed by the call. The info builder gets each
 * point's total from GetLicenseLevel, and the active products builder writes one PRODUCT per
 * consumed license.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace BravaTia.Server
{
    public sealed partial class XMLBuilder : BaseBuilder
    {
        /// <summary>
        /// Builds the heatmap message from the first sessions series, pairing each period's peak
        /// with the license total in force at that period.
        /// </summary>
        public static string BuildLicenseUsageHeatmapMessage(LicenseUsageReportResponse response, RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");

            XmlElement messageTag = doc.CreateElement("MESSAGE");
            messageTag.SetAttribute("type", MessageTypes.HEATMAP_LICENSE_USAGE_MESSAGE.ToString());
            root.AppendChild(messageTag);

            XmlElement pointsTag = doc.CreateElement("POINTS");
            // With no session entries, an empty POINTS element is still written.
            if (response.AggregateSessionsDictionary.Count > 0)
            {
                // Only the first entry of the dictionary is drawn. Each point's total is the last
                // total dated at or before its period, or 0 if no total is that early.
                var values = response.AggregateSessionsDictionary.First().Value;
                foreach (var item in values)
                {
                    XmlElement pointTag = doc.CreateElement("POINT");
                    pointTag.SetAttribute("from", ConvertDateTimeFromUTCToSystemTimeZone(item.PeriodUTC, display));
                    pointTag.SetAttribute("level", item.Max.ToString());
                    // Totals.First() throws InvalidOperationException if Totals is empty while
                    // sessions exist; Where keeps list order, so LastOrDefault gives the latest
                    // qualifying date only when that list is sorted by date ascending.
                    var totalLevel = response.Totals.First().Value.Where(dl => dl.DateUTC <= item.PeriodUTC).LastOrDefault();
                    pointTag.SetAttribute("total", totalLevel != null ? totalLevel.Level.ToString() : "0");
                    pointsTag.AppendChild(pointTag);
                }
            }
            root.AppendChild(pointsTag);

            doc.AppendChild(root);
            return doc.OuterXml;
        }

        /// <summary>
        /// Builds the usage graph message: step lines of license totals as TOTAL elements and usage
        /// levels as POINT elements, either merged across all responses or one POINTS block per
        /// response.
        /// </summary>
        public static string BuildLicenseUsageChartMessage(List<LicenseUsageChartResponse> responses, bool IgnoreWeekends, IList<JALDERENWeekDay> workdays, bool separateCharts, RequestHeader display, DateTime startTimeUTC, DateTime endTimeUTC)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");

            XmlElement messageTag = doc.CreateElement("MESSAGE");
            messageTag.SetAttribute("type", MessageTypes.LICENSE_LICENSE_USAGE_GRAPH_MESSAGE.ToString());
            root.AppendChild(messageTag);

            if (!separateCharts)
            {
                XmlElement pointsTag = doc.CreateElement("POINTS");
                // A merged chart has no single source, so its identity attributes are empty and no
                // version attribute is set.
                pointsTag.SetAttribute("server", "");
                pointsTag.SetAttribute("vendor", "");
                pointsTag.SetAttribute("feature", "");

                IList<IList<DateLevel>> levels = new List<IList<DateLevel>>();
                for (int i = 0; i < responses.Count; i++)
                {
                    // Keeps only totals inside the range; the level in force at the start comes
                    // from the point inserted below.
                    var totals = responses[i].Totals.Where(lvl => lvl.DateUTC > startTimeUTC).ToList();
                    try
                    {
                        // The newest total before the start carries its level into the range;
                        // Single throws when no total is that early, and the catch then leaves the
                        // list without that leading point.
                        DateLevel previousLevel = responses[i].Totals.Where(lvl => lvl.DateUTC < startTimeUTC).OrderByDescending(lvl => lvl.DateUTC).Take(1).Single();
                        totals.Insert(0, previousLevel);
                    }
                    catch (Exception)
                    {
                        _logger.DebugFormat("Failed to get previouse point ");
                    }

                    levels.Add(totals);
                }

                // Merging clamps dates into the range and sums the totals; the result is the first
                // list built above, a List, so the as-cast passed to FixLevels is not null.
                IList<DateLevel> mergedTotalLevels = MergeDateLevelsLists(levels, startTimeUTC, endTimeUTC, true);
                FixLevels(startTimeUTC, endTimeUTC, mergedTotalLevels as List<DateLevel>, true);
                // Each point after the first is preceded by a TOTAL at its own date holding the
                // previous level, giving a vertical step: (t0,5),(t1,8) is written as t0 5, t1 5,
                // t1 8.
                for (int i = 0; i < mergedTotalLevels.Count; i++)
                {
                    if (i > 0)
                    {
                        XmlElement previousTotalTag = doc.CreateElement("TOTAL");
                        previousTotalTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(mergedTotalLevels[i].DateUTC, display));
                        previousTotalTag.SetAttribute("total", mergedTotalLevels[i - 1].Level.ToString());
                        pointsTag.AppendChild(previousTotalTag);
                    }

                    XmlElement totalTag = doc.CreateElement("TOTAL");
                    totalTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(mergedTotalLevels[i].DateUTC, display));
                    totalTag.SetAttribute("total", mergedTotalLevels[i].Level.ToString());
                    pointsTag.AppendChild(totalTag);
                }

                // The responses' own Levels lists are added by reference, so merging changes them.
                List<IList<DateLevel>> listLevels = new List<IList<DateLevel>>();
                for (int i = 0; i < responses.Count; i++)
                {
                    listLevels.Add(responses[i].Levels);
                }

                // MergeDateLevelsLists returns lists[0] itself, so after merging and fixing
                // mergedLevels is the same list as responses[0].Levels; this is why the workday
                // test below can index responses[0].Levels with i.
                IList<DateLevel> mergedLevels = MergeDateLevelsLists(listLevels, startTimeUTC, endTimeUTC, false);
                FixLevels(startTimeUTC, endTimeUTC, mergedLevels as List<DateLevel>, false);
                // Set while a run of points is being skipped as non-work time; it makes the next
                // kept point start with a zero at its own date, so the line rests at zero across
                // the gap.
                var addZeroPoint = false;
                for (int i = 0; i < mergedLevels.Count; i++)
                {
                    // With IgnoreWeekends off every point is kept; with it on, a point is kept
                    // only when workdays is given and its date falls in a work day in the display
                    // time zone.
                    if ((IgnoreWeekends && workdays != null && BravaTia.Server.Utils.ServerTools.IsInWorkDay(responses[0].Levels[i].DateUTC, display.TimeZoneData, workdays.ToList())) || !IgnoreWeekends)
                    {
                        if (addZeroPoint)
                        {
                            XmlElement pointZeroTag = doc.CreateElement("POINT");
                            pointZeroTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(mergedLevels[i].DateUTC, display));
                            pointZeroTag.SetAttribute("level", "0");
                            pointsTag.AppendChild(pointZeroTag);
                            addZeroPoint = false;
                        }

                        XmlElement pointTag = doc.CreateElement("POINT");
                        pointTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(mergedLevels[i].DateUTC, display));
                        pointTag.SetAttribute("level", mergedLevels[i].Level.ToString());
                        pointsTag.AppendChild(pointTag);
                    }
                    else if (!addZeroPoint)
                    {
                        // The first skipped point of a run writes one zero at the previous point's
                        // date (its own date at index 0); later skipped points in the same run
                        // write nothing.
                        DateTime prevTime = mergedLevels[i > 0 ? i - 1 : i].DateUTC;
                        XmlElement pointZeroTag = doc.CreateElement("POINT");
                        pointZeroTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(prevTime, display));
                        pointZeroTag.SetAttribute("level", "0");
                        pointsTag.AppendChild(pointZeroTag);
                        addZeroPoint = true;
                    }
                }
                root.AppendChild(pointsTag);
            }
            else
            {
                // Each response gets its own POINTS block carrying its server, vendor, feature and
                // version.
                for (int i = 0; i < responses.Count; i++)
                {
                    XmlElement pointsTag = doc.CreateElement("POINTS");
                    pointsTag.SetAttribute("server", responses[i].ServerName);
                    pointsTag.SetAttribute("vendor", responses[i].VendorName);
                    pointsTag.SetAttribute("feature", responses[i].FeatureName);
                    pointsTag.SetAttribute("version", responses[i].FeatureVersion);
                    // FixLevels trims and pads the response's own Totals list in place, so the
                    // loop below reads the fixed list; the same step pattern as the merged chart
                    // follows.
                    FixLevels(startTimeUTC, endTimeUTC, responses[i].Totals as List<DateLevel>, true);
                    for (int j = 0; j < responses[i].Totals.Count; j++)
                    {
                        if (j > 0)
                        {
                            XmlElement previousTotalTag = doc.CreateElement("TOTAL");
                            previousTotalTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(responses[i].Totals[j].DateUTC, display));
                            previousTotalTag.SetAttribute("total", responses[i].Totals[j - 1].Level.ToString());
                            pointsTag.AppendChild(previousTotalTag);
                        }

                        XmlElement totalTag = doc.CreateElement("TOTAL");
                        totalTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(responses[i].Totals[j].DateUTC, display));
                        totalTag.SetAttribute("total", responses[i].Totals[j].Level.ToString());
                        pointsTag.AppendChild(totalTag);
                    }

                    // Same zero-gap handling as the merged chart, reset for each response.
                    var addZeroPoint = false;
                    FixLevels(startTimeUTC, endTimeUTC, responses[i].Levels as List<DateLevel>, false);
                    for (int j = 0; j < responses[i].Levels.Count; j++)
                    {
                        if ((IgnoreWeekends && workdays != null && BravaTia.Server.Utils.ServerTools.IsInWorkDay(responses[i].Levels[j].DateUTC, display.TimeZoneData, workdays.ToList())) || !IgnoreWeekends)
                        {
                            if (addZeroPoint)
                            {
                                XmlElement pointZeroTag = doc.CreateElement("POINT");
                                pointZeroTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(responses[i].Levels[j].DateUTC, display));
                                pointZeroTag.SetAttribute("level", "0");
                                pointsTag.AppendChild(pointZeroTag);
                                addZeroPoint = false;
                            }

                            XmlElement pointTag = doc.CreateElement("POINT");
                            pointTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(responses[i].Levels[j].DateUTC, display));
                            pointTag.SetAttribute("level", responses[i].Levels[j].Level.ToString());
                            pointsTag.AppendChild(pointTag);
                        }
                        else if (!addZeroPoint)
                        {
                            DateTime prevTime = responses[i].Levels[j > 0 ? j - 1 : j].DateUTC;
                            XmlElement pointZeroTag = doc.CreateElement("POINT");
                            pointZeroTag.SetAttribute("date", ConvertDateTimeFromUTCToSystemTimeZone(prevTime, display));
                            pointZeroTag.SetAttribute("level", "0");
                            pointsTag.AppendChild(pointZeroTag);
                            addZeroPoint = true;
                        }
                    }

                    root.AppendChild(pointsTag);
                }
            }

            doc.AppendChild(root);
            return doc.OuterXml;

        }

        /// <summary>
        /// Sums several date-ordered step series into the first one, which it changes and returns.
        /// Every date is first clamped into [startTime, endTime]. Each later list's points are
        /// turned into deltas from their predecessor and added to the merged point at the same date
        /// or inserted as a new point. Example: merged [(t1,3),(t3,3)] plus [(t2,2)] gives delta 2,
        /// index 1, inserts (t2,5) and raises t3, yielding [(t1,3),(t2,5),(t3,5)].
        /// </summary>
        private static IList<DateLevel> MergeDateLevelsLists(IList<IList<DateLevel>> lists, DateTime startTime, DateTime endTime, bool isTotal)
        {
            // Clamping writes DateUTC on the shared DateLevel objects, so the callers' entries are
            // moved too; several points can end up on the same boundary date.
            foreach (var list in lists)
            {
                foreach (var l in list)
                {
                    if (l.DateUTC < startTime)
                    {
                        l.DateUTC = startTime;
                    }
                    else if (l.DateUTC > endTime)
                    {
                        l.DateUTC = endTime;
                    }
                }
            }

            // The first list is the accumulator; no copy is made.
            IList<DateLevel> mergedLevels = lists[0];
            for (int listIndex = 1; listIndex < lists.Count; listIndex++)
            {
                IList<DateLevel> totals = lists[listIndex];
                // An empty accumulator takes the next list's points as they are, by reference.
                if (mergedLevels.Count == 0)
                {
                    totals.ToList().ForEach(t => mergedLevels.Add(t));
                }
                else
                {
                    // The first point adds its full level and later points add their change from
                    // the previous point, treating each list as a series rising from zero.
                    for (int i = 0; i < totals.Count; i++)
                    {
                        var currentLevel = totals[i].Level;
                        if (i > 0)
                        {
                            currentLevel = totals[i].Level - totals[i - 1].Level;
                        }

                        // Index of the first merged point at or after this date, or -1 if every
                        // merged point is earlier.
                        var existingIndex = mergedLevels.ToList().FindIndex(r => r.DateUTC >= totals[i].DateUTC);
                        if (existingIndex != -1)
                        {
                            if (mergedLevels[existingIndex].DateUTC == totals[i].DateUTC)
                            {
                                mergedLevels[existingIndex].Level += currentLevel;
                            }
                            else
                            {
                                // A new point takes the list's own level when it goes first;
                                // otherwise it takes the previous merged level plus the change.
                                var levelToAdd = new DateLevel { DateUTC = totals[i].DateUTC, Level = existingIndex == 0 ? totals[i].Level : mergedLevels[existingIndex - 1].Level + currentLevel };
                                mergedLevels.Insert(existingIndex, levelToAdd);
                                // The loop below starts right after the inserted point, so it does
                                // not add the change to it a second time but raises every later point.
                            }

                            for (int j = existingIndex + 1; j < mergedLevels.Count; j++)
                            {
                                mergedLevels[j].Level += currentLevel;
                            }
                        }
                        else
                        {
                            // Past the last merged point, totals build on the last merged level,
                            // while usage levels take only the change.
                            var levelToAdd = new DateLevel { DateUTC = totals[i].DateUTC, Level = currentLevel + (isTotal ? mergedLevels[mergedLevels.Count - 1].Level : 0) };
                            mergedLevels.Add(levelToAdd);
                        }
                    }
                }
            }

            return mergedLevels;
        }

        /// <summary>
        /// Shapes a date-ordered series in place so it covers exactly startTimeUTC to endTimeUTC,
        /// carrying levels across the edges. Example with range 10 to 20, totals
        /// [(5,2),(12,4),(25,1)]: the head becomes [(10,2),(12,4),(25,1)], then the tail drops 25
        /// and adds (20,4). An empty list is left unchanged.
        /// </summary>
        private static void FixLevels(DateTime startTimeUTC, DateTime endTimeUTC, List<DateLevel> levels, bool isTotals)
        {
            if (levels.Count > 0)
            {
                if (levels[0].DateUTC <= startTimeUTC)
                {
                    // Everything lies before the range, so the whole series collapses to one point
                    // at the start holding the last level.
                    if (levels[levels.Count - 1].DateUTC < startTimeUTC)
                    {
                        var level = levels[levels.Count - 1].Level;
                        levels.Clear();
                        levels.Add(new DateLevel { DateUTC = startTimeUTC, Level = level });
                    }
                    else
                    {
                        // Finds the first point at or after the start and drops the earlier ones.
                        // The level of the last dropped point is re-placed at the start when no
                        // point sits exactly there. If index 0 qualifies, the first point is
                        // exactly at the start and nothing changes.
                        for (int i = 0; i < levels.Count; i++)
                        {
                            if (levels[i].DateUTC >= startTimeUTC)
                            {
                                if (i > 0)
                                {
                                    var levelBefore = levels[i - 1].Level;
                                    levels.RemoveRange(0, i);
                                    if (levels[0].DateUTC > startTimeUTC)
                                    {
                                        levels.Insert(0, new DateLevel { DateUTC = startTimeUTC, Level = levelBefore });
                                    }
                                }

                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The series begins late, so zeros are added at the start and at the first
                    // point's date, making the line flat at zero until its first point.
                    levels.Insert(0, new DateLevel { DateUTC = levels[0].DateUTC, Level = 0 });
                    levels.Insert(0, new DateLevel { DateUTC = startTimeUTC, Level = 0 });
                }

                // Scans back for the last point at or before the end, removes later points and
                // closes at the end with the last kept level; the scan stops at index 1, so
                // nothing is cut when only the first point is that early.
                if (levels[levels.Count - 1].DateUTC >= endTimeUTC)
                {
                    for (int i = levels.Count - 1; i > 0; i--)
                    {
                        if (levels[i].DateUTC <= endTimeUTC)
                        {
                            levels.RemoveRange(i + 1, levels.Count - i - 1);
                            if (levels[levels.Count - 1].DateUTC < endTimeUTC)
                            {
                                levels.Add(new DateLevel { DateUTC = endTimeUTC, Level = levels[levels.Count - 1].Level });
                            }

                            break;
                        }
                    }
                }
                else
                {
                    // A series ending early is extended to the end: totals stay flat at their last
                    // level, while usage levels drop to zero at the last date and stay there.
                    if (isTotals)
                    {
                        levels.Add(new DateLevel { DateUTC = endTimeUTC, Level = levels[levels.Count - 1].Level });
                    }
                    else
                    {
                        levels.Add(new DateLevel { DateUTC = levels[levels.Count - 1].DateUTC, Level = 0 });
                        levels.Add(new DateLevel { DateUTC = endTimeUTC, Level = 0 });
                    }
                }
            }
        }

        /// <summary>
        /// Builds the usage info message: one POINT per product usage entry with its time span,
        /// level and the summed license total at its start.
        /// </summary>
        public static string BuildLicenseUsageInfoMessage(IList<LicenseUsageResponse> totalLevels, List<LicenseUsageResponse> prodList, RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");

            XmlElement messageTag = doc.CreateElement("MESSAGE");
            messageTag.SetAttribute("type", MessageTypes.LICENSE_LICENSE_USAGE_INFO_MESSAGE.ToString());

            // The POINTS element is appended beside MESSAGE, not inside it.
            XmlElement pointsTag = doc.CreateElement("POINTS");
            foreach (LicenseUsageResponse response in prodList)
            {
                XmlElement pointTag = doc.CreateElement("POINT");
                pointTag.SetAttribute("from", ConvertDateToDisplay(response.From, display));
                pointTag.SetAttribute("from", ConvertDateToDisplay(response.From, display));

                // A To equal to the SQL minimum date marks an open entry, so the to attribute is
                // left out.
                if (response.To != SqlDateTime.MinValue.Value)
                {
                    pointTag.SetAttribute("to", ConvertDateToDisplay(response.To, display));
                }
                pointTag.SetAttribute("level", response.Level.ToString());
                var total = GetLicenseLevel(response.From, totalLevels);
                pointTag.SetAttribute("total", total.ToString());
                pointsTag.AppendChild(pointTag);
            }

            root.AppendChild(messageTag);
            root.AppendChild(pointsTag);

            doc.AppendChild(root);

            return doc.OuterXml;
        }

        /// <summary>
        /// Sums the levels of every entry in force at start: From at or before start and To at or
        /// after it, or To equal to DateTime.MinValue for an open entry. Example: (From 1, To 5,
        /// 10), (From 3, open, 4), (From 8, 2) at start 4 gives 14 and stops at From 8.
        /// </summary>
        private static int GetLicenseLevel(DateTime start, IList<LicenseUsageResponse> totalLevels)
        {
            int result = 0;
            foreach (LicenseUsageResponse response in totalLevels)
            {
                // The loop stops at the first later entry, so entries after it are never counted;
                // the result is complete only when totalLevels is ordered by From ascending.
                if (start < response.From)
                {
                    break;
                }
                if (start >= response.From)
                {
                    if (start <= response.To || response.To == DateTime.MinValue)
                    {
                        result += response.Level;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the active products grid message, one PRODUCT element per currently consumed
        /// license, with empty strings or "-" for missing optional values.
        /// </summary>
        public static string BuildActiveProductsInfoMessage(IList<CurrentlyConsumedLicense> licenses, RequestHeader display)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("ULM");

            XmlElement messageTag = doc.CreateElement("MESSAGE");
            messageTag.SetAttribute("type", MessageTypes.LICENSE_ACTIVE_PRODUCTS_GRID_MESSAGE.ToString());

            XmlElement productsTag = doc.CreateElement("PRODUCTS");
            // A null list gives an empty PRODUCTS element.
            if (licenses != null)
            {
                foreach (CurrentlyConsumedLicense license in licenses)
                {
                    string lingerTime, lingerDue;
                    // Linger time and due date apply only to borrowed licenses and stay empty
                    // otherwise.
                    if (license.Borrowed == (byte)CurrentlyConsumedLicense.BorrowStatus.Borrowed)
                    {
                        lingerTime = BravaTia.Server.Utils.ServerTools.GetTimeSpanDescription(TimeSpan.FromSeconds(license.LingerTime));
                        lingerDue = ConvertDate(license.GetLingerDueDate(), display, false);
                    }
                    else
                    {
                        lingerTime = "";
                        lingerDue = "";
                    }

                    // The duration is seconds since the license start as of now, written with the
                    // invariant culture so the decimal separator is always a period.
                    TimeSpan timeSpan = DateTime.UtcNow.Subtract(license.LmStartTimeUTC);
                    string duration = Convert.ToString(timeSpan.TotalSeconds, CultureInfo.InvariantCulture);
                    XmlElement product = doc.CreateElement("PRODUCT");
                    if (license.Version != null) { product.SetAttribute("version", license.Version.Trim()); }
                    else { product.SetAttribute("version", ""); }
                    product.SetAttribute("username", license.UserName);
                    product.SetAttribute("vendor", license.Vendor);
                    product.SetAttribute("product", license.FeatureName);
                    product.SetAttribute("product_name", license.ProductName);
                    product.SetAttribute("start_time", ConvertDate(license.LmStartTimeUTC, display, false));
                    product.SetAttribute("workstation", license.HostName);
                    if (license.IP != null && license.IP.Trim() != "")
                    { product.SetAttribute("ip", license.IP.Trim()); }
                    else { product.SetAttribute("ip", ""); }
                    product.SetAttribute("duration", duration);
                    product.SetAttribute("handle", license.Handle.ToString());
                    product.SetAttribute("server_name", license.ServerName);
                    product.SetAttribute("borrowed", license.Borrowed == (byte)CurrentlyConsumedLicense.BorrowStatus.Borrowed ? "True" : "False");
                    product.SetAttribute("linger_time", lingerTime.Trim());
                    product.SetAttribute("linger_due", lingerDue);
                    if (license.UserIdleTime != null && license.UserIdleTime.Trim() != "")
                    { product.SetAttribute("user_idle_time", BuildDateFormatFromSeconds(license.UserIdleTime, true)); }
                    else { product.SetAttribute("user_idle_time", "-"); }
                    if (license.USER != null && license.USER.FirstName != null)
                    { product.SetAttribute("firstname", license.USER.FirstName.Trim()); }
                    else { product.SetAttribute("firstname", ""); }
                    if (license.USER != null && license.USER.LastName != null)
                    { product.SetAttribute("lastname", license.USER.LastName.Trim()); }
                    else { product.SetAttribute("lastname", ""); }
                    if (license.AdditionalKey != null && license.AdditionalKey.Trim() != "")
                    { product.SetAttribute("hasp_key", license.AdditionalKey.Trim()); }
                    else { product.SetAttribute("hasp_key", ""); }
                    productsTag.AppendChild(product);
                }
            }

            // Unlike the other messages, PRODUCTS is nested inside MESSAGE.
            messageTag.AppendChild(productsTag);
            root.AppendChild(messageTag);

            doc.AppendChild(root);

            return doc.OuterXml;
        }
    }
}
