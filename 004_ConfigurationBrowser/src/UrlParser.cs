using System;
using System.Linq;
using System.Net;

namespace Configuration.Browser
{
    public class UrlParser
    {
        public BrowserConfigurationDomain ExtractDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            return ParseCore(url);
        }

        private static BrowserConfigurationDomain ParseCore(string url)
        {
            var uri = new UriBuilder(url);
            if (!string.IsNullOrEmpty(uri.Uri.DnsSafeHost))
            {
                var schema = url.IndexOf(uri.Uri.Scheme + "://", 0, StringComparison.OrdinalIgnoreCase) >= 0
                    ? uri.Uri.Scheme
                    : string.Empty;
                var protocol = ParseSchema(schema);

                return new BrowserConfigurationDomain
                {
                    Name = uri.Uri.DnsSafeHost,
                    Type = IsIpAddress(uri.Uri.DnsSafeHost) ? DomainType.IpAddress : DomainType.DnsName,
                    SupportedProtocol = protocol
                };
            }

            var rawDomainName = ParseDomainNameFromRawText(url);
            return new BrowserConfigurationDomain
            {
                Name = rawDomainName,
                Type = IsIpAddress(rawDomainName) ? DomainType.IpAddress : DomainType.DnsName,
                SupportedProtocol = Protocol.Both
            };
        }

        /// <summary>
        /// Example: "host:8080/path" has ':' at 4 and '/' at 9, so "host" is returned.
        /// </summary>
        private static string ParseDomainNameFromRawText(string url)
        {
            var pathIndex = url.IndexOf('/');
            var portIndex = url.IndexOf(':');

            if (pathIndex == -1 && portIndex == -1)
            {
                // no port, no path
                return url;
            }

            if (pathIndex == -1)
            {
                // no path
                return url.Substring(0, portIndex);
            }

            if (portIndex == -1)
            {
                // no port
                return url.Substring(0, pathIndex);
            }

            // have both
            return url.Substring(0, Math.Min(portIndex, pathIndex));
        }

        private static Protocol ParseSchema(string schema)
        {
            if (string.IsNullOrEmpty(schema))
            {
                return Protocol.Both;
            }

            if (schema.Equals("http", StringComparison.OrdinalIgnoreCase))
            {
                return Protocol.Http;
            }

            if (schema.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return Protocol.Https;
            }

            // Any other scheme, such as ftp, maps to Both.
            return Protocol.Both;
        }

        /// <summary>
        /// Example: "a.b.example.com" splits into four parts, giving root "example.com" and
        /// reversed subdomains "b\a", so "example.com\b\a"; two parts or fewer return the input
        /// unchanged.
        /// </summary>
        public string ExtractDomainRegistryKey(string domain)
        {
            var domainParts = domain.Split('.');
            if (domainParts.Length <= 2)
            {
                return domain;
            }

            var rootDomainName = string.Join(".", domainParts.Skip(domainParts.Length - 2).Take(2));
            var subDomainNames = string.Join(@"\", domainParts.Take(domainParts.Length - 2).Reverse());

            return $"{rootDomainName}\\{subDomainNames}";
        }

        /// <summary>
        /// Any text IPAddress.TryParse accepts, IPv4 or IPv6, makes the domain type IpAddress.
        /// </summary>
        private static bool IsIpAddress(string domain)
            => IPAddress.TryParse(domain, out var unused);
    }
}
