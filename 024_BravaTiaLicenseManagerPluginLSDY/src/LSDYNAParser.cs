/*
 * Reads LS-DYNA license manager status output and license log lines into plugin data objects.
 * Parse runs a line-driven state machine. ReadAssumeLineType spots section headers, skips to the
 * dashed separator with FastForward, and then classifies each following row by its token count
 * through AssumeTypeByCount, so the LineType values double as expected column counts.
 * Running-program rows go into RunningPrograms under a key from CreateRunningProgramKey, and
 * license rows go into LicenseInfos, with host rows attached to the last license row read.
 * Separately, AnalyzeLogData turns log lines into ILogAction entries through ParseLine and
 * ComputeActionTime, mapping the last word of each line to a check-in, check-out or denial.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    /// <summary>
    /// Provides the ability to parse both types of data, execution data and license information data from
    /// the LS-DYNA output.
    /// </summary>
    public class LSDYNAParser
    {
        /// <summary>
        /// Whitespace and '|' all split columns, and empty entries are dropped, so the '|' before
        /// the queue column in license rows never counts as a token.
        /// </summary>
        private static readonly char[] Separators = new char[] { ' ', '\t', '|' };

        //log file values
        private const string _OutLogType = "started";
        /// <summary>
        /// This and the next two words each mean a job ended and map to a check-in in ParseLine;
        /// _OutLogType maps to a check-out and _DenyLogType to a denial.
        /// </summary>
        private const string _InCmpltdLogType = "completed";
        private const string _InKilledLogType = "killed";
        private const string _InPmdDeadLogType = "presumed_dead";
        private const string _DenyLogType = "queued";

        /// <summary>
        /// Dash run that ends a section header. FastForward stops at any line containing it, but
        /// ReadAssumeLineType only starts a section when the line begins with it after leading
        /// spaces.
        /// </summary>
        private const string HeaderSeparator = "----------------";

        /// <summary>
        /// Starts Offline and turns Online once a line with a running-programs heading or the
        /// no-programs message is read; nothing in this class sets it back.
        /// </summary>
        public LicenseManagerStatus Status { get; private set; } = LicenseManagerStatus.Offline;

        /// <summary>
        ///     Parser containing empty data containers.
        /// </summary>
        public LSDYNAParser(Boolean isInit)
        {
            // With isInit false both collections stay null and Parse adds to them, so they must be
            // assigned before Parse, or each row fails inside Parse's catch and is skipped.
            if (isInit)
            {
                RunningPrograms = new Dictionary<string, RunningProgram>();
                LicenseInfos = new List<LicenseInfo>();
            }
        }

        /// <summary>
        ///     Running programs including their host, <see cref="RunningProgram" />.
        /// </summary>
        public Dictionary<string, RunningProgram> RunningPrograms { get; set; }

        /// <summary>
        ///     Licenses infos including count and  <see cref="LicenseInfoHost" /> hosts.
        /// </summary>
        public List<LicenseInfo> LicenseInfos { get; set; }

        /// <summary>
        /// Running-program start times carry no year. RunningProgram.Deserialize appends one before
        /// parsing, which is why both formats end in yyyy; the second also accepts a one-digit
        /// minute.
        /// </summary>
        private CachedDateTimeParser _runningProgramDateParser = new CachedDateTimeParser(new string[] { "ddd MMM d H:mm yyyy", "ddd MMM d H:m yyyy" });
        /// <summary>
        /// License expiry dates, with or without leading zeros in month and day.
        /// </summary>
        private CachedDateTimeParser _licenseInfoDateParser = new CachedDateTimeParser(new string[] { "M/d/yyyy", "MM/dd/yyyy" });
    
        /// <summary>
        /// Reads the stream to its end and adds to RunningPrograms and LicenseInfos without
        /// clearing them, so a second call adds to what the first found.
        /// yearOfExecutionLicenseManagerLocalTime is the newest year tried for start dates.
        /// </summary>
        public void Parse(StreamReader stream, int yearOfExecutionLicenseManagerLocalTime)
        {
            string line = null;

            LineType lineType = LineType.Unknown;

            Boolean isEOF = false;

            LicenseInfo parent = null; //The parent license info of the current license info server

            // Each pass either reads a line while in Unknown, stores the current row and reads the
            // next for a data type, or stops at End; line always carries the row to be handled on
            // the next pass.
            while (!isEOF)
            {
                try
                {
                    switch (lineType)
                    {
                        case LineType.Unknown:
                            // Only a header line leads out of Unknown; any other line read here is
                            // dropped.
                            lineType = ReadAssumeLineType(stream, ref line, lineType);
                            break;

                        case LineType.RunningPrograms:
                            var runningProgram = RunningProgram.Deserialize(line, ref _runningProgramDateParser, yearOfExecutionLicenseManagerLocalTime);
                            // Two jobs with the same program, user and first 20 host characters
                            // share a key; the first one is kept and parsing goes on.
                            var runningProgramKey = CreateRunningProgramKey(runningProgram);
                            if (!RunningPrograms.ContainsKey(runningProgramKey))
                                RunningPrograms.Add(runningProgramKey, runningProgram);
                            else
                                PluginLogger.Instance().DebugFormat("Duplicate running program key <{0}> for {1}", runningProgramKey, runningProgram);
                            // The previous type is a data type, so the next row is classified by
                            // its token count.
                            lineType = ReadAssumeLineType(stream, ref line, lineType);
                            break;

                        case LineType.LicenseInfo:
                            var licenseInfo = LicenseInfo.Deserialize(line, ref _licenseInfoDateParser);
                            LicenseInfos.Add(licenseInfo);
                            // Host rows that follow attach to this entry until another license row
                            // is read; parent is not reset when a new header starts.
                            parent = licenseInfo;

                            lineType = ReadAssumeLineType(stream, ref line, lineType);
                            break;

                        case LineType.LicenseInfoHost:
                            // Deserialize runs even when parent is null; such a host then reports
                            // an empty Program.
                            var licenseInfoHost = LicenseInfoHost.Deserialize(line, parent);

                            if (parent != null)
                            {
                                parent.Hosts.Add(licenseInfoHost);
                            }
                            else
                            {
                                PluginLogger.Instance().ErrorFormat("No parent found for {0}", licenseInfoHost);
                            }
                            lineType = ReadAssumeLineType(stream, ref line, lineType);
                            break;

                        case LineType.End:
                            isEOF = true;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The failing row is skipped. Because Unknown does not classify rows by count,
                    // the remaining rows of the same section are skipped too, until the next
                    // header line.
                    PluginLogger.Instance().DebugFormat("Parsing attemp of <{0}> as <{1}> failed with <{2}>", line, lineType, ex.Message);

                    lineType = LineType.Unknown;
                }
            }
        }

        /// <summary>
        /// Reads one line into line and returns its type. On a header it also consumes the header
        /// block and leaves line holding the first data row; prevLineType decides whether a
        /// non-header line may be classified by its token count.
        /// </summary>
        protected LineType ReadAssumeLineType(StreamReader reader, ref String line, LineType prevLineType)
        {
            line = reader.ReadLine();
            if (line == null)
                return LineType.End;

            // Checked before the section tests, so the no-programs message alone marks the manager
            // Online even though it opens no section.
            if (line.Contains("Running Programs") || line.Contains("No programs running"))
            {
                Status = LicenseManagerStatus.Online;
            }

            LineType currentLineType = LineType.Unknown;

            // Either the section title or its column header line opens the section; FastForward
            // then reads up to four more lines looking for the dashes.
            if (line.Contains("Running Programs") || line.Contains("User             Host          Program              Started       # procs"))
            {
                // If no dashed line appears within four lines, line holds the fourth line read and
                // the type stays Unknown, so that line is dropped.
                line = FastForward(reader, HeaderSeparator, 4);

                if (line == null)
                {
                    currentLineType = LineType.End;
                }
                else if(line.TrimStart().StartsWith(HeaderSeparator))
                {
                    // The separator is not data. The row after it goes straight to the section's
                    // Deserialize, which throws if its token count is wrong.
                    line = reader.ReadLine();
                    currentLineType = LineType.RunningPrograms;
                }
            }
            else if (line.Contains("LICENSE INFORMATION") || line.Contains("PROGRAM          EXPIRATION CPUS  USED   FREE    MAX | QUEUE"))
            {
                line = FastForward(reader, HeaderSeparator, 4);

                if (line == null)
                {
                    currentLineType = LineType.End;
                }
                else if (line.TrimStart().StartsWith(HeaderSeparator))
                {
                    line = reader.ReadLine();
                    currentLineType = LineType.LicenseInfo;
                }
            }
            else if (line.Contains("LSTC_LICENSE_SERVER") || line.Contains("LICENSE GROUP"))
            {
                //ignore this lines
                currentLineType = LineType.Unknown;
            }
            else if (prevLineType == LineType.RunningPrograms || prevLineType == LineType.LicenseInfoHost || prevLineType == LineType.LicenseInfo)
            {
                // The type comes from the count alone, so rows may switch type without a header,
                // for example a 6-token license row after 3-token host rows. A blank line gives 0
                // tokens and so Unknown, which stops classification until the next header.
                currentLineType = AssumeTypeByCount(line);
            }
            else
            {
                currentLineType = line == null ? LineType.End : LineType.Unknown;
            }

            PluginLogger.Instance().DebugFormat("PrevLineType<{0}>, LineType<{1}>, Line<{2}>", prevLineType, currentLineType, line);

            return currentLineType;
        }

        /// <summary>
        /// Maps a row's token count to the LineType of the same numeric value: 3 is a host, 6 a
        /// license and 8 a running program. Any other count, including 0 for a blank line, gives
        /// Unknown, and End (-1) can never match a count.
        /// </summary>
        private LineType AssumeTypeByCount(String line)
        {
          if (line == null) 
                return LineType.End;

            var split = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

            if (Enum.IsDefined(typeof(LineType), split.Length))
                return (LineType)split.Length;

            return LineType.Unknown;
        }

        /// <summary>
        /// Reads at most maxLines lines and returns the first one containing searchStr, null at end
        /// of stream, or otherwise the last line read; lines passed over are lost. Example: with
        /// maxLines 4 and the dashes on the second line read, two lines are consumed and the dashed
        /// line is returned.
        /// </summary>
        private String FastForward(StreamReader reader, String searchStr, int maxLines)
        {
            String line = null;
            if (reader == null || maxLines < 1)
                return null;

            for (int i = 0; i < maxLines; i++)
            {
                line = reader.ReadLine();

                if (line == null || (!String.IsNullOrEmpty(searchStr) && line.Contains(searchStr)))
                    break;
            }

            return line;
        }

        /// <summary>
        /// Parses log file lines and returns and array of BravaTia LogAction
        /// Log Sample before the exclamation mark (all on a single line):
        /// ! [WedMar308:59:472010][9254]LIC: user user 1@host [hypermesh_nl] started
        /// ! [WedMar308:59:462010][27355]LIC: user user 1@host Server softlock license [complete]
        /// </summary>
        /// <param name="logActionData"></param>
        /// <param name="confTimeZoneInfo"></param>
        public IList<ILogAction> AnalyzeLogData(string[] logActionData, TimeZoneInfo confTimeZoneInfo)
        {
            // Lines that ParseLine rejects come back as null and are left out, so the result can
            // be shorter than the input and is empty for an empty array.
            IList<ILogAction> licActions = new List<ILogAction>();

            foreach (string line in logActionData)
            {
                var licAction = ParseLine(line, confTimeZoneInfo);
                if (licAction != null)
                    licActions.Add(licAction);
            }

            return licActions;
        }

        /// <summary>
        /// Builds one ILogAction from a line shaped as [date][number] LIC: user n@workstation
        /// feature ... word, where the final word picks the action type. Returns null when the
        /// start pattern does not match or the final word is not a known type.
        /// </summary>
        public ILogAction ParseLine(string line, TimeZoneInfo confTimeZoneInfo)
        {
            // The date group is greedy but must be followed by ][digits] LIC:, so it ends at that
            // bracket. The workstation allows letters, digits, '_', '.' and '-', and the digits
            // before '@' are matched but never read.
            string lineStart = @"^\[(?<date>(.+))\]\[(\d+)\] LIC: (?<user_name>\S+) (\d)+@(?<workstation>[\w\.-]+) " +
                "(?<feature_name>\\S+)";
            // Captures the last run of non-space characters on the line, such as started or
            // completed.
            string lineEnd = @"(?<act_type>\S+)$";

            Match lStart = new Regex(lineStart).Match(line);
            // Fields are filled before the final word is checked, so rejected lines still show
            // their values in the log messages below.
            ILogAction logAction = new LogAction();

            if (lStart.Success)
            {
                logAction.ActionTimeStr = lStart.Groups["date"].Value;
                ComputeActionTime(logAction, confTimeZoneInfo);
                logAction.FeatureName = lStart.Groups["feature_name"].Value;
                // Each log line counts as exactly one license.
                logAction.NumOfLicenses = 1;
                logAction.UserName = lStart.Groups["user_name"].Value;
                logAction.Vendor = "LSDYNA";
                logAction.WorkstationName = lStart.Groups["workstation"].Value;

                Match lEnd = new Regex(lineEnd).Match(line);
                if (lEnd.Success)
                {
                    string act_type = lEnd.Groups["act_type"].Value;
                    // The comparisons need an exact word, so for example Completed with a capital
                    // C falls through to the error branch.
                    if (act_type.CompareTo(_InCmpltdLogType) == 0 || act_type.CompareTo(_InKilledLogType) == 0 || act_type.CompareTo(_InPmdDeadLogType) == 0)
                    {
                        // The cast holds because logAction was created as a LogAction above;
                        // ActionType and Value are always set as a pair.
                        logAction.ActionType = LogAction.IN;
                        ((LogAction)logAction).Value = OutInValue.IN;
                    }
                    else if (act_type.CompareTo(_OutLogType) == 0)
                    {
                        logAction.ActionType = LogAction.OUT;
                        ((LogAction)logAction).Value = OutInValue.OUT;
                    }
                    else if (act_type.CompareTo(_DenyLogType) == 0) // denied
                    {
                        // Queued jobs are reported as generic denials with both error codes set to
                        // zero.
                        logAction.ActionType = LogAction.DENIED;
                        ((LogAction)logAction).Value = OutInValue.DENY;
                        logAction.DenialErrorMsg = "A job placed in the queue";
                        logAction.DenialMajorErr = 0;
                        logAction.DenialMinorErr = 0;
                        logAction.DenialType = DenialType.GENERIC_DENIAL;
                        logAction.DenialCategory = DenialCategory.Other;
                    }
                    else
                    {
                        PluginLogger.Instance().ErrorFormat("Wrong log action type for {0}, ignore action", logAction);
                        return null;
                    }
                }
                else
                {
                    PluginLogger.Instance().ErrorFormat("Wrong log action type for {0}, ignore action", logAction);
                    return null;
                }
            }
            else // negative matching means the line should not be analyzed because it does not match the lsdyna license summary regexp
            {
                PluginLogger.Instance().DebugFormat("Wrong log action line for {0}, ignore action", logAction);
                return null;
            }

            PluginLogger.Instance().DebugFormat("Matches found: {0}", logAction);

            return logAction;
        }

        /// <summary>
        /// Reads ActionTimeStr and writes ActionTimeUtc, treating the parsed time as local to
        /// confTimeZoneInfo.
        /// </summary>
        private void ComputeActionTime(ILogAction act, TimeZoneInfo confTimeZoneInfo)
        {
            DateTime actionTime;
            // "d" takes a one- or two-digit day and "HH" a two-digit hour, e.g. "Wed Mar 3 08:59:47 2010". On
            // failure ActionTimeUtc is left as set, and the action is still returned.
            const string format = "ddd MMM d HH:mm:ss yyyy";

            // AllowInnerWhite lets extra spaces between parts still match, e.g. a padded day in
            // "Wed Mar  3 08:59:47 2010".
            if (!DateTime.TryParseExact(act.ActionTimeStr, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowInnerWhite, out actionTime))
            {
                PluginLogger.Instance().ErrorFormat("Failed to parse time {0}, wrong format time", act.ActionTimeStr);
                return;
            }

            // The parsed value has unspecified kind, so ConvertTimeToUtc reads it as a time in
            // confTimeZoneInfo. A time inside a skipped daylight-saving hour makes it throw
            // ArgumentException, which is not caught here.
            act.ActionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(actionTime, confTimeZoneInfo);
        }

        /// <summary>
        /// Joins Program, User and at most the first 20 characters of Host with underscores.
        /// Example: Program mpp, User u1 and the 24-character host computenode-0123456789-a give
        /// mpp_u1_computenode-01234567. A null Host throws on Length.
        /// </summary>
        public String CreateRunningProgramKey(IRunningProgramKey source)
        {
            return new StringBuilder(source.Program).Append('_').Append(source.User).Append('_').Append(source.Host, 0, Math.Min(source.Host.Length, 20)).ToString();
        }

        /// <summary>
        /// Values other than Unknown and End equal the column counts AssumeTypeByCount looks for,
        /// so changing one changes which rows are recognised.
        /// </summary>
        public enum LineType
        {
            Unknown = 0,
            LicenseInfoHost = 3,
            LicenseInfo = 6,
            RunningPrograms = 8,
            End = -1
        }

        /// <summary>
        /// Lets CreateRunningProgramKey build keys from RunningProgram rows and from
        /// LicenseInfoHost rows alike; the latter take Program from their license.
        /// </summary>
        public interface IRunningProgramKey
        {
            String User { get; }
            String Host { get; }
            String Program { get; }
        }

        public class RunningProgram : IRunningProgramKey
        {
            public String User { get; set; }
            public String Host { get; set; }
            public String Program { get; set; }

            public DateTime Started { get; set; }

            public Int32 NumProcs { get; set; }

            /// <summary>
            /// Expects eight tokens: user, host, program, four start-date tokens and the process
            /// count. The date is tried with the given year, then up to two years earlier, keeping
            /// the first that parses; for 2024 it tries 2024, 2023 and 2022. A wrong count, bad
            /// date or bad number throws, and Parse catches it.
            /// </summary>
            public static RunningProgram Deserialize(String line, ref CachedDateTimeParser dateParser, int yearOfExecutionLicenseManagerLocalTime)
            {
                String[] split = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length != 8)
                    throw new FormatException(String.Concat("Expected 8 values, actual ", split.Length));

                // Parsed before any date work, so a bad count throws first.
                int numProc = int.Parse(split[7].Trim());

                DateTime started = DateTime.MinValue;
                bool success = false;
                // The trailing space lets the year be appended directly in the loop below.
                String startDateStr = new StringBuilder(split[3]).Append(" ").Append(split[4]).Append(" ").Append(split[5]).Append(" ").Append(split[6]).Append(" ").ToString();

                for (int i = 0; i < 3; i++)
                {
                    success = dateParser.TryParse(startDateStr + (yearOfExecutionLicenseManagerLocalTime - i), out started);

                    if (success)
                        break;
                }

                if (!success)
                    throw new FormatException("Failed parsing DateTime from: " + startDateStr);

                var runningPrograms = new RunningProgram
                {
                    User = split[0].Trim(),
                    Host = split[1].Trim(),
                    Program = split[2].Trim(),
                    Started = started,
                    NumProcs = numProc,
                };

                return runningPrograms;
            }

            /// <summary>
            /// Compares all five fields. GetHashCode hashes ToString, which holds only User, Host
            /// and Program, so equal objects always hash alike.
            /// </summary>
            public override Boolean Equals(Object other)
            {
                if (!(other is RunningProgram otherRunningProgram))
                    return false;

                if (ReferenceEquals(this, otherRunningProgram))
                    return true;

                if (!String.Equals(User, otherRunningProgram.User))
                    return false;

                if (!String.Equals(Host, otherRunningProgram.Host))
                    return false;

                if (!String.Equals(Program, otherRunningProgram.Program))
                    return false;

                if (!DateTime.Equals(Started, otherRunningProgram.Started))
                    return false;

                return NumProcs == otherRunningProgram.NumProcs;
            }

            public override Int32 GetHashCode()
            {
                return ToString().GetHashCode();
            }

            public override String ToString()
            {
                StringBuilder sb = new StringBuilder(GetType().Name);
                sb.Append("<").Append(User).Append(",").Append(Host).Append(",").Append(Program).Append(">");
                return sb.ToString();
            }
        }

        /// <summary>
        /// One license row; Hosts collects the host rows that Parse reads after it.
        /// </summary>
        public class LicenseInfo
        {
            public LicenseInfo()
            {
                Hosts = new List<LicenseInfoHost>();
            }

            public String Program { get; set; }
            public DateTime Expiration { get; set; }

            public Int32 Free { get; set; }
            public Int32 Max { get; set; }

            public List<LicenseInfoHost> Hosts { get; set; }

            /// <summary>
            /// Expects six tokens: token 0 is the program, 1 the expiry, 3 Free and 4 Max, while
            /// tokens 2 and 5 are not read. A wrong count or a bad number throws FormatException,
            /// which Parse catches.
            /// </summary>
            public static LicenseInfo Deserialize(String line, ref CachedDateTimeParser dateParser)
            {
                String[] split = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length != 6)
                    throw new FormatException(String.Concat("Expected 6 values, actual ", split.Length));

                var licenseInfo = new LicenseInfo
                {
                    Program = split[0].Trim(),
                    Expiration = dateParser.Parse(split[1])
            };
            licenseInfo.Expiration = PluginTools.FixExpirationDate(licenseInfo.Expiration);

                licenseInfo.Free = int.Parse(split[3].Trim());
                licenseInfo.Max = int.Parse(split[4].Trim());

                return licenseInfo;
            }

            /// <summary>
            /// Hosts is left out of equality. GetHashCode hashes Program and Expiration through
            /// ToString, and both are compared here, so equal objects hash alike.
            /// </summary>
            public override Boolean Equals(Object other)
            {
                if (!(other is LicenseInfo otherLicenseInfo))
                    return false;

                if (ReferenceEquals(this, otherLicenseInfo))
                    return true;

                if (!String.Equals(Program, otherLicenseInfo.Program))
                    return false;

                if (!DateTime.Equals(Expiration, otherLicenseInfo.Expiration))
                    return false;

                if (Max != otherLicenseInfo.Max)
                    return false;

                return Free == otherLicenseInfo.Free;
            }


            public override Int32 GetHashCode()
            {
                return ToString().GetHashCode();
            }

            public override String ToString()
            {
                StringBuilder sb = new StringBuilder(GetType().Name);
                sb.Append("<").Append(Program).Append(",").Append(Expiration).Append(">");
                return sb.ToString();
            }
        }

        /// <summary>
        /// One user and host row under a license. It keeps the license it was read under so that
        /// Program can be taken from it.
        /// </summary>
        public class LicenseInfoHost : IRunningProgramKey
        {
            private readonly LicenseInfo parent;

            public LicenseInfoHost(LicenseInfo parent)
            {
                this.parent = parent;
            }

            public String Program
            {
                get
                {
                    if (parent != null)
                    {
                        return parent.Program;
                    }

                    // Empty when there is no parent, so keys built for such hosts start with '_'.
                    return "";
                }
            }

            public String User { get; set; }
            public String Host { get; set; }

            public Int32 NumProcs { get; set; }

            /// <summary>
            /// Expects three tokens: user, host and process count.
            /// </summary>
            public static LicenseInfoHost Deserialize(String line, LicenseInfo parent)
            {
                String[] split = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length != 3)
                    throw new FormatException(String.Concat("Expected 3 values, actual ", split.Length));

                return new LicenseInfoHost(parent)
                {
                    NumProcs = int.Parse(split[2].Trim()),
                    User = split[0].Trim(),
                    Host = split[1].Trim()
                };
            }

            /// <summary>
            /// Program is not compared, so hosts read under different licenses with the same user,
            /// host and count are equal.
            /// </summary>
            public override Boolean Equals(Object other)
            {
                if (!(other is LicenseInfoHost otherLicenseInfoHost))
                    return false;

                if (ReferenceEquals(this, otherLicenseInfoHost))
                    return true;

                if (!String.Equals(User, otherLicenseInfoHost.User))
                    return false;

                if (!String.Equals(Host, otherLicenseInfoHost.Host))
                    return false;

                return NumProcs == otherLicenseInfoHost.NumProcs;
            }

            public override Int32 GetHashCode()
            {
                return ToString().GetHashCode();
            }

            public override String ToString()
            {
                StringBuilder sb = new StringBuilder(GetType().Name);
                sb.Append("<").Append(User).Append(",").Append(Host).Append(">");
                return sb.ToString();
            }
        }
    }
}
