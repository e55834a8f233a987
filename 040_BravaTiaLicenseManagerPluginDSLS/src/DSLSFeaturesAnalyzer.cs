/*
 * Works out which culture the license usage output formats its dates in.
 * ReadFeaturesFromLicenseUsagePart turns the usage text into feature records with a regular
 * expression and drops duplicates. CompareFeaturesInInfoAndUsage then pairs each record with the
 * info feature sharing its name, version, license model and customer ID. It parses the record's
 * expiry string under every installed culture and compares the result with that feature's
 * procurement expiry dates. A certain match ends the search at once; otherwise the culture found
 * most often among uncertain matches wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SeltaNo.Shared;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DSLSFeaturesAnalyzer
    {
        /// <summary>
        /// Returns null when either list is null or empty, or when no usage feature yields any
        /// culture at all.
        /// </summary>
        public CultureInfo CompareFeaturesInInfoAndUsage(List<DSLSFeatureInUsage> usageFeatures,
            List<DslsFeature> infoFeatures, TimeZoneInfo timeZone)
        {
            if (usageFeatures.IsNullOrEmpty() || infoFeatures.IsNullOrEmpty())
            {
                return null;
            }

            CultureInfo winningProvider = null;
            List<CultureInfo> providersCandidates = new List<CultureInfo>();
            foreach (var usageFeature in usageFeatures)
            {
                // Versions match when equal, both null included, or when the info version is fixed
                // and is a prefix of the usage version. SingleOrDefault throws if more than one
                // info feature fits the key. With none, associatedFeature is null and
                // CompareExpirationDates yields no culture.
                var associatedFeature = infoFeatures.Where(@if =>
                    {
                        if (@if.FeatureName == usageFeature.FeatureName)
                        {
                            if (@if.Version == usageFeature.Version || @if.Version != null &&
                                usageFeature.Version != null && @if.VersionIsFixed &&
                                usageFeature.Version.StartsWith(@if.Version))
                            {
                                if (@if.license_model == usageFeature.FeatureType)
                                {
                                    return @if.CustomerID == usageFeature.CustomerID;
                                }
                            }
                        }

                        return false;
                    })
                    .SingleOrDefault();

                var result = CompareExpirationDates(usageFeature, associatedFeature, timeZone);
                if (result.IsCertain)
                {
                    PluginLogger.Instance()
                        .InfoFormat("Found 100% fit provider: {0}", result.Culture.EnglishName);
                    winningProvider = result.Culture;
                    // The first certain culture wins outright; the remaining usage features are
                    // not checked.
                    break;
                }

                if (result.Culture == null)
                {
                    PluginLogger.Instance().InfoFormat(
                        "Couldn't find ANY provider for: [{0}]. Search Continues", usageFeature.ExpirationDate);
                }
                else
                {
                    PluginLogger.Instance().InfoFormat(
                        "Found not certain provider: {0} for: [{1}]. Search Continues", result.Culture.EnglishName, usageFeature.ExpirationDate);
                    providersCandidates.Add(result.Culture);
                }
            }

            if (winningProvider == null)
            {
                PluginLogger.Instance()
                    .InfoFormat($"Can't be sure 100% percent. Will run a statistical match");
                if (!providersCandidates.IsNullOrEmpty())
                {
                    // Counts how often each uncertain culture was found and takes the most
                    // frequent: candidates [fr-FR, en-US, fr-FR] give fr-FR with 2 of 3. GroupBy
                    // keeps first-seen order and OrderByDescending is stable, so on a tie the
                    // culture added first wins.
                    var winner = providersCandidates
                        .GroupBy(cci => cci)
                        .Select(group => new
                        {
                            ci = group.Key,
                            count = group.Count()
                        })
                        .OrderByDescending(g => g.count)
                        .Take(1).Single();
                    PluginLogger.Instance().InfoFormat("Winner provider is {0}, with {1} matches out of {2}",
                        winner.ci.EnglishName, winner.count, providersCandidates.Count);
                    winningProvider = winner.ci;
                }
                else
                {
                    PluginLogger.Instance().Error("Can't Locate Provider At ALL");
                }
            }

            return winningProvider;
        }

        /// <summary>
        /// Tries only procurements whose quantity equals the usage count, stopping at the first
        /// certain match. Otherwise it returns the result of the last procurement tried, so an
        /// earlier uncertain culture can be replaced by a null one.
        /// </summary>
        private (CultureInfo Culture, bool IsCertain) CompareExpirationDates(DSLSFeatureInUsage usageFeature,
            DslsFeature infoFeature, TimeZoneInfo timeZone)
        {
            var result = ((CultureInfo) null, IsCertain: false);
            // A missing info feature or procurement list gives no culture and no certainty.
            if (infoFeature?.Procurements == null)
            {
                return result;
            }

            foreach (var infoExpiration in infoFeature.Procurements
                .Where(p => p.Quantity == usageFeature.Count)
                .ToList())
            {
                result = FindProvider(infoExpiration.ExpirationDate, usageFeature.ExpirationDate, timeZone);
                if (result.IsCertain)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the usage string under each installed Win32 culture and compares each successful
        /// parse, converted to UTC, with the info expiry. If no match is certain, the last matching
        /// culture is returned with IsCertain false.
        /// </summary>
        public (CultureInfo Culture, bool IsCertain) FindProvider(DateTime featureInfoExpiration,
            string featureUsageExpirationString, TimeZoneInfo timeZone)
        {
            CultureInfo selectedProvider = null;
            bool isCertain = false;
            PluginLogger.Instance().InfoFormat(
                "Looking for provider to match utc date: {0} with string: {1} [timezone: {2}]",
                featureInfoExpiration, featureUsageExpirationString, timeZone.DisplayName);
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures))
            {
                DateTime parsedDate;
                if (DateTime.TryParse(featureUsageExpirationString.Trim(), culture,
                    DateTimeStyles.AllowWhiteSpaces, out parsedDate))
                {
                    // The parsed value is read as wall-clock time in timeZone: 2017-05-05 00:00 in
                    // a UTC+2 zone becomes 2017-05-04 22:00 UTC before the comparison.
                    var parsedDateUtcTime = TimeZoneInfo.ConvertTimeToUtc(parsedDate, timeZone);
                    // DateTime equality compares ticks only and ignores Kind, so the info expiry
                    // must already hold a UTC value.
                    if (featureInfoExpiration.Equals(parsedDateUtcTime))
                    {
                        selectedProvider = culture;
                        // With 2017-05-05, day 5 equals month 5, so a culture that swaps them
                        // reads the same date and the match stays uncertain. With 2017-05-12, day
                        // 12, month 5 and short year 17 all differ, so the match is certain.
                        var shortYear = parsedDate.Year % 100;
                        // Guard against no certain match: when day, month and short year
                        // are not all distinct, the date could be read in more than one order.
                        if (!parsedDate.Day.Equals(parsedDate.Month) &&
                            !parsedDate.Day.Equals(shortYear) &&
                            !parsedDate.Month.Equals(shortYear)
                        )
                        {
                            isCertain = true;
                            break;
                        }
                    }
                }
            }

            PluginLogger.Instance()
                .InfoFormat("located provider: {0}. Certain: {1}", selectedProvider?.EnglishName, isCertain);

            return (selectedProvider, isCertain);
        }

        /// <summary>
        /// Returns an empty list rather than null when no line matches, since ReadFeatures always
        /// builds a list.
        /// </summary>
        public List<DSLSFeatureInUsage> ReadFeaturesFromLicenseUsagePart(string licenseUsageSection)
        {
            var featuresFound = ReadFeatures(licenseUsageSection);
            if (featuresFound.IsNullOrEmpty())
            {
                PluginLogger.Instance()
                    .Info("Could not find any feature in usage output. Probably an old version (pre 6.216)");
            }
            else
            {
                PluginLogger.Instance().DebugFormat(
                    "{0} features found. Grouping by expiration date (trying to minimize number of repeated tests in case of failure)",
                    featuresFound.Count());

                // Keeps the first feature of each distinct expiry string and matching key. Features
                // sharing both would all produce the same culture test.
                featuresFound = featuresFound
                    .GroupBy(f => new { f.ExpirationDate, f.FeatureName, f.Version, f.FeatureType, f.CustomerID, f.Count },
                        (key, g) => g.First())
                    .ToList();

                PluginLogger.Instance()
                    .DebugFormat("Number of features reduced to: {0}", featuresFound.Count());
            }

            return featuresFound;
        }

        public List<DSLSFeatureInUsage> ReadFeatures(string licenseUsageSection)
        {
            // A null section throws here. Splitting on '\n' alone leaves any '\r' at each line's
            // end, and the regex still matches because it is not anchored at the end.
            var featuresLines = licenseUsageSection.Split(new char[] {'\n'});
            List<DSLSFeatureInUsage> result = new List<DSLSFeatureInUsage>();
            foreach (var featureLine in featuresLines)
            {
                var featureRead = ReadFeatureLine(featureLine);
                if (featureRead != null)
                {
                    PluginLogger.Instance().InfoFormat("Feature: {0}", featureRead);
                    result.Add(featureRead);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for lines that don't match or whose numbers fail to convert; the error is
        /// logged, not thrown.
        /// </summary>
        public DSLSFeatureInUsage ReadFeatureLine(string featureLine)
        {
            DSLSFeatureInUsage result = null;
            try
            {
                var match = _featureRegex.Match(featureLine);
                if (match.Success)
                {
                    result = ReadFeature(match);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error($"Error reading line: {featureLine}", ex);
            }

            return result;
        }

        /// <summary>
        /// Each analyzer builds its own Regex from the static pattern, which is already set because
        /// static initializers run before any instance is created.
        /// </summary>
        private Regex _featureRegex = new Regex(_featureLineInUsagePartFormat);

        /// <summary>
        /// The two date groups use greedy .+ up to the next keyword, so they take in any zone tag
        /// and tabs, and ReadFeature trims them. The feature name is the first run of non-space
        /// characters.
        /// </summary>
        private static readonly string _featureLineInUsagePartFormat =
            // i.e.
            // cd_co_s maxReleaseNumber:	0 maxReleaseDate:	2017-05-05 00:00:00 [Europe/Paris] expirationDate:	2017-05-05 00:00:00 [Europe/Paris] type:	FLOATING count:	1 inuse:	0 customerId:	2112
            // NukeXWVLFloating maxReleaseNumber:	12 maxReleaseDate:	2016-04-03 00:00:00	expirationDate:	2016-07-02 00:00:00 type:	FLOATING	count:	2 inuse:	0	customerId:	2216
            @"\s*(?<feature_name>[\S]+)\s*" +
            @"maxReleaseNumber:\s*(?<max_release_no>\d+)\s*" +
            @"maxReleaseDate:\s*(?<max_release_date>.+)" +
            @"expirationDate:\s*(?<expiration_date>.+)" +
            @"type:\s*(?<type>\w+)\s*" +
            @"count:\s*(?<count>\d+)\s*" +
            @"inuse:\s*(?<inuse>\d+)\s*" +
            @"customerId:\s*(?<customer_id>\d+)";

        /// <summary>
        /// Numeric groups hold only digits, so Convert.ToInt32 can fail only on overflow, which
        /// ReadFeatureLine catches.
        /// </summary>
        private DSLSFeatureInUsage ReadFeature(Match match)
        {
            var featureNameAndVersion =
                DSLS.DSLSTools.GetFeatureAndVersion(match.Groups["feature_name"].Value);
            return new DSLSFeatureInUsage()
            {
                FeatureName = featureNameAndVersion.Item1,
                Version = featureNameAndVersion.Item2,
                FeatureType = match.Groups["type"].Value,
                MaxReleaseNumber = Convert.ToInt32(match.Groups["max_release_no"].Value),
                MaxReleaseDate = match.Groups["max_release_date"].Value.Trim(),
                ExpirationDate = match.Groups["expiration_date"].Value.Trim(),
                Count = Convert.ToInt32(match.Groups["count"].Value),
                Inuse = Convert.ToInt32(match.Groups["inuse"].Value),
                CustomerID = match.Groups["customer_id"].Value
            };
        }
    }
}
