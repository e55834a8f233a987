/*
 * Static helpers for dates, IP addresses, the Windows administrator role and paths. The class is
 * not sealed because the ULM namespace re-exposes it through an empty subclass.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace QuadeVex.BravaTia.Shared
{
    public class Tools
    {
        private static readonly DateTime UnixStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FirstDayOfMonth(DateTime date)
        {
            // The time of day is dropped, and the Kind comes back Unspecified.
            return new DateTime(date.Year, date.Month, 1);
        }

        /// <summary>Weeks start on Monday: Sunday the 14th gives Monday the 8th at midnight.</summary>
        public static DateTime FirstDayOfWeek(DateTime date)
        {
            int day = (int)date.DayOfWeek;
            // Monday (1) gives AddDays(0), and Wednesday (3) gives AddDays(-2).
            return date.Date.AddDays(1 - (day == 0 ? 7 : day));
        }

        /// <summary>Times travel in messages as milliseconds since 1970-01-01 UTC.</summary>
        public static double Date2Num(DateTime date)
        {
            // A Local or Unspecified date is converted from local time before the offset from 1970
            // is taken.
            return date.ToUniversalTime().Subtract(UnixStart).TotalMilliseconds;
        }

        public static DateTime Num2Date(double milliseconds)
        {
            // The inverse of Date2Num, handing back local time.
            return UnixStart.AddMilliseconds(milliseconds).ToLocalTime();
        }

        public static bool IsIPAddressFormat(string address)
        {
            IPAddress ip;
            return IPAddress.TryParse(address, out ip);
        }

        /// <summary>The host's first IPv4 address, or "".</summary>
        public static string ResolveHostName(string hostName)
        {
            // Lookup failures throw from Dns rather than returning ""; IPv6 addresses are skipped.
            foreach (IPAddress address in Dns.GetHostAddresses(hostName))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }
            return "";
        }

        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string OSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        /// <summary>Expands %UserDocuments% and environment variables such as %TEMP%.</summary>
        public static string TranslatePath(string path)
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // %UserDocuments% is replaced first because it is not an environment variable;
            // ExpandEnvironmentVariables leaves unknown names as they are.
            return Environment.ExpandEnvironmentVariables(path.Replace("%UserDocuments%", documents));
        }
    }
}
