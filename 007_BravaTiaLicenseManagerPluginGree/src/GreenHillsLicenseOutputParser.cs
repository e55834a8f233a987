/*
 * Parses the text output of the Green Hills license tool into a header and a list of licenses with
 * their sessions. Parse reads the first line as the header, then repeats until the stream ends:
 * one license line, followed by as many usage lines as it takes to reach that line's in-use count.
 * Each field is pulled out by its own compiled, case-insensitive regex, and a line that fails to
 * match or convert raises an exception. The nested types hold the results without public setters,
 * and the static helpers share the regexes declared at the end.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal sealed class GreenHillsLicenseOutputParser
    {
        /// <summary>
        /// Server identity from the first output line; IP is IPAddress.None when the line gives no
        /// address and the server name is not one.
        /// </summary>
        internal struct GreenHillsHeader
        {
            public GreenHillsHeader(string serverName, int port, IPAddress ip) : this()
            {
                if (ip == null)
                {
                    throw new ArgumentNullException("ip");
                }

                ServerName = serverName;
                Port = port;
                IP = ip;
            }

            public string ServerName { get; private set; }

            public int Port { get; private set; }

            public IPAddress IP { get; private set; }
        }

        internal sealed class License
        {
            /// <summary>
            /// A null usage list becomes an empty one, so LicensesInUse is never null for callers
            /// that count it.
            /// </summary>
            public License(string featureName, string productName, int quantity, DateTime? expirationDate,
                IList<LicenseUsage> licensesInUse = null)
            {
                if (featureName == null)
                {
                    throw new ArgumentNullException("featureName");
                }

                FeatureName = featureName;
                ProductName = productName;
                Quantity = quantity;
                ExpirationDate = expirationDate;
                LicensesInUse = licensesInUse ?? new List<LicenseUsage>();
            }

            public string FeatureName { get; private set; }

            public string ProductName { get; private set; }

            public int Quantity { get; private set; }

            public IList<LicenseUsage> LicensesInUse { get; private set; }

            public DateTime? ExpirationDate { get; private set; }
        }

        internal sealed class LicenseUsage
        {
            public LicenseUsage(string user, string workstation, IPAddress ip, TimeSpan duration)
            {
                if (user == null)
                {
                    throw new ArgumentNullException("user");
                }

                if (workstation == null)
                {
                    throw new ArgumentNullException("workstation");
                }

                if (ip == null)
                {
                    throw new ArgumentNullException("ip");
                }

                User = user;
                Workstation = workstation;
                IP = ip;
                Duration = duration;
            }

            public string User { get; private set; }

            public string Workstation { get; private set; }

            public IPAddress IP { get; private set; }

            public TimeSpan Duration { get; private set; }

            /// <summary>
            /// Used to list the parsed sessions in the count-mismatch warning.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} {1} {2} {3}", User, Workstation, IP, Duration);
            }
        }

        private readonly Logger Logger;

        public GreenHillsLicenseOutputParser(ILog log = null)
        {
            Logger = new Logger(log);
        }

        public Tuple<GreenHillsHeader, List<License>> Parse(StreamReader streamReader)
        {
            if (streamReader == null)
            {
                throw new ArgumentNullException("streamReader");
            }

            using (Logger.CreateTimeLogger("Parse GreenHills license output"))
            {
                // An empty stream is the only case that returns null; a stream with a header but
                // no license lines returns the header with an empty list.
                if (streamReader.EndOfStream)
                {
                    Logger.Debug("Stream is empty");
                    return null;
                }

                var items = new List<License>();

                var header = ParseHeader(streamReader);
                // Each pass consumes one license line plus its usage lines; a blank line anywhere
                // makes NextLine throw.
                while (!streamReader.EndOfStream)
                {
                    var license = ParseLicense(streamReader);
                    items.Add(license);
                }

                Logger.Debug("Parsed {0} items from {1}", items.Count, header.ServerName);

                return Tuple.Create(header, items);
            }
        }

        /// <summary>
        /// Consumes exactly one line, which is why AnalyzeNodeStatus can call it alone on the
        /// status output.
        /// </summary>
        public GreenHillsHeader ParseHeader(TextReader streamReader)
        {
            if (streamReader == null)
            {
                throw new ArgumentNullException("streamReader");
            }

            var headerString = NextLine(streamReader, "GreenHills header");
            var match = Header.Match(headerString);
            if (!match.Success)
            {
                var error = string.Format("Can't parser GreenHills header. Cause: Source string doesn't match header template\n" +
                    " Header string: {0}", headerString);
                Logger.Error(error);
                throw new ArgumentException(error);
            }

            var serverName = Extract(match, 1, "ServerName", item => item);
            // Group 1 is the server name and group 2 the port; the optional address inside the
            // parentheses is group 3, because .NET numbers the named ip group after all unnamed
            // ones.
            var port = Extract(match, 2, "Port", int.Parse);
            IPAddress ip;
            // Without an address in parentheses, the server name itself is tried as an address,
            // else IPAddress.None satisfies the header constructor's non-null rule.
            if (string.IsNullOrEmpty(match.Groups[3].Value))
            {
                if (!IPAddress.TryParse(serverName, out ip))
                {
                    ip = IPAddress.None;
                }
            }
            else
            {
                ip = Extract(match, 3, "IP", IPAddress.Parse);
            }

            Logger.Debug(string.Format("GreenHills header. ServerName: {0}, Port: {1}, IP: {2}", serverName, port, ip));

            return new GreenHillsHeader(serverName, port, ip);
        }

        private License ParseLicense(StreamReader streamReader)
        {
            if (streamReader == null)
            {
                throw new ArgumentNullException("streamReader");
            }

            // Each of the five fields is found by its own regex searched anywhere in the line; the
            // first match wins and a missing field throws.
            var licenseString = NextLine(streamReader, "GreenHills license");
            var featureName = Extract(FeatureName, licenseString, "FeatureName");
            var productName = Extract(ProductName, licenseString, "ProductName");
            var quantity = Extract(Quantity, licenseString, "Quantity", int.Parse);
            var expirationDateSeconds = Extract(ExpirationDates, licenseString, "Expirations dates", int.Parse);
            // Expiration is in Unix seconds and 0 or less means none; e.g. 3600 gives one hour
            // after the epoch, in UTC.
            DateTime? expirationDate = expirationDateSeconds <= 0
                                           ? (DateTime?) null
                                           : UnixEpochTime.AddSeconds(expirationDateSeconds);
            var licensesInUseCount = Extract(LicensesInUse, licenseString, "Number Of Licenses In Use", int.Parse);
            // ToList forces the lazy iterator, so the usage lines are read now, before the next
            // license line; with a count of zero no lines are read and the list stays null.
            var licenseUsages = licensesInUseCount > 0 ? ParseLicenseUsages(streamReader, licensesInUseCount, Logger).ToList() : null;

            // The parsed count can exceed the declared one, because a usage line may hold several
            // entries and all of them are kept.
            if (licenseUsages != null && licensesInUseCount != licenseUsages.Count)
            {
                Logger.Warn("Number of licenses in use is not equal usages count\n" +
                            " License:{0},\n Usages:\n{1}", licenseString, string.Join("\n", licenseUsages));
            }

            return new License(featureName, productName, quantity, expirationDate, licenseUsages);
        }

        /// <summary>
        /// Reads lines until at least licensesInUse entries are found; a line may carry one or more
        /// entries, each counted separately.
        /// </summary>
        private static IEnumerable<LicenseUsage> ParseLicenseUsages(StreamReader streamReader, int licensesInUse, Logger Logger)
        {
            if (streamReader == null)
            {
                throw new ArgumentNullException("streamReader");
            }

            int cntUsages = 0;
            while (licensesInUse > cntUsages)
            {
                var usageString = NextLine(streamReader, "GreenHills license usages");
                var matches = LicenseUsages.Matches(usageString);

                if (matches.Count == 0)
                {
                    var error = string.Format("Can't parser usage. Cause: Source string doesn't match usage template\n" +
                        " Usage string: {0}", usageString);

                    Logger.Error(error);
                    throw new ArgumentException(error);
                }

                for (int i = 0; i < matches.Count; ++i)
                {
                    var match = matches[i];
                    var user = Extract(match, 1, "License User", item => item);
                    var workstation = Extract(match, 2, "Workstation", item => item);
                    IPAddress ip;
                    // The IP is parsed from the workstation text in group 2, so a workstation
                    // written as a dotted address yields that address and a host name yields
                    // IPAddress.None.
                    if (!IPAddress.TryParse(match.Groups[2].Value, out ip))
                    {
                        ip = IPAddress.None;
                    }

                    var duration = ExtractDuration(Extract(match, 3, "Duration", item => item));
                    ++cntUsages;

                    yield return new LicenseUsage(user, workstation, ip, duration);
                }
            }
        }

        /// <summary>
        /// Sums each unit found anywhere in the text into total seconds, a missing unit counting as
        /// zero; e.g. "1d 2h 3m 4s" gives 86400 + 7200 + 180 + 4 = 93784 seconds.
        /// </summary>
        private static TimeSpan ExtractDuration(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            Func<Regex, int> getDurationValue = regex =>
            {
                var match = regex.Match(value);
                if (!match.Success)
                {
                    return 0;
                }

                return int.Parse(match.Groups[1].Value);
            };

            var days = getDurationValue(DurationDays) * 24 * 3600;
            var hours = getDurationValue(DurationHours) * 3600;
            var minutes = getDurationValue(DurationMinutes) * 60;
            var seconds = getDurationValue(DurationSeconds);
            var milliseconds = days + hours + minutes + seconds;

            return new TimeSpan(0, 0, 0, milliseconds);
        }

        /// <summary>
        /// Converts one capture group and wraps any converter failure in an ArgumentException that
        /// names the field and the raw text; e.g. a port of "abc" fails int.Parse and the message
        /// names Port.
        /// </summary>
        private static T Extract<T>(Match match, int groupIndex, string objectName, Func<string, T> converter)
        {
            if (match == null)
            {
                throw new ArgumentNullException("match");
            }

            if (groupIndex < 0 || groupIndex >= match.Groups.Count)
            {
                throw new ArgumentOutOfRangeException("groupIndex");
            }

            var value = match.Groups[groupIndex].Value;
            try
            {
                return converter(value);
            }
            catch (Exception e)
            {
                throw new ArgumentException(
                    string.Format("Can't extract {0}.Cause: {1}\n Source value: {2}", objectName, e.Message, value));
            }
        }

        /// <summary>
        /// The null checks run before matching, so an empty line fails with ArgumentNullException
        /// rather than with a no-match error.
        /// </summary>
        private static T Extract<T>(Regex regex, string source, string objectName, Func<string, T> converter)
        {
            if (regex == null)
            {
                throw new ArgumentNullException("regex");
            }

            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException("source");
            }

            if (objectName == null)
            {
                throw new ArgumentNullException("objectName");
            }

            if (converter == null)
            {
                throw new ArgumentNullException("converter");
            }

            var text = Extract(regex, source, objectName);
            // Unlike the Match overload, a converter failure here is not wrapped, so an int.Parse
            // error surfaces as FormatException.
            return converter(text);
        }

        /// <summary>
        /// Returns group 1 of the first match; a failed match throws ArgumentException naming the
        /// field and the source line.
        /// </summary>
        private static string Extract(Regex regex, string source, string objectName)
        {
            if (regex == null)
            {
                throw new ArgumentNullException("regex");
            }

            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentNullException("source");
            }

            if (objectName == null)
            {
                throw new ArgumentNullException("objectName");
            }

            var match = regex.Match(source);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            throw new ArgumentException(string.Format("Can't extract {0} from {1}", objectName, source));
        }

        /// <summary>
        /// Treats both end of stream (null from ReadLine) and an empty line as an error, so callers
        /// check EndOfStream before reading an optional line.
        /// </summary>
        private static string NextLine(TextReader streamReader, string objectName)
        {
            if (streamReader == null)
            {
                throw new ArgumentNullException("streamReader");
            }

            if (objectName == null)
            {
                throw new ArgumentNullException("objectName");
            }

            var line = streamReader.ReadLine();
            if (string.IsNullOrEmpty(line))
            {
                throw new ArgumentException(string.Format("Can't parse {0}. Cause: output stream is empty", objectName));
            }

            return line;
        }

        private static Regex CreateRegex(string regex)
        {
            if (string.IsNullOrEmpty(regex))
            {
                throw new ArgumentNullException("regex");
            }

            // Singleline lets . match newlines, and IgnoreCase lets e.g. "GHS" and "installed"
            // match in any letter case.
            return new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        }

        /// <summary>
        /// Header line: GHS LM, then name:port, then an optional address in parentheses.
        /// </summary>
        private static readonly Regex Header = CreateRegex(
            @"GHS\s*LM\s*([a-zA-Z0-9.-]+):([0-9]+)\s*(?<ip>\(\s*([0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3})\s*\))?");

        /// <summary>
        /// The feature name is the last parenthesized word followed by a colon, because the leading
        /// .* is greedy and backtracks from the end.
        /// </summary>
        private static readonly Regex FeatureName = CreateRegex(@"\s*.*\s*\((\w+)\)\s*:");
        /// <summary>
        /// The product name is the first word followed by whitespace or a closing parenthesis.
        /// </summary>
        private static readonly Regex ProductName = CreateRegex(@"\s*(\w+)[\s\)]");
        /// <summary>
        /// Quantity, in-use count and expiration are the numbers before "installed", before "in
        /// use" and after "expiration".
        /// </summary>
        private static readonly Regex Quantity = CreateRegex(@"(\d+)\s+installed");
        private static readonly Regex LicensesInUse = CreateRegex(@"(\d+)\s+in\s+use");
        private static readonly Regex ExpirationDates = CreateRegex(@"expiration\s+(\d+)");
        /// <summary>
        /// A usage entry is user@workstation, then one or more duration parts such as 2h 5m, then a
        /// literal {0}; group 3 holds the whole duration text.
        /// </summary>
        private static readonly Regex LicenseUsages = CreateRegex(
            @"([\w_.-]+)@([\w-]+.[\w-]+.[\w-]+.[\w-]+)\s+((\d+[dhms]\s*)+)\s*\{0\}");

        /// <summary>
        /// Each duration unit reads one or two digits before its letter, and ExtractDuration takes
        /// group 1 of the first match.
        /// </summary>
        private static readonly Regex DurationDays = CreateRegex(@"(\d{1,2})d");
        private static readonly Regex DurationHours = CreateRegex(@"(\d{1,2})h");
        private static readonly Regex DurationMinutes = CreateRegex(@"(\d{1,2})m");
        private static readonly Regex DurationSeconds = CreateRegex(@"(\d{1,2})s");

        /// <summary>
        /// UTC base to which the expiration seconds are added.
        /// </summary>
        private static readonly DateTime UnixEpochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
