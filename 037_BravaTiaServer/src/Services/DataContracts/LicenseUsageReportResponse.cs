/*
 * License usage report result that can be exported in two shapes through explicit IExportable
 * implementations. The change-point export walks DateTimeQuantitiesSessionsDictionary, and the
 * aggregate export walks AggregateSessionsDictionary. Both use nested Parallel.ForEach loops and
 * gather rows in a ConcurrentQueue. Each row looks up its total in Totals, and the rows are then
 * sorted by FeatureUserGroup and time. Totals must therefore hold an entry for every exported key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

using DB = BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Logic.Export.VO;
using BravaTia.Shared.VO;
using BravaTia.Server.VO;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace BravaTia.Server.Services.DataContracts
{
    public class LicenseUsageReportResponse : BaseResponse, IExportable<LicenseUsageChangePointsExport>, IExportable<LicenseUsageAggregateExport>
    {
        /// <summary>
        /// Public field, not a property, that carries the report type.
        /// </summary>
        public LicenseUsageReportType UsageReportType;

        [DataMember]
        public ConcurrentDictionary<FeatureUserGroup, List<SessionsAggregate>> AggregateSessionsDictionary;
        
        /// <summary>
        /// Not serialized, yet the change-point export reads it. It must be set on the object that
        /// exports, and a null dictionary makes Parallel.ForEach throw ArgumentNullException.
        /// </summary>
        [IgnoreDataMember]
        public ConcurrentDictionary<FeatureUserGroup, List<KeyValuePair<DateTime, int>>> DateTimeQuantitiesSessionsDictionary;
        
        [DataMember]
        public ConcurrentDictionary<FeatureUserGroup, List<KeyValuePair<SlimDateTime, int>>> DateQuantitiesSessionsDictionary;
        
        /// <summary>
        /// Starts as an empty dictionary, so the exports find a dictionary, but every exported key
        /// must still be added with its levels.
        /// </summary>
        [DataMember]
        public ConcurrentDictionary<FeatureUserGroup, List<DateLevel>> Totals = new ConcurrentDictionary<FeatureUserGroup, List<DateLevel>>();

        /// <summary>
        /// Builds one row for each date and level pair of each key, each row carrying the total in
        /// force at that date.
        /// </summary>
        List<LicenseUsageChangePointsExport> IExportable<LicenseUsageChangePointsExport>.Export()
        {
            var expQ = new ConcurrentQueue<LicenseUsageChangePointsExport>();
            var actionList = new List<LicenseUsageChangePointsExport>();

            try
            {
                // The outer loop runs per key in parallel, and keys whose list is null are
                // skipped.
                Parallel.ForEach(DateTimeQuantitiesSessionsDictionary, featureUsage =>
                {
                    if (featureUsage.Value != null)
                    {
                        Parallel.ForEach(featureUsage.Value, level =>
                        {
                            var newObj = new LicenseUsageChangePointsExport();

                            newObj.FeatureUserGroup = featureUsage.Key;
                            newObj.Level = level.Value;
                            newObj.Date = level.Key;
                            // Total is the Level of the last Totals entry for this key with
                            // DateUTC at or before the row date. With totals of 5 at 08:00 and 7
                            // at 12:00, a 10:00 row gets 5. A missing key or no earlier entry
                            // throws, and Parallel.ForEach wraps the error in an
                            // AggregateException.
                            newObj.Total = Totals[newObj.FeatureUserGroup].Last(dl => dl.DateUTC <= newObj.Date).Level;

                            // ConcurrentQueue lets the parallel bodies add rows without a lock.
                            // Rows arrive in no set order, which is why they are sorted
                            // afterwards.
                            expQ.Enqueue(newObj);
                        });
                    }
                });

                // Sorts by FeatureUserGroup, then Date, using the default comparer, so
                // FeatureUserGroup must be comparable or the sort throws.
                actionList = expQ.OrderBy( lu => lu.FeatureUserGroup ).ThenBy( lu => lu.Date).ToList();
            }
            catch (Exception)
            {
                // The bare throw rethrows with the stack trace intact, so the caller gets the same
                // exception.
                throw;
            }

            return actionList;
        }
        /// <summary>
        /// Same shape as the change-point export but from period aggregates; any exception is
        /// passed on to the caller.
        /// </summary>
        List<LicenseUsageAggregateExport> IExportable<LicenseUsageAggregateExport>.Export()
        {
            var expQ = new ConcurrentQueue<LicenseUsageAggregateExport>();
            var actionList = new List<LicenseUsageAggregateExport>();

            try
            {
                Parallel.ForEach(AggregateSessionsDictionary, featureUsage =>
                {
                    if (featureUsage.Value != null)
                    {
                        Parallel.ForEach(featureUsage.Value, sessAggregate =>
                        {
                            var newObj = new LicenseUsageAggregateExport();

                            newObj.FeatureUserGroup = featureUsage.Key;
                            // AddtionalKey is null when the key has no FeatureVendorServer.
                            newObj.AddtionalKey = featureUsage.Key.FeatureVendorServer != null ?
                                featureUsage.Key.FeatureVendorServer.AdditionalKey : null;
                            newObj.Time = sessAggregate.PeriodUTC;
                            newObj.Max = sessAggregate.Max;
                            newObj.Min = sessAggregate.Min;
                            newObj.Avg = sessAggregate.Avg;
                            // Same Totals lookup as the change-point export, matched against
                            // PeriodUTC, with the same throw on a missing key or no earlier entry.
                            newObj.Total = Totals[newObj.FeatureUserGroup].Last(dl => dl.DateUTC <= newObj.Time).Level;

                            expQ.Enqueue(newObj);
                        });
                    }
                });

                // ToList already yields a List, so the as cast never returns null here.
                actionList = expQ.ToList().OrderBy(lu => lu.FeatureUserGroup).ThenBy(lu => lu.Time).ToList() as List<LicenseUsageAggregateExport>;
            }
            catch (Exception) { throw; }

            return actionList;
        }
    }
}
