/*
 * Pairs a host name with a time zone string; visible only inside this assembly.
 */
namespace BravaTia.Server.VO
{
    internal class HostTimezone
    {
        public string HostName { get; set; }
        public string TimeZone { get; set; }
    }
}
