/*
 * Describes one parsed host for zone setup: its name, whether it is an IP address or DNS name, and
 * which protocols apply.
 */
using System;

namespace Configuration.Browser
{
    [Flags]
    public enum DomainType
    {
        DnsName, IpAddress
    }

    [Flags]
    public enum Protocol
    {
        Http = 1 << 0,
        Https = 1 << 1,
        Both = Http | Https
    }
    
    public class BrowserConfigurationDomain
    {
        public string Name { get; set; }
        public DomainType Type { get; set; }
        public Protocol SupportedProtocol { get; set; }
    }
}
