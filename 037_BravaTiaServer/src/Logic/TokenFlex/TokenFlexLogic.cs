/*
 * Maps vendor license features onto token families and computes each day's per-user token usage
 * from recorded license sessions. License events from online or offline certificates, or a vendor
 * rebuild, pass feature names to BuildActualFamilies. For every vendor, each new feature is
 * attached to an open family through the default family tree, or else to the unassigned family,
 * and console alerts may be raised. Nightly walks every initialized vendor day by day up to two
 * days ago and calls BuildTokensStatisticsForOneDay. That method works through the token servers
 * in order of UTC offset, groups sessions by user and family, and writes per-server and daily
 * total usage records. A static list of family names is shared by all instances in the process,
 * and a reference dictionary links the servers processed within one day.
 */
using log4net;
using Newtonsoft.Json;
using NHibernate;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.TokenFlex;
using BravaTia.Server.Enums;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared.Public;
using SeltaNo.Shared;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BravaTia.Server.Logic.TokenFlex
{
    public class TokenFlexLogic
    {
        #region Properties

        private string CustomerName { get; }
        private ILog Logger { get; }

        /// <summary>
        /// Static, so it is shared by every instance and every customer in the process. CreateAlert
        /// adds a family name here the first time it raises a "new product family" alert, so later
        /// alerts for that name use the plain "new feature" wording.
        /// </summary>
        private static List<string> NewFamiliesInUse = new List<string>();
        #endregion

        #region Constructors

        public TokenFlexLogic(string customerName, ILog logger = null)
        {
            CustomerName = customerName;
            Logger = logger ?? LogManager.GetLogger(typeof(TokenFlexLogic));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs one vendor in its own session and transaction, and commits only after the whole
        /// feature list is mapped. Any exception is logged and swallowed, and the transaction is
        /// disposed without commit. The vendor loop in the dictionary overload therefore moves on
        /// to the next vendor when one fails.
        /// </summary>
        private async Task BuildActualFamilies(List<string> licenseList, string vendorName, TokenFlexRepository repository, bool alertOnChanges)
        {
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        await BuildActualFamilies(session, licenseList, vendorName, repository, alertOnChanges).ConfigureAwait(false);
                        await transaction.CommitAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception associating features to Token Families", e);
            }
        }

        /// <summary>
        /// Builds the Actual Family tree with the mapping of vendor features to token families as to new licenses added during online or offline license regeneration.
        /// </summary>

        public async Task BuildActualFamilies(ISession session, List<string> licenseList, string vendorName, TokenFlexRepository repository, bool alertOnChanges)
        {
            // Distinct uses ordinal, case-sensitive comparison, so "Abc" and "ABC" both stay here,
            // though the later family lookups ignore case.
            var distinctLicenseList = licenseList.Distinct();
            Logger.InfoFormat("{0} in original list, {1} in distinct list", licenseList.Count(), distinctLicenseList.Count());
            /*
             * filter out package features  (usually <Feature Name> _F partner to <feature name>_T). Leave out only the token features since we do not want to count packages twice
             * for a user that uses either one of the partners.  
             */
            Regex regPackage = new Regex(@"^((?!_T).)*_F$");
            // The pattern accepts names ending in "_F" that contain no "_T" anywhere. For example
            // "CAD_F" is removed, while "CAD_T" and "CAD_TX_F" are kept.
            var packageFeatures = distinctLicenseList.Where(l => regPackage.Match(l).Success).ToList();
            if (!packageFeatures.IsNullOrEmpty())
            {
                Logger.InfoFormat("{0} package features found in list and will be removed", packageFeatures.Count);
                distinctLicenseList = distinctLicenseList.Except(packageFeatures);
            }

            var vendor = await repository. GetVendorAsync(session, vendorName).ConfigureAwait(false);
            // An uninitialized vendor never raises alerts from this run, even when the caller
            // asked for them. The flag is only turned off here, never on.
            if (vendor.IsInitialized == '0' && alertOnChanges)
            {
                Logger.InfoFormat("Vendor: {0} [{1}] is not initialized (wizard was not run yet). No console alerts will be displayed", vendor.Vendor, vendor.Description );
                alertOnChanges = false;
            }

            var defaultFamiliesFeatures = await repository.GetVendorDefaultFamilyFeatures(session, vendorName);

            var familyRepository = new TFlexFamilyRepository(CustomerName);
            // These open families are loaded once and used for every feature in the loop. A family
            // that gets a feature below is the same object the next lookup sees, but the Features
            // collection is filled only if the repository puts it there.
            var actualFamilies = await familyRepository.GetOpenVendorFamilies(session, vendorName);
            foreach (string feature in distinctLicenseList)
            {
                // SingleOrDefault throws if the same feature name, ignoring case, is found in more
                // than one open family. That exception reaches the private wrapper, which logs it
                // and commits nothing for this vendor.
                var actualFamilyFeature = actualFamilies.Where(af => af.Features != null).SelectMany(af => af.Features).Where(aff => aff.FeatureName.Equals(feature, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
                if (actualFamilyFeature == null)
                {
                    Logger.InfoFormat("Feature {0} not mapped to a tokens family. Searching default families tree", feature);
                    // Default-tree lookup is also case-insensitive and throws if the default tree
                    // holds the feature more than once.
                    var defaultFeature = defaultFamiliesFeatures.Where(dff => dff.FeatureName.Equals(feature, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
                    TFlexFamily family;
                    if (defaultFeature != null)
                    {
                        Logger.InfoFormat("Feature {0} was found in default tokens family: {1} [Tokens rate: {2}]. Relating to actual families tree", feature, defaultFeature.Family.FamilyName, defaultFeature.Family.TokenRate);
                        // The default family is matched to an open family by name only, ignoring
                        // case. The default tree chooses the family's name, but the feature is
                        // stored on the actual tree.
                        family = actualFamilies.Where(af => af.FamilyName.Equals(defaultFeature.Family.FamilyName, StringComparison.OrdinalIgnoreCase)).SingleOrDefault();
                        if (family == null)
                        {
                            Logger.ErrorFormat("Could not find family: {0} on actual tree. Feature: {1} will not be considered as unassigned", defaultFeature.Family.FamilyName, feature);
                            // Fallback when the named family is missing from the open tree. If
                            // there is no family with IsUnassigned '1', this yields null and the
                            // feature is skipped silently at the null check below.
                            family = actualFamilies.Where(af => af.IsUnassigned == '1').SingleOrDefault();
                        }

                    }
                    else
                    {
                        Logger.InfoFormat("Feature {0} not mapped to a default tokens family. Will be considered as unassigned", feature);
                        family = actualFamilies.Where(af => af.IsUnassigned == '1').SingleOrDefault();
                    }

                    // A null family here means no target was found, so nothing is added, the
                    // family is not marked pending and no alert is raised.
                    if (family != null)
                    {
                        await repository.AddNewFeatureToFamily(session, family, feature).ConfigureAwait(false);
                        // Marks the receiving family as needing approval. This is set whether or
                        // not an alert follows, because CreateAlert returns early when alerts are
                        // off.
                        family.IsPending = '1';
                        await CreateAlert(session, family, feature, alertOnChanges).ConfigureAwait(false);
                    }
                }
                else
                {
                    Logger.InfoFormat("Feature {0} already mapped to a tokens family: {1} [Tokens rate: {2}]", feature, actualFamilyFeature.Family.FamilyName, actualFamilyFeature.Family.TokenRate);
                }
            }
        }


        /// <summary>
        /// Builds one console alert for a feature that was just mapped, and does nothing when
        /// alertOnChanges is false. The unassigned family gives a Warning asking for manual
        /// assignment. Other families give a Notice, worded as a new product family only once per
        /// family name per process.
        /// </summary>
        private async Task CreateAlert(ISession session, TFlexFamily family, string feature, bool alertOnChanges)
        {
            if (!alertOnChanges)
            {
                return;
            }

            var alertSource = AlertSource.TokenFlex;
            AlertSeverity alertSeverity;
            string theme, description;
            if (family.IsUnassigned == '1')
            {
                theme = $"New TokenFlex feature: '{feature}' mapped";
                description = $"Unknown feature, failed to map feature '{feature}'. Please access the Token Flex panel & assigned it manually.";
                alertSeverity = AlertSeverity.Warning;
            }
            else
            {
                // Checks Features.Count after AddNewFeatureToFamily has run. So the "new family"
                // wording depends on whether the repository call added the feature to this
                // in-memory collection. NewFamiliesInUse keeps the wording from repeating for the
                // same name.
                if (family.Features.Count == 0 && !NewFamiliesInUse.Contains(family.FamilyName))
                {
                    theme = $"Token Flex, new  Product Family: '{family.FamilyName}' was added";
                    description = $"A new product family was added, the feature '{feature}' was mapped to product family '{family.FamilyName}'. To approve the mapping, please access the Token Flex panel.";
                    alertSeverity = AlertSeverity.Notice;
                    NewFamiliesInUse.Add(family.FamilyName);
                }
                else
                {
                    theme = $"New TokenFlex feature: '{feature}' mapped";
                    description = $"A new product family was added, the feature '{feature}' was mapped to product family '{family.FamilyName}'. To approve the mapping, please access the Token Flex panel.";
                    alertSeverity = AlertSeverity.Notice;
                }
            }
            await ConsoleAlertHelper.AddConsoleAlertAsync(session, null, theme, description, alertSeverity, alertSource, false, CustomerName).ConfigureAwait(false);
        }

        /// <summary>
        /// Entry point for both certificate flows. It stops early if TokenFlex is not licensed or
        /// the dictionary is null or empty. Otherwise, for each vendor key, it calls InitStructure
        /// and then the per-vendor wrapper with a new TokenFlexRepository.
        /// </summary>
        private async Task BuildActualFamilies(Dictionary<string, List<string>> licenseListByVendor, bool alertOnChanges)
        {
            if (!BravaTiaLicensingManager.Instance(CustomerName).IsTokenFlexLicensed)
            {
                Logger.Error(RequestProcessor.TOKENFLEX_NOT_LICENSED_TEXT);
                return;
            }

            if (licenseListByVendor.IsNullOrEmpty())
            {
                Logger.Info("No features sent. TokenFlex families will not be computed");
                return;
            }

            var repository = new TFlexFamilyRepository(CustomerName);

            foreach (var vendorName in licenseListByVendor.Keys)
            {
                Logger.InfoFormat("Building TokenFlex families for vendor: {0}", vendorName);
                await repository.InitStructure(vendorName, false).ConfigureAwait(false);

                // Each vendor gets its own session through the wrapper, so a failure in one vendor
                // rolls back only that vendor's mappings.
                await BuildActualFamilies(licenseListByVendor[vendorName], vendorName, new TokenFlexRepository(CustomerName), alertOnChanges).ConfigureAwait(false);

            }
        }
        #endregion

        #region public Methods

        /// <summary>
        /// This method is usually called once a vendor is marked for initialization
        /// It will rebuild the actual families of the vendor (according to latest set of licenses)
        /// </summary>
        /// <param name="vendorName">Vendor name</param>
        /// <returns></returns>
        public async Task RebuildActualFamiliesForVendor(string vendorName)
        {
            // Same licensing gate as the other entry points. When it fails, neither InitStructure
            // nor the family mapping runs.
            if (!BravaTiaLicensingManager.Instance(CustomerName).IsTokenFlexLicensed)
            {
                Logger.Error(RequestProcessor.TOKENFLEX_NOT_LICENSED_TEXT);
                return;
            }

            var repository = new TFlexFamilyRepository(CustomerName);
            // Passes true to InitStructure, while the certificate flow passes false. After that it
            // maps every active token-enabled feature of the vendor, not only new ones.
            await repository.InitStructure(vendorName, true).ConfigureAwait(false);

            var licenseRepository = new LicenseRepository(CustomerName);
            var licenseList = await licenseRepository.GetActiveFeatureNamesPerVendorWithTokenEnabled(vendorName);

            // Alerts are off for a rebuild, so re-mapping a vendor's full feature set never floods
            // the console.
            await BuildActualFamilies(licenseList, vendorName, new TokenFlexRepository(CustomerName), false).ConfigureAwait(false);
        }

        /// <summary>
        /// This method will build actual families of newly added (offline license certificate)
        /// </summary>
        /// <param name="configServer">Restricted to the Config Server that has been preoccupied with adding new licenses (offline license certificate)</param>
        /// <returns></returns>
        public async Task BuildActualFamiliesForLicenseServer(LicenseServer configServer)
        {
            // The feature list comes from the given server only and is keyed by vendor. So only
            // vendors present on that server are rebuilt, and each of them goes through
            // InitStructure.
            Logger.InfoFormat("TokenFlex families for server: {0} [{1}]", configServer.ID, configServer.Description);
            var licenseRepository = new LicenseRepository(CustomerName);
            var licenseList = await licenseRepository.GetActiveFeatureNamesPerServer(configServer);
            await BuildActualFamilies(licenseList, true).ConfigureAwait(false); //alert on changes is true since this was an offline license certificate action
        }

        /// <summary>
        /// This method will build actual families of newly added features (online license certificate)
        /// </summary>
        /// <param name="newlyAddedLicenses">Restricted to the certificate licenses</param>
        /// <returns></returns>
        public async Task BuildActualFamiliesForNewFeatures(List<License> newlyAddedLicenses)
        {
            // Guarding here prevents GroupBy on a null list. An empty list would also give an
            // empty dictionary, which the overload below would reject anyway.
            if (newlyAddedLicenses.IsNullOrEmpty())
            {
                Logger.Info("No features sent. TokenFlex families will not be computed");
                return;
            }

            // Groups license names by vendor. For example, licenses (A,f1), (A,f2) and (B,f3)
            // become A:[f1,f2] and B:[f3]. Duplicate names inside a vendor are removed later by
            // Distinct.
            var licenseListByVendor = newlyAddedLicenses.GroupBy(f => f.Vendor).ToDictionary(g => g.Key, g => g.Select(gr => gr.Name).ToList());
            await BuildActualFamilies(licenseListByVendor, true).ConfigureAwait(false); //alert on changes is true since this was an online license certificate action

        }

        #endregion

        #region Nightly jobs and computations
        /// <summary>
        /// Nightly process locates the last date of token flex usage per each vendor (out of the initialized vendors), and computes TF-Family usage from last available
        /// computation date to two days ago (to allow session file manager to complete upload and processing)
        /// </summary>
        /// <returns></returns>
        public async Task Nightly()
        {
            // The license check happens before the try block, so an unlicensed customer logs one
            // error and computes nothing.
            if (!BravaTiaLicensingManager.Instance(CustomerName).IsTokenFlexLicensed)
            {
                Logger.Error(RequestProcessor.TOKENFLEX_NOT_LICENSED_TEXT);
                return;
            }

            try
            {
                Logger.Info($"TokenFlex Nightly - Start");

                var tFlexRepo = new TokenFlexRepository(CustomerName);

                var vendors = await tFlexRepo.GetInitializedVendors();
                if (vendors.IsNullOrEmpty())
                {
                    Logger.Error("No TokenFlex initialized vendors. Ignoring");
                    return;
                }


                // DateTime.Today is local midnight, so the last computed day is two calendar days
                // before the server's local date.
                var twoDaysAgo = DateTime.Today.AddDays(-2);

                foreach (var vendor in vendors)
                {
                    // If a vendor has no successful computation yet, LastInitDate must have a
                    // value. Otherwise .Value throws, the catch below logs it, and no later vendor
                    // is processed.
                    var startingFrom = vendor.RecentSuccessfulComputationDateUTC ?? vendor.LastInitDate.Value;
                    // Takes the earlier of the two dates, so the last successful day is computed
                    // again. For example, with today the 10th and the last success on the 5th, the
                    // days 5, 6, 7 and 8 are computed. With the last success on the 9th, only the
                    // 8th is computed.
                    var computationStartDate = startingFrom < twoDaysAgo ? startingFrom : twoDaysAgo;
                    Logger.InfoFormat("General Info - Vendor: [{0}] RecentSuccessfulComputationDateUTC: {1}, LastInitDate: {2}, twoDaysAgo: {3}", vendor.Vendor, vendor.RecentSuccessfulComputationDateUTC?.ToString("G") ?? "NULL", vendor.LastInitDate.Value, twoDaysAgo);
                    Logger.InfoFormat("Computation date range: {0}-{1}", computationStartDate, twoDaysAgo);

                    // Days run in ascending order because each day reads the previous day's
                    // records as its reference values. An exception on one day ends the nightly
                    // for all remaining days and vendors.
                    var date = computationStartDate;
                    while (date <= twoDaysAgo)
                    {
                        await BuildTokensStatisticsForOneDay(date, vendor);
                        await Task.Delay(1000);
                        date = date.AddDays(1);
                    }
                }


                Logger.Info($"TokenFlex Nightly - End");

            }
            catch (Exception e)
            {
                Logger.Error("Error executing nightly process of TokenFlex computations", e);
            }
        }


        /// <summary>
        /// Computes one vendor's usage for one date inside a single transaction. It deletes that
        /// date's existing usage, then goes through the token servers in order of UTC offset. For
        /// each server it takes sessions within that server's local day, maps them to families, and
        /// writes a per-server record and a user+family daily total for every user+family that
        /// qualifies. It finally records the vendor's computation date and commits.
        /// </summary>
        public async Task BuildTokensStatisticsForOneDay(DateTime dateOfStatistics, TFlexVendor vendor)
        {
            Logger.InfoFormat("*** Starting one day TokeFlex Statistics computation for vendor: {0}, date: {1}", vendor.Vendor, dateOfStatistics);

            if (!BravaTiaLicensingManager.Instance(CustomerName).IsTokenFlexLicensed)
            {
                Logger.Error(RequestProcessor.TOKENFLEX_NOT_LICENSED_TEXT);
                return;
            }

            var licenseServerRepository = new LicenseServerRepository(CustomerName, null);
            var tflexServers = await licenseServerRepository.GetTokenServers();
            if (tflexServers.IsNullOrEmpty())
            {
                Logger.Info("No TokenFlex enabled license server. Ignoring");
                return;
            }
            // Servers are ordered by their UTC offset on this date, including daylight saving
            // time. The first server to produce a user+family total for the day creates that
            // total, and later servers add to it.
            tflexServers = tflexServers.OrderBy(s => s.TimeZone.GetUtcOffset(dateOfStatistics.Date)).ToList();


            if (!AllEnabledServersHaveData(tflexServers, dateOfStatistics))
            {
                Logger.InfoFormat("Not all TokenFlex enabled servers finished processing the date of required calculation [{0}]. Ignoring", dateOfStatistics);
            }

            var tflexUsageRepository = new TFlexUsageRepository(CustomerName);
            var referenceRecords = await tflexUsageRepository.GetReferenceRecords(dateOfStatistics.AddDays(-1)); // (user, family) --> (weight, propagating session) on day prior for initial values
            // Keys are (user, family) pairs. Entries are loaded from the previous day and are
            // replaced during this run when a new daily total is created. This lets servers
            // handled later see totals written by earlier ones.
            var referenceUsageRecordsDictionary = referenceRecords.ToDictionary(ru => new TokenFlexUserFamily { UserID = ru.User.ID.Value, Family = ru.Family }, ru => ru);

            var hsRepository = new LicenseInUseRepository(CustomerName);
            // Read from the customer configuration, with Sunday as the default. It is passed to
            // every TFlexUsage this method creates.
            var firstDayOfWeek = CustomerMapper.Map[CustomerName].Config.GetEnum("first_day_of_week", DayOfWeek.Sunday);

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // The check covers the date only, but the delete is limited to this vendor.
                    // Recomputing a day therefore replaces this vendor's rows and leaves other
                    // vendors' rows alone.
                    if (await tflexUsageRepository.UsageExistsForDate(dateOfStatistics, session)) //lets delete older stats for same day
                    {
                        var rowsDeleted = await tflexUsageRepository.DeleteTokenUsage(dateOfStatistics, vendor.Vendor, session);
                        Logger.InfoFormat("Tokens usage already exists for: {0}. Deleted {1} usage records", dateOfStatistics, rowsDeleted);
                    }

                    var familyRepository = new TFlexFamilyRepository(CustomerName);
                    foreach (var server in tflexServers)
                    {
                        Logger.InfoFormat("Analyzing tokens usage for {0} on license server: {1} on time zone: {2}", dateOfStatistics.Date, server.Name, server.TimeZone.DisplayName);
                        // The day is bounded in each server's own time zone. For example, a server
                        // at UTC+2 covers the previous day from 22:00 UTC to about 22:00 UTC on
                        // the date itself.
                        var utcStartOfDay = TimeZoneInfo.ConvertTimeToUtc(dateOfStatistics.DayStart(), server.TimeZone);
                        var utcEndOfDay = TimeZoneInfo.ConvertTimeToUtc(dateOfStatistics.DayEnd(), server.TimeZone);

                        // Only families valid within this server's UTC window are used, so the
                        // same date can map features differently for servers in different time
                        // zones.
                        var families = await familyRepository.GetFamiliesPerDateRange(session, vendor.Vendor, utcStartOfDay, utcEndOfDay);
                        if (families.IsNullOrEmpty())
                        {
                            Logger.InfoFormat("No features mapped for vendor: {0} on {1} [time zone of server: {2}] . Ignoring", vendor.Vendor, dateOfStatistics.Date, server.Name);
                            continue;
                        }

                        // Example: if feature X belongs to family A (DateFrom 1 Jan) and family B
                        // (DateFrom 1 Mar), sorting by DateFrom descending puts B first, and X
                        // maps to B.
                        var familyFeaturesDictionary = families.SelectMany(f => f.Features, (f, ff) => new
                        {
                            family = f,
                            familyFeature = ff
                        }).Select(l =>
                                new
                                {
                                    FeatureName = l.familyFeature.FeatureName,
                                    StartDate = l.family.DateFrom,
                                    Family = l.family
                                }).OrderBy(l => l.FeatureName).ThenByDescending(l => l.StartDate).GroupBy(l => l.FeatureName).Select(g => g.First()).ToList().ToDictionary(l => l.FeatureName, l => l.Family);
                        //Since there could be more than one family with the same feature (due to changing vendor date ranges in tree), per each such feature the latest one is preferrable, that's why we get this group by structure

                        var daysSessions = await hsRepository.GetSessionsForTFlexComputation(utcStartOfDay, utcEndOfDay, server.ID, vendor.Vendor, session);
                        // Sessions whose feature has no family, or maps to the unassigned family,
                        // are dropped here and never produce usage.
                        var groupedSessions = MapSessionsToFamiliesAndGroup(daysSessions, familyFeaturesDictionary);

                        foreach (var group in groupedSessions)
                        {
                            Logger.InfoFormat("Computing UserID: {0} Family: {1}", group.Key.UserID, group.Key.Family.FamilyName);
                            // The reference is either yesterday's daily total or a total written
                            // earlier today by another server. Its EffectiveTime marks where
                            // already-charged time ends. With no reference, counting starts at
                            // this server's start of day.
                            var referenceRecord = referenceUsageRecordsDictionary.ContainsKey(group.Key) ? referenceUsageRecordsDictionary[group.Key] : null;
                            var referenceDate = referenceRecord?.EffectiveTime ?? utcStartOfDay;
                            var userFamilySessions = group.ToList();

                            // A session qualifies if its clipped span is longer than the vendor's
                            // GraceTime in seconds. The span starts at the later of its start and
                            // the reference time, and ends at the earlier of its end and the end
                            // of day; an open session ends at the end of day. Example: grace 300,
                            // reference 00:00, session 08:00–08:30 gives 1800 s, which qualifies.
                            // If the reference is 09:00, the span is negative and the session does
                            // not count.
                            var incriminatingSessions = userFamilySessions.Where(gs =>
                                    (((gs.EndTimeUTC.HasValue ? (gs.EndTimeUTC.Value > utcEndOfDay ? utcEndOfDay : gs.EndTimeUTC) : utcEndOfDay) - (gs.StartTimeUTC > referenceDate ? gs.StartTimeUTC : referenceDate)).Value.TotalSeconds > vendor.GraceTime));

                            var incriminatingSession = incriminatingSessions.FirstOrDefault();
                            if (incriminatingSession != null)
                            {

                                //Compute duration of all sessions for statistics
                                var totaldUsageDurationPerServer = userFamilySessions.Where(gs => gs.SessionDurationWithinFilter.TotalSeconds > vendor.GraceTime).Sum(gs => gs.SessionDurationWithinFilter.TotalSeconds); //sessions not longer than the vendor grace time are regarded as false starts and are not recorded as usage
                                // Unlike the total above, this sums only the sessions that passed
                                // the reference-time test. It is what gets added to the daily
                                // user+family total.
                                var serverDurationPortion = incriminatingSessions.Sum(rs => rs.SessionDurationWithinFilter.TotalSeconds);

                                Logger.InfoFormat("Found session id: {0} [feature: {1}, user:{2}] that belongs to family: [{3}]", incriminatingSession.SessionID, incriminatingSession.Feature, incriminatingSession.UserID, incriminatingSession.Family.FamilyName);

                                //Assign weight and insert Tokens statistics
                                var doubleChargeSuspectInfo = await DoubleChargeSuspected(session, incriminatingSessions, dateOfStatistics, utcStartOfDay, utcEndOfDay.AddDays(-1), server.TimeZone, group.Key.UserID, group.Key.Family, vendor.GraceTime);


                                // Written for each server where the user+family has a qualifying
                                // session. Its weight is always 1, and it records the first
                                // qualifying session and feature. EffectiveTime is set to this
                                // server's end of day.
                                var usageRecordDay = new TFlexUsage(firstDayOfWeek)
                                {
                                    Server = new LicenseServer { ID = server.ID },
                                    Family = group.Key.Family,
                                    User = new User { ID = incriminatingSession.UserID },
                                    EffectiveFeature = incriminatingSession.Feature,
                                    EffectiveSession = new LicenseInUseHS { ID = incriminatingSession.SessionID },
                                    EffectiveTime = utcEndOfDay,
                                    TokensWeight = 1,
                                    UsageDate = dateOfStatistics.Date,
                                    TotalSessionsDurationInSeconds = Convert.ToInt32(totaldUsageDurationPerServer),
                                    DoubleChargeSuspect = doubleChargeSuspectInfo.Item1.AsChar(),
                                    FirstDoubleChargeSession = doubleChargeSuspectInfo.Item2,
                                    SecondDoubleChargeSession = doubleChargeSuspectInfo.Item3
                                };
                                await tflexUsageRepository.Add(usageRecordDay, session);


                                // A reference carrying today's date was created by an earlier
                                // server in this run. In that case its weight and duration grow
                                // instead of inserting a second total. Yesterday's reference, or
                                // no reference at all, leads to a new total with no server.
                                if (referenceRecord != null && referenceRecord.UsageDate == dateOfStatistics.Date)
                                {
                                    referenceRecord.TokensWeight++;
                                    referenceRecord.TotalSessionsDurationInSeconds += Convert.ToInt32(serverDurationPortion);
                                }
                                else // insert new combination of userID+family
                                {
                                    var totalUsage = new TFlexUsage(firstDayOfWeek)
                                    {
                                        Server = null,
                                        Family = group.Key.Family,
                                        User = new User { ID = incriminatingSession.UserID },
                                        EffectiveFeature = null,
                                        EffectiveSession = null,
                                        EffectiveTime = utcEndOfDay,
                                        TokensWeight = 1,
                                        UsageDate = dateOfStatistics.Date,
                                        TotalSessionsDurationInSeconds = Convert.ToInt32(serverDurationPortion),
                                    };
                                    await tflexUsageRepository.Add(totalUsage, session);
                                    // Replacing the dictionary entry makes later servers use this
                                    // total, and its EffectiveTime, as their reference for this
                                    // user+family.
                                    referenceUsageRecordsDictionary[group.Key] = totalUsage;

                                }
                            }
                        }
                    }

                    var tokenFlexRepository = new TokenFlexRepository(CustomerName);
                    // Runs in the same transaction as the usage rows, so the date moves forward
                    // only if the whole day's data commits together.
                    await tokenFlexRepository.UpdateVendorComputationDate(vendor, dateOfStatistics, session);

                    transaction.Commit();
                    Logger.InfoFormat("*** Finished one day TokeFlex Statistics computation for vendor: {0}, date: {1}", vendor.Vendor, dateOfStatistics);

                }
            }


        }

        /// <summary>
        /// Returns (suspect, first session, second session) for the qualifying sessions of one
        /// user+family. The input must not be empty, because First() is used. A session that
        /// started before the day's UTC start is a suspect on its own. Otherwise, an earliest start
        /// before the configured local hour triggers a search for an earlier session within the
        /// configured number of hours.
        /// </summary>
        public async Task<(bool, LicenseInUseHS, LicenseInUseHS)> DoubleChargeSuspected(ISession session, IEnumerable<SessionForTFlexComputations> userFamilySessions, DateTime dateOfStatistics, DateTime utcStartOfDay, DateTime utcEndOfDay, TimeZoneInfo serverTimeZone, int userID, TFlexFamily family, int minSessionDurationSeconds)
        {
            var result = false;
            LicenseInUseHS firstSession = null;
            LicenseInUseHS secondSession = null;

            var doubleChargeThreshold = CustomerMapper.Map[CustomerName].Config.GetInt("token_flex_early_session_time", 6); // sessions that start before 6 in the morning are considered double charge suspect and will be investigated for earlier sessions in prior day

            var earliestSessionInTheChargeDay = userFamilySessions.OrderBy(s => s.StartTimeUTC).First();
            var startTimeServ = TimeZoneInfo.ConvertTimeFromUtc(earliestSessionInTheChargeDay.StartTimeUTC, serverTimeZone);
            Logger.InfoFormat("Earliest session in: {0} started in: {1} UTC, server time: {2}", dateOfStatistics, earliestSessionInTheChargeDay.StartTimeUTC, startTimeServ);

            // A session that carried over from before the server's local midnight counts as
            // already charged on the previous day. Only that session is returned, and the second
            // slot stays null.
            if (earliestSessionInTheChargeDay.StartTimeUTC < utcStartOfDay)
            {
                result = true;
                firstSession = new LicenseInUseHS() { ID = earliestSessionInTheChargeDay.SessionID };
                Logger.InfoFormat("User: {0} has a session starting before date of statistics {1} for family: {2}, vendor: {3}. [Session ID: {4}, Start time: {5}]", userID, dateOfStatistics.Date, family.FamilyName, family.Vendor, earliestSessionInTheChargeDay.SessionID,
                    earliestSessionInTheChargeDay.StartTimeUTC);
            }
            else if (startTimeServ.Hour < doubleChargeThreshold)
            {
                Logger.InfoFormat("User: {0} at: {1} has a session starting before: {2} for family: {3}, vendor: {4}. Looking for late night sessions yesterday. [Session ID: {5}, Start time: {6}]", userID, dateOfStatistics.Date, doubleChargeThreshold, family.FamilyName, family.Vendor, earliestSessionInTheChargeDay.SessionID, earliestSessionInTheChargeDay.StartTimeUTC);

                var intervalBetweenDoubleChargeSuspects = CustomerMapper.Map[CustomerName].Config.GetInt("token_flex_double_charge_suspect_sessions_dist", 10); // sessions that usually cause for double charge suspicion are far from each other for 10 hours a day. We look for session no longer than 10 hours before the main session

                // Example: earliest start 05:30 server time at UTC+2 is 03:30 UTC. With the
                // default of 10 hours, the search starts at 17:30 UTC the day before.
                var utcStartDoubleCheck = earliestSessionInTheChargeDay.StartTimeUTC.AddHours(-intervalBetweenDoubleChargeSuspects);
                var sessionRepository = new LicenseInUseRepository(CustomerName);
                var potentialLiquidatingSession = await sessionRepository.FindSessionsForSuspectedDoubleChargeUser(session, userID, family, utcStartDoubleCheck, utcEndOfDay, minSessionDurationSeconds);
                // When an earlier session is found, it becomes the first session and today's
                // earliest session the second, in chronological order.
                if (potentialLiquidatingSession != null)
                {
                    result = true;
                    firstSession = potentialLiquidatingSession;
                    secondSession = new LicenseInUseHS() { ID = earliestSessionInTheChargeDay.SessionID };
                    Logger.InfoFormat("Found earlier sessions within interval of: {0} hours.", intervalBetweenDoubleChargeSuspects);
                }
            }

            return (result, firstSession, secondSession);
        }

        /// <summary>
        /// Disabled servers are ignored. An enabled server is missing data if it has never queried
        /// successfully, or if its last successful query is at or before the end of that date in
        /// its own time zone converted to UTC. Example: at UTC+2, a query at 21:00 UTC does not
        /// cover a day ending at about 22:00 UTC.
        /// </summary>
        public bool AllEnabledServersHaveData(IList<TokenFlexLicenseServer> tflexServers, DateTime dateOfStatistics)
        {
            var res = tflexServers.Where(s => s.Enabled).Any(s => s.RecentSuccessfulQueryDateUTC == null || s.RecentSuccessfulQueryDateUTC.Value <= TimeZoneInfo.ConvertTimeToUtc(dateOfStatistics.DayEnd(), s.TimeZone));
            return !res;
        }

        /// <summary>
        /// Goes over an array of <seealso cref="SessionForTFlexComputations"/> and computes usage families for each of them/
        /// Than, groups by user and token family.
        /// </summary>
        /// <param name="daysSessions">All sessions relevant to TokenFlex computations</param>
        /// <param name="familyFeaturesDictionary">Key is actual feature name, value is the actual family mapped on configuration</param>
        public IEnumerable<IGrouping<TokenFlexUserFamily, SessionForTFlexComputations>> MapSessionsToFamiliesAndGroup(IList<SessionForTFlexComputations> daysSessions, Dictionary<string, TFlexFamily> familyFeaturesDictionary)
        {
            //mapping sessions to families
            daysSessions.Select(s => s.Family = familyFeaturesDictionary.ContainsKey(s.Feature) ? familyFeaturesDictionary[s.Feature] : null).ToList();

            //Remove sessions that are unassigned
            daysSessions = daysSessions.Except(daysSessions.Where(s => s.Family == null || s.Family.IsUnassigned == '1')).ToList();

            // Assigns each session's Family in place, with ToList forcing the Select to run, and
            // removes sessions with no family or the unassigned family. It then groups by user and
            // family with TokenFlexUserFamilyComparer. The assignment changes the caller's session
            // objects, but the filtering only affects the list returned here.
            return daysSessions.GroupBy(s => new TokenFlexUserFamily { UserID = s.UserID, Family = s.Family }, new TokenFlexUserFamilyComparer());
        }

        #endregion
    }
}
