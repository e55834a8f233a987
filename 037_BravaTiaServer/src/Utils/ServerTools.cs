using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.Utils
{
    /// <summary>
    /// Conversions and lookups shared by the listeners, the request processors and the logic.
    /// </summary>
    public static class ServerTools
    {
        /// <summary>Text that is not an integer gives -1 (BravaTia.Shared.Tools).</summary>
        public static int ConvertToInt(string value) => BravaTia.Shared.Tools.ConvertToInt(value);

        /// <summary>"true"/"false" (any case); anything else gives false.</summary>
        public static bool ConvertToBool(string value) => BravaTia.Shared.Tools.ConvertToBool(value);

        /// <summary>A time of day such as "03:00"; text that is not a time gives zero.</summary>
        public static TimeSpan ConvertToTimespan(string value) => BravaTia.Shared.Tools.ConvertToTimespan(value);

        /// <summary>For example 1 day 2:03:04 gives "1 days 02:03:04" and 5 minutes "00:05:00".</summary>
        public static string GetTimeSpanDescription(TimeSpan timeSpan)
        {
            string time = timeSpan.ToString(@"hh\:mm\:ss");
            return timeSpan.Days > 0 ? $"{timeSpan.Days} days {time}" : time;
        }

        /// <summary>
        /// True when the UTC time falls, in the given time zone, on a weekday marked as a work day.
        /// </summary>
        public static bool IsInWorkDay(DateTime dateUTC, TimeZoneInfo timeZone, List<JALDERENWeekDay> workdays)
        {
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateUTC, DateTimeKind.Utc), timeZone ?? TimeZoneInfo.Utc);
            JALDERENWeekDay day = workdays?.FirstOrDefault(d => d.GetDayOfWeek() == local.DayOfWeek);
            return day != null && day.IsWorkDay == '1';
        }

        /// <summary>The largest sample rate, in seconds, of the customer's enabled licence servers.</summary>
        public static int GetMaxLicenseSampleInterval(string customerName)
        {
            return new LicenseServerRepository(customerName).GetMaxSampleInterval();
        }

        /// <summary>
        /// IDs of the licence servers whose "server_&lt;description&gt;" resource the session's user
        /// is denied. Empty without ACL or without a session.
        /// </summary>
        public static List<int> GetDenyServersList(LoginSession session, bool useACL, string customerName)
        {
            var denied = new List<int>();
            if (!useACL || session?.SessionUser?.ID == null)
                return denied;

            IList<Resource> serverResources = new ResourceRepository(customerName).GetResourcesStartingWith("server_");
            using (var dbSession = SessionProducer.Instance.OpenSession(customerName))
            {
                foreach (Resource resource in serverResources.Where(r => r.ServerID.HasValue))
                {
                    if (ResourceManager.ResourcePermitted(resource.Name, session.SessionUser.ID.Value, dbSession) == ACLPermissionType.Deny)
                        denied.Add(resource.ServerID.Value);
                }
            }
            return denied;
        }

        /// <summary>
        /// The login session of this user from this address and source, made when there is none;
        /// returns its ID.
        /// </summary>
        public static string VerifySessionID(string senderIP, UserHeader user, SessionCreationSource source, string customerName)
        {
            LoginSession session = CustomerMapper.Map[customerName].LoginSessions.GetOrAdd(user.ID.Value, senderIP, source,
                () => new LoginSession(Guid.NewGuid().ToString(), senderIP, user, DateTime.UtcNow, source));
            session.LastModifyDate = DateTime.UtcNow;
            return session.SessionID;
        }

        /// <summary>The tier of the server's own licence (customer "none"): Light.</summary>
        public static bool IsLightVersion()
        {
            return BravaTiaLicensingManager.Instance(CustomerMapper.noneCustomerId).BravaTiaLicenseType == BravaTiaLicenseTypes.Light;
        }

        /// <summary>The tier of the server's own licence (customer "none"): Live Monitoring.</summary>
        public static bool IsLiveMonitoringVersion()
        {
            return BravaTiaLicensingManager.Instance(CustomerMapper.noneCustomerId).BravaTiaLicenseType == BravaTiaLicenseTypes.LiveMonitoring;
        }

        /// <summary>The bytes of an embedded resource of this assembly, or null when it is absent.</summary>
        public static byte[] ExtractResource(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
