using System;
using System.IO;
using log4net;
using BravaTia.Shared.Enums;
using System.Drawing;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Net;
using Microsoft.Win32;
using System.Management;
using System.Linq;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace BravaTia.Shared
{
    public static class Tools
    {
        public enum ElevationStatus
        {
            CantElevate = 1,
            ShouldElevate = 2,
            DontNeedElevation = 3,
            AlreadyElevated = 4
        }

        private enum TokenElevationType
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull = 2,
            TokenElevationTypeLimited = 3
        }

        private enum TokenInformationClass
        {
            TokenUser = 1,
            TokenGroups = 2,
            TokenPrivileges = 3,
            TokenOwner = 4,
            TokenPrimaryGroup = 5,
            TokenDefaultDacl = 6,
            TokenSource = 7,
            TokenType = 8,
            TokenImpersonationLevel = 9,
            TokenStatistics = 10,
            TokenRestrictedSids = 11,
            TokenSessionId = 12,
            TokenGroupsAndPrivileges = 13,
            TokenSessionReference = 14,
            TokenSandBoxInert = 15,
            TokenAuditPolicy = 16,
            TokenOrigin = 17,
            TokenElevationType = 18,
            TokenLinkedToken = 19,
            TokenElevation = 20,
            TokenHasRestrictions = 21,
            TokenAccessInformation = 22,
            TokenVirtualizationAllowed = 23,
            TokenVirtualizationEnabled = 24,
            TokenIntegrityLevel = 25,
            TokenUiAccess = 26,
            TokenMandatoryPolicy = 27,
            TokenLogonSid = 28,
            MaxTokenInfoClass = 29
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(Tools));

        // members
        private static string _hostName;
        private static string _macAddress;

        /// <summary>
        /// Unix start time settings
        /// </summary>
        private static DateTime UnixStartTime { get; } = new DateTime(1970, 1, 1, 0, 0, 0);

        [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, TokenInformationClass tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        public static string TranslatePath(string inPath)
        {
            _logger.Info("inPath: " + inPath);
            string retVal = inPath;
            try
            {
                if (retVal.IndexOf("%UserDocuments%") > -1)
                {
                    string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    _logger.Info("myDoccuments: " + myDocuments);
                    // The replacement is applied to inPath, so this must run before any other
                    // substitution touches retVal.
                    retVal = inPath.Replace("%UserDocuments%", myDocuments);
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Framework can not translate MyDocuments folder.", exp);
            }

            // Check for enviroment variables
            int start = retVal.IndexOf("%", 0);
            while (start != -1)
            {
                int end = retVal.IndexOf("%", start + 1);
                // A lone % with no closing partner ends the scan, and the remaining text is left
                // as is.
                if (end != -1 && end > start)
                {
                    string searchEnvVariable = retVal.Substring(start + 1, end - start - 1);
                    _logger.Debug("Found environment variable: " + searchEnvVariable);
                    string valEnvVariable = ReadEnvironmentVariable(searchEnvVariable);
                    _logger.Debug(searchEnvVariable + " was traslated into: " + valEnvVariable);
                    // An unknown variable expands to an empty string, because
                    // ReadEnvironmentVariable returns "" when it finds nothing.
                    retVal = retVal.Replace("%" + searchEnvVariable + "%", valEnvVariable);
                    // Scanning restarts from index 0 after each replacement, so a value that
                    // itself contains %NAME% is expanded too. A value that contains its own
                    // reference will loop forever.
                    start = retVal.IndexOf("%", 0);
                }
                else
                    start = -1;
            }

            _logger.Info("retVal: " + retVal);

            return retVal;
        }

        /// <summary>
        /// Lookup order is User, then Machine, then Process; the first non-null value wins. Returns
        /// "" rather than null when the variable is not found.
        /// </summary>
        public static string ReadEnvironmentVariable(string varName)
        {
            string retVal = "";
            // cehck for user variables
            string result = Environment.GetEnvironmentVariable(varName, EnvironmentVariableTarget.User);
            if (result != null)
            {
                retVal = result;
            }
            else
            {
                // check for machine variables
                result = Environment.GetEnvironmentVariable(varName, EnvironmentVariableTarget.Machine);
                if (result != null)
                {
                    retVal = result;
                }
                else
                {
                    // chek for process variables
                    result = Environment.GetEnvironmentVariable(varName);
                    if (result != null)
                    {
                        retVal = result;
                    }
                }
            }

            return retVal;
        }

        public static string Text2XML(string text)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(text);
            // Only &lt;, &gt; and &quot; are decoded; &amp; and &apos; are left encoded.
            sb.Replace("&lt;", "<");
            sb.Replace("&gt;", ">");
            sb.Replace("&quot;", @"""");
            return sb.ToString();
        }

        /// <summary>
        /// The XML text indented, one element per line (for logging).
        /// </summary>
        public static string IndentXML(string xml)
        {
            return System.Xml.Linq.XDocument.Parse(xml).ToString();
        }

        public static string DoubleQuote(string inText)
        {
            // Doubles single quotes for use inside a single-quoted literal. For example, O'Neil
            // becomes O''Neil.
            return (inText.Replace("'", "''"));
        }

        public static string OSVersion()
        {
            string osVer = "";
            try
            {
                OperatingSystem osInfo = System.Environment.OSVersion;
                PlatformID osPlatform = osInfo.Platform;

                switch (osInfo.Platform)
                {
                    case PlatformID.Win32Windows:
                        {
                            // Windows 95 = minor 0, build 950
                            // Windows 98 = minor 10, build 1998/2222A
                            // Windows Me = minor 90, build 3000
                            switch (osInfo.Version.Minor)
                            {
                                case 0:
                                    osVer = "Windows 95";
                                    break;
                                case 10:
                                    // Revision is an int, so its string form can never equal
                                    // "2222A". This branch always yields plain Windows 98.
                                    switch (osInfo.Version.Revision.ToString())
                                    {
                                        case "2222A":
                                            osVer = "Windows 98 Second Edition";
                                            break;
                                        default:
                                            osVer = "Windows 98";
                                            break;
                                    }
                                    break;
                                case 90:
                                    osVer = "Windows Me";
                                    break;
                            }
                            break;
                        }

                    case PlatformID.Win32NT:
                        {
                            // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/sysinfo/base/versionreporting.asp
                            // Windows NT 3.51 = major 3, minor 51
                            // Windows NT 4.0 = major 4, minor 0, build 1381
                            // Windows 2000 = major 5, minor 0, build 2195
                            // Windows XP = major 5, minor 1, build 2600
                            // Windows Server 2003 = major 5, minor 2

                            switch (osInfo.Version.Major)
                            {
                                case 3:
                                    osVer = "Windows NT 3.51";
                                    break;
                                case 4:
                                    osVer = "Windows NT 4.0";
                                    break;
                                case 5:
                                    if (osInfo.Version.Minor == 0)
                                        osVer = "Windows 2000";
                                    else if (osInfo.Version.Minor == 1)
                                        osVer = "Windows XP";
                                    else if (osInfo.Version.Minor == 2)
                                        osVer = "Windows Server 2003";
                                    break;
                                case 6:
                                    switch (osInfo.Version.Minor)
                                    {
                                        case 0:
                                            // This value keeps a trailing space before the service
                                            // pack is appended.
                                            osVer = "Windows Vista/Windows Server 2008 ";
                                            break;
                                        case 1:
                                            osVer = "Window 7/Windows Server 2008 R2";
                                            break;
                                        default:
                                            // Minor 2 and higher under major 6 read the product
                                            // name from the registry. NT 10 falls to the default
                                            // branch and uses VersionString.
                                            osVer = ForWinLater8();
                                            break;
                                    }
                                    break;
                                default:
                                    osVer = osInfo.VersionString;
                                    break;
                            }
                            break;
                        }
                }
                // The service pack is appended even when osVer is empty, so an unmatched version
                // returns " " plus the service pack text.
                osVer += " " + osInfo.ServicePack;
            }
            catch (Exception exp)
            {
                _logger.Error("Error getting OS version", exp);
            }
            return osVer;
        }

        public static double Date2Num(DateTime date, bool isUTC)
        {
            return Date2Num(date, isUTC, TimeUnit.MilliSeconds);
        }

        public static double Date2Num(DateTime date, bool isUTC, TimeUnit timeUnit)
        {
            // Convert the date to UTC.
            var inUtc = (isUTC ? date : date.ToUniversalTime());

            TimeSpan diff = inUtc.Subtract(UnixStartTime);
            // Any unit other than MilliSeconds or Seconds returns -1. Minutes is accepted by
            // NumberToUtcDate but not here.
            double retVal = -1;
            switch (timeUnit)
            {
                case TimeUnit.MilliSeconds:
                    // Rounds up, so fractional units count as a whole unit. For example, 1.2 ms
                    // gives 2, and a time 0.5 s before the epoch gives -0.0.
                    retVal = Math.Ceiling(diff.TotalMilliseconds);
                    break;
                case TimeUnit.Seconds:
                    retVal = Math.Ceiling(diff.TotalSeconds);
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// The result is relative to a DateTime with Kind Unspecified, so callers must treat it as
        /// UTC themselves.
        /// </summary>
        public static DateTime NumberToUtcDate(double value, TimeUnit timeUnit)
        {
            switch (timeUnit)
            {
                case TimeUnit.MilliSeconds:
                    return UnixStartTime.AddMilliseconds(value);
                case TimeUnit.Seconds:
                    return UnixStartTime.AddSeconds(value);
                case TimeUnit.Minutes:
                    return UnixStartTime.AddMinutes(value);
                default:
                    throw new ArgumentOutOfRangeException(nameof(timeUnit), timeUnit, $"Unexpected value of {timeUnit}");
            }
        }

        public static DateTime FirstDayOfMonth(DateTime date)
        {
            // Steps back Day-1 days, then drops the time of day, giving the 1st at 00:00:00.
            var fst = date.AddDays(-(date.Day - 1));
            return (new DateTime(fst.Year, fst.Month, fst.Day, 0, 0, 0));
        }

        public static DateTime FirstDayOfWeek(DateTime date)
        {
            int modifier = (int)date.DayOfWeek;
            // Weeks start on Monday; Sunday (0) is treated as day 7. For example, Sunday the 14th
            // gives Monday the 8th at midnight.
            var fst = date.AddDays(-1 * ((modifier == 0 ? 7 : modifier) - 1));
            return (new DateTime(fst.Year, fst.Month, fst.Day, 0, 0, 0));
        }

        public static DateTime GetHour(DateTime date)
        {
            DateTime retVal = date;
            // Clears minutes and seconds only; milliseconds and ticks are kept.
            retVal = retVal.AddMinutes(-retVal.Minute);
            retVal = retVal.AddSeconds(-retVal.Second);
            return retVal;
        }

        /// <summary>
        /// Helper function to convert text into integer.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>-1 if value can't be converted.</returns>
        public static int ConvertToInt(string value)
        {
            int retVal = -1;
            try
            {
                int myValue;
                // TryParse already handles null and bad input without throwing; the catch is only
                // a fallback. -1 is returned both on failure and for an actual "-1".
                bool canConver = int.TryParse(value, out myValue);
                if (canConver)
                {
                    retVal = myValue;
                }
                else
                {
                    _logger.Error("Can't convert string value " + value + " to integer. Using default of (-1)");
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Can't convert string value " + value + " to integer", exp);
            }
            return retVal;
        }

        /// <summary>
        /// Helper function to convert text into char.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>'0' char if value can't be converted.</returns>
        public static char ConvertToChar(string value)
        {
            char retVal = '0';
            try
            {
                char myValue;
                bool canConver = char.TryParse(value, out myValue);
                if (canConver)
                {
                    retVal = myValue;
                }
                else
                {
                    _logger.Error("Can't convert string value " + value + " to char. Using default of char('0')");
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Can't convert string value " + value + " to char", exp);
            }
            return retVal;
        }

        /// <summary>
        /// Helper function to convert text into double.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>0 if value can't be converted.</returns>
        public static double ConvertToDouble(string value)
        {
            double retVal = 0;
            try
            {
                double myValue;
                bool canConver = double.TryParse(value, out myValue);
                if (canConver)
                {
                    retVal = myValue;
                }
                else
                {
                    _logger.Error("Can't convert string value " + value + " to double. Using default of (0)");
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Can't convert string value " + value + " to double", exp);
            }
            return retVal;
        }

        /// <summary>
        /// Helper function to convert text into float.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>0 if value can't be converted.</returns>
        public static float ConvertToFloat(string value)
        {
            float retVal = 0;
            try
            {
                var myValue = 0f;
                bool canConver = float.TryParse(value, out myValue);
                if (canConver)
                {
                    retVal = myValue;
                }
                else
                {
                    _logger.Error("Can't convert string value " + value + " to float. Using default of (0)");
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Can't convert string value " + value + " to float", exp);
            }
            return retVal;
        }

        /// <summary>
        /// Helper function to convert text into bool.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>false if value can't be converted.</returns>
        public static bool ConvertToBool(string value)
        {
            bool retVal = false;
            try
            {
                bool myValue;
                bool canConver = bool.TryParse(value, out myValue);
                if (canConver)
                {
                    retVal = myValue;
                }
                else
                {
                    _logger.Error("Can't convert string value " + value + " to bool. Using default of (false)");
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Can't convert string value " + value + " to bool", exp);
            }
            return retVal;
        }

        /// <summary>
        /// Helper function to convert text into TimeSpan.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>00:00:00 if value can't be converted.</returns>
        public static TimeSpan ConvertToTimespan(string value)
        {
            TimeSpan retVal = new TimeSpan(0, 0, 0);
            try
            {
                TimeSpan myValue;
                bool canConver = TimeSpan.TryParse(value, out myValue);
                if (canConver)
                {
                    retVal = myValue;
                }
                else
                {
                    _logger.Error("Can't convert string value " + value + " to TimeSpan. Using default of (00:00:00)");
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Can't convert string value " + value + " to TimeSpan", exp);
            }
            return retVal;
        }

        /// <summary>
        /// Checks to see if the current user is already running a copy
        /// of the current process.
        /// </summary>
        /// <returns>True if the user is already running
        /// a copy of the process; otherwise, false.</returns>
        public static bool UserAlreadyRunningProcess()
        {
            try
            {
                return UserAlreadyRunningProcess(Process.GetCurrentProcess().ProcessName + ".exe");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }


        /// <summary>
        /// Checks to see if the current user is already running a copy
        /// of the given process.
        /// </summary>
        /// <returns>True if the user is already running
        /// a copy of the process; otherwise, false.</returns>
        public static bool UserAlreadyRunningProcess(string processName)
        {
            var userAlreadHasAProcess = false;
            ManagementObjectSearcher managementObjectSearcher = null;

            try
            {
                var currentUser = Environment.UserName;
                var currentProcess = Process.GetCurrentProcess();
                var currentSessionId = currentProcess.SessionId.ToString();

                // The name is placed inside a quoted WQL string, so backslashes are doubled before
                // quotes are escaped. Doing it in the other order would double the backslashes
                // added for the quotes. A null name yields an empty literal.
                var escapedProcessName = processName?.Replace("\\", "\\\\").Replace("'", "\\'");
                managementObjectSearcher = new ManagementObjectSearcher("Select * From Win32_Process Where Name = '" + escapedProcessName + "'");
                var results = managementObjectSearcher.Get();
                var counter = 0;
                var processSessionId = "";

                foreach (ManagementObject mgmt in results)
                {
                    var processOwner = "";
                    processSessionId = Convert.ToString(mgmt["SessionId"]);
                    string[] ownerInfo = new[] { string.Empty };

                    // GetOwner fills ownerInfo[0] with the user name and returns 0 on success. On
                    // failure processOwner stays empty, so that process is not counted.
                    if (Convert.ToInt32(mgmt.InvokeMethod("GetOwner", ownerInfo)) == 0)
                    {
                        processOwner = ownerInfo[0];
                    }
                    // Both user name and session must match. The same user logged on in another
                    // session is not counted, and the session ids are compared as strings.
                    if (processOwner == currentUser && processSessionId == currentSessionId)
                    {
                        _logger.InfoFormat("Found an instance of: {0} for user: {1} on session: {2}", processName, currentUser, currentSessionId);
                        counter = counter + 1;
                    }
                }

                // When checking the current process, the number of processes for the current user must be more than one.
                // This means that we found another instance of this process running for the current user.
                if (currentProcess.ProcessName + ".exe" == processName)
                {
                    userAlreadHasAProcess = counter > 1;
                }
                else
                {
                    userAlreadHasAProcess = counter > 0;
                }

                if (!userAlreadHasAProcess)
                {
                    _logger.InfoFormat("No instance of: {0} for user: {1} on session: {2} was found", processName, currentUser, currentSessionId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error locating instances of: {processName}", ex);
                userAlreadHasAProcess = false;
            }
            finally
            {
                if (managementObjectSearcher != null)
                {
                    managementObjectSearcher.Dispose();
                }
            }

            return userAlreadHasAProcess;
        }

        /// <summary>
        /// Creates a thumbnail of a given image, keeping ratios.
        /// </summary>
        /// <param name="source">The Image object to scale down</param>
        /// <param name="width">The width limit for the thumbnail</param>
        /// <returns></returns>
        public static Bitmap CreateThumbnail(Bitmap source, int width)
        {
            Bitmap retVal = null;
            try
            {
                // An image narrower than width is returned as the same instance, not a copy, so
                // disposing the result disposes the source. An image exactly width wide is still
                // re-rendered.
                if (source.Width < width)
                {
                    retVal = source;
                }
                else
                {
                    // Keeps the aspect ratio. For example, 800x600 scaled to width 200 gives
                    // height 150.
                    double mod = ((double)source.Height / (double)source.Width);
                    int newHeight = System.Convert.ToInt32(width * mod);
                    Image.GetThumbnailImageAbort myCallback = null;
                    retVal = (Bitmap)source.GetThumbnailImage(width, newHeight, myCallback, IntPtr.Zero);
                }
            }
            catch (Exception exp)
            {
                _logger.Error("Error creating thumbnail", exp);
            }
            return retVal;
        }

        // Elevation:

        /// <summary>
        /// Checks the elevation status of the current user
        /// </summary>
        /// <returns></returns>
        public static ElevationStatus ShouldElevate()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity == null)
            {
                throw new InvalidOperationException("Couldn't get the current user identity");
            }
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            // Applications that are running on versions of Windows earlier than 
            // Windows Vista will always return TokenElevationTypes.
            // TokenElevationTypeDefault because these versions of Windows do not support 
            // UAC and User privilege is synonymous with the Administrator privilege.
            if ((Environment.OSVersion.Platform != PlatformID.Win32NT) || (Environment.OSVersion.Version.Major < 6))
            {
                return ElevationStatus.DontNeedElevation;
            }

            // Get the window's process token's elevation type
            int elevationTypeSize = Marshal.SizeOf(typeof(Int32));
            IntPtr elevationTypePtr = Marshal.AllocHGlobal(elevationTypeSize);
            try
            {
                // elevationTypeSize is passed in as the buffer size and overwritten with the
                // returned length. A 4-byte buffer holds the TOKEN_ELEVATION_TYPE value.
                if (!GetTokenInformation(identity.Token, TokenInformationClass.TokenElevationType, elevationTypePtr, elevationTypeSize, out elevationTypeSize))
                {
                    Exception exp = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException("Couldn't get token information", exp);
                }

                switch ((TokenElevationType)Marshal.ReadInt32(elevationTypePtr))
                {
                    case TokenElevationType.TokenElevationTypeFull:
                        // User is already running in elevated mode
                        return ElevationStatus.AlreadyElevated;

                    case TokenElevationType.TokenElevationTypeLimited:
                        // User is running with UAC and must elevate
                        return ElevationStatus.ShouldElevate;

                    // The Default type, or any unknown value, means the token has no split
                    // elevation, so it is reported as unable to elevate.
                    case TokenElevationType.TokenElevationTypeDefault:
                    default:
                        return ElevationStatus.CantElevate;
                }
            }
            finally
            {
                if (elevationTypePtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(elevationTypePtr);
            }
        }

        /// <summary>
        /// Try to launch a process, optionally with arguments, allow any exceptions to be raised.
        /// </summary>
        /// <param name="parentHandle">Parent form handle</param>
        /// <param name="pathToExe">Path to EXE</param>
        /// <param name="args">Any arguments</param>
        /// <param name="logger">A ILog instance used for logging.  Optional.  If not given will log to the statically created Tools logger</param>
        /// <returns>True if the exe was launched with a 0 exit code, false otherwise</returns>
        public static bool LaunchProcess(IntPtr parentHandle, string pathToExe, string args, ILog logger = null)
        {
            if (pathToExe == null)
            {
                throw new ArgumentNullException(nameof(pathToExe));
            }

            if (!File.Exists(pathToExe))
            {
                throw new ArgumentException("Path '" + pathToExe + "' does not exist");
            }

            var log = logger ?? _logger;

            var processInfo = new ProcessStartInfo
            {
                Arguments = args,
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = pathToExe,
                CreateNoWindow = true,
                ErrorDialog = true,
                ErrorDialogParentHandle = parentHandle
            };

            log.DebugFormat("Launching the process '{0}'", pathToExe);
            if (!string.IsNullOrEmpty(args))
            {
                log.DebugFormat("Arguments: '{0}'", args);
            }

            Process process = null;
            try
            {
                process = Process.Start(processInfo);

                //https://stackoverflow.com/a/17367430
                process?.WaitForExit(); //never returns and becomes a deadlock when UseShellExecute = false.

                var exitCode = process?.ExitCode;
                log.DebugFormat($"Process exited with code {exitCode}");
                // Returns false when Process.Start returned null, because exitCode is then null
                // and not equal to 0.
                return exitCode == 0;
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223) // User denied (clicked "No" to) elevation prompt.
            {
                log.Info("User rejected applying the config changes.");

                return false;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to launch process: {0} args: {1}", pathToExe, args);
                log.Error(ex);
                return false;
            }
            finally
            {
                process?.Dispose();
            }
        }

        public static bool LaunchElevatedProcess(IntPtr parentFormHandle, string exeName, string xml, string configpath, ILog logger = null)
        {
            // exeName is resolved next to this assembly, not against the current directory.
            string spmexe = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, exeName);

            var log = logger ?? _logger;
            if (!File.Exists(spmexe))
            {
                log.Error("Missing assembly " + spmexe + " Settings will not be saved");
                return false;
            }

            // Embedded double quotes are backslash-escaped so the XML stays one quoted argument
            // after the config path. For example, a="1" becomes a=\"1\".
            xml = EscapeArgument(xml);
            // Argument order is config path first, then the XML; the launched program reads them
            // in that order.
            string arguments = string.Format("\"{0}\" \"{1}\"", EscapeArgument(configpath), xml);

            log.DebugFormat("LaunchElevatedProcess exePath:{0}, xml:{1} ", spmexe, xml);

            return LaunchProcess(parentFormHandle, spmexe, arguments, log);
        }

        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(value, @"(\\+)$", @"$1$1");
        }

        /// <summary>
        /// Check if current user is an administrator
        /// </summary>
        /// <returns></returns>
        public static bool IsElevated()
        {
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Checks membership in the built-in Administrators group. Under UAC a filtered
                // token can report false even for an administrator account.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception exp)
            {
                _logger.Error("Can't check if current user is administrator", exp);
                return false;
            }
        }

        /// <summary>
        /// Checks if the current user can elevate the application to an admin level
        /// </summary>
        /// <returns>Always FALSE.</returns>
        public static bool CanBeElevatedToAdmin()
        {
            return false;
        }

        public static string SerializeObject<T>(this T toSerialize)
        {
            // Uses the runtime type, not T, so derived objects serialize with their own members. A
            // null argument throws here.
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());

            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, toSerialize);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Deserialize a XML text to an object of type T
        /// Note that this is a generic method, so you can use it to deserialize any XML
        /// </summary>    
        public static T XmlDeserializeFromString<T>(string objectData)
        {
            return (T)XmlDeserializeFromString(objectData, typeof(T));
        }

        /// <summary>
        /// Deserialize a XML text to an object
        /// </summary>    
        public static object XmlDeserializeFromString(string objectData, Type type)
        {
            var serializer = new XmlSerializer(type);

            using (TextReader reader = new StringReader(objectData))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return serializer.Deserialize(xmlReader);
            }
        }

        /// <summary>
        /// Return true if the given string is in IP address format (no validation against a DNS is done).
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static bool IsIPAddressFormat(string address)
        {
            return (IPAddress.TryParse(address, out _));
        }


        /// <summary>
        /// Return IP address that represent the specific hostName
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public static string ResolveHostName(string hostName)
        {
            var retVal = "";
            try
            {
                var hostAddresses = Dns.GetHostAddresses(hostName);
                if (hostAddresses == null || hostAddresses.Length == 0)
                {
                    _logger.Fatal("Server name " + hostName + " could not be resolved.");
                }
                else
                {
                    for (int i = 0; i < hostAddresses.Length; i++)
                    {
                        // Only IPv4 results are returned; a host with only IPv6 addresses gives
                        // "". Errors other than SocketException propagate.
                        if (hostAddresses[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            retVal = hostAddresses[i].ToString();
                            break;
                        }
                    }//for
                }
            }
            catch (SocketException exp)
            {
                _logger.Fatal("Cannot resolve server name: " + hostName, exp);
            }
            return retVal;
        }

        /// <summary>
        /// Return the local host name
        /// </summary>
        /// <returns></returns>
        public static string GetHostName()
        {
            // Cached once per process; "Unknown" is kept if MachineName throws, and it is not
            // retried.
            if (_hostName == null)
            {
                _hostName = "Unknown";
                try
                {
                    _hostName = Environment.MachineName;
                }
                catch (Exception exp)
                {
                    _logger.Error("Host name could not be resolved", exp);
                }
            }
            return _hostName;
        }

        /// <summary>
        /// Returns current network interface card's MAC address.
        /// </summary>
        /// <returns>MAC address.</returns>
        public static string GetMacAddress()
        {
            if (_macAddress == null)
            {
                _macAddress = "Unknown";
                try
                {
                    System.Net.NetworkInformation.NetworkInterface[] cards = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                    if (cards == null || cards.Length < 1)
                    {
                        _logger.Error("No network interfaces were found when retrieving MAC address");
                        // This return leaves "Unknown" cached, so later calls do not retry.
                        return _macAddress;
                    }

                    foreach (System.Net.NetworkInformation.NetworkInterface card in cards)
                    {
                        if (card.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                                || card.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        {
                            continue;
                        }

                        // No break here, so the last non-tunnel, non-loopback interface wins,
                        // whatever its state. The result is cached once per process.
                        _macAddress = card.GetPhysicalAddress().ToString();
                    }
                }
                catch (Exception exp)
                {
                    _logger.Error("MAC address could not be resolved", exp);
                }

            }
            return _macAddress;
        }

        /// <summary>
        /// Returns current network interface card's IP address.
        /// </summary>
        /// <returns>Current IP</returns>
        public static string GetLocalIPAddress()
        {
            string serverIP = null;

            var cards = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (System.Net.NetworkInformation.NetworkInterface card in cards)
            {
                if (card.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                    || card.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    || card.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    continue;
                }

                var ipProperties = card.GetIPProperties();
                foreach (var ipAddress in ipProperties.UnicastAddresses)
                {
                    if (ipAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        serverIP = ipAddress.Address.ToString();
                        // IPv4 wins within a card. An IPv6 address found before it is only kept
                        // when the card has no IPv4 address.
                        break; //stop at the first ipv4 address of this card
                    }

                    if (ipAddress.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        serverIP = ipAddress.Address.ToString();
                    }
                }
                // The loop stops at the first Ethernet card with an address. Otherwise the last
                // qualifying card's address is returned.
                if (card.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                {
                    if (serverIP != null)
                    {
                        if (!string.IsNullOrEmpty(serverIP.Trim()))
                        {
                            break;
                        }
                    }
                }
            }
            if (serverIP == null)
            {
                _logger.Error("Cannot resolve the local IP Address.");
            }

            // Returns null when no up, non-loopback, non-tunnel interface has an address.
            return serverIP;
        }


        private static string ForWinLater8()
        {
            // Throws NullReferenceException if the key is missing. OSVersion's catch then logs it
            // and returns the partial text.
            return (string)
                Registry.LocalMachine
                    .OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")
                    .GetValue("ProductName");
        }

        public static bool HasInternetConnection
        {
            get
            {
                try
                {
                    // Success only means the DNS lookup resolved; no connection is opened. Any
                    // failure is treated as offline.
                    Dns.GetHostEntry("www.google.com");
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks if the process named processName allows checking-out licenses
        /// with the given release method.
        /// </summary>
        /// <param name="processName">The process name to check</param>
        /// <param name="method">The release method to check</param>
        /// <returns>true if the process allows checking-out with the given method, otherwise false.</returns>
        public static bool IsReleaseMethodAllowedToProcess(string processName, LicenseReleaseMethod method)
        {
            // Only Extension is restricted per process; every other release method is allowed for
            // any process name, including null.
            return method switch
            {
                LicenseReleaseMethod.Extension => IsReleaseMethodExtensionAllowedToProcess(processName),
                _ => true,
            };
        }

        // Process names are taken from the monitored-processes.csv under the SPM installation folder on Windows.
        private static readonly string[] processesAllowsExtensionReleaseMethod = new String[] { null, "", // for process not running and licenses that are not checked out (when in idle state)
            "ACAD", "ARCMAP", "ARCGLOBE", "ARCCATALOG", "ARCSCENE", "ARCGISPRO", "SLDWORKS", "MATLAB", "HARMONYENTERPRISE", "GEOPLUS1", "KINGDOM"};

        /// <summary>
        /// Checks if the process named processName allows checking-out licenses with Extension release method.
        /// </summary>
        /// <param name="processName">The process name to check</param>
        /// <returns>true if the process allows checking-out with Extension, otherwise false.</returns>
        public static bool IsReleaseMethodExtensionAllowedToProcess(string processName)
        {
            // Lookup is case-insensitive only because the input is upper-cased first; the list
            // entries must therefore stay upper-case. A null name stays null and matches the null
            // entry, so it returns true.
            return processesAllowsExtensionReleaseMethod.Contains(processName?.ToUpper());
        }
    }
}
