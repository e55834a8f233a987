/*
 * Adds a host to the current user's local intranet zone in the Windows registry and can undo that.
 * Configure parses the URL and, for an IP address, picks a ZoneMap range number, reusing one whose
 * :Range value already names the host and otherwise taking the lowest free one. It then reads the
 * values it is about to touch, hands them to BackupStorage, and only after that writes the new
 * values through RegistryService. Restore feeds the backup string back through BackupStorage into
 * the same Save path, so values recorded as absent are deleted again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Configuration.Browser
{
    public class IeConfigurationService
    {
        private readonly UrlParser _urlParser;
        /// <summary>
        /// Builds per-user paths under HKEY_USERS and performs every write; the reads in this class
        /// go straight to Registry.Users using the same paths.
        /// </summary>
        private readonly RegistryService _registryService;
        private readonly BackupStorage _backupStorage;
        
        // main registries 
        private const string AutologinValueName = "1A00";
        private const int AutologinValue = 0;
        private const string HttpValueName = "http";
        private const string HttpsValueName = "https";
        // additional values
        private const string RangeValueName = ":Range";
        /// <summary>
        /// Written as the DWORD for each enabled protocol under a domain or range key, mapping that
        /// entry to zone 1.
        /// </summary>
        private const int IntranetProtocolEnabledConst = 1;

        public IeConfigurationService()
        {
            _urlParser = new UrlParser();
            _registryService = new RegistryService();
            _backupStorage = new BackupStorage();
        }

        /// <summary>
        /// Returns the backup string made before any write; pass it to Restore to undo. The range
        /// number is chosen once and used for both the backup and the write, so both address the
        /// same RangeN key. UrlParser throws ArgumentNullException for a null or empty url.
        /// </summary>
        public string Configure(string url)
        {
            var fullDomain = _urlParser.ExtractDomain(url);
            int? rangeNumber = fullDomain.Type == DomainType.IpAddress
                ? FindRangeNumberForDomain(fullDomain)
                : (int?)null;

            // Must run before Save, because it reads the values that Save is about to overwrite.
            var backup = MakeBackup(fullDomain, rangeNumber);

            _registryService.Save(GetTrustedConfigurationRegistries(fullDomain, rangeNumber));

            return backup;
        }

        /// <summary>
        /// Writes back the entries recorded by Configure; entries with no int and no text are
        /// deleted by RegistryService.Save rather than written.
        /// </summary>
        public void Restore(string backup)
        {
            var keys = _backupStorage.LoadFromBackup(backup);

            _registryService.Save(keys);
        }

        private string MakeBackup(BrowserConfigurationDomain domain, int? rangeNumber)
        {
            var registryKeys = GetCurrentRegistryKeys(domain, rangeNumber);

            return _backupStorage.SaveToBackup(registryKeys, domain);
        }

        /// <summary>
        /// The DNS reader is lazy, so ToArray forces every registry read to happen now, before
        /// Configure starts writing. rangeNumber has a value here because Configure computes one
        /// for every IP-address domain.
        /// </summary>
        private RegistryKey[] GetCurrentRegistryKeys(BrowserConfigurationDomain domain, int? rangeNumber)
            => domain.Type == DomainType.IpAddress
                ? ReadIpAddressDomainSettings(rangeNumber.Value)
                : ReadDnsDomainSettings(domain).ToArray();

        private RegistryKey[] ReadIpAddressDomainSettings(int rangeNumber)
        {
            var registryKey = _registryService.GetIntranetRangeKey(rangeNumber);

            // A missing range key yields null here; the overload then records every range value as
            // null, so a later Restore deletes them and the emptied key.
            using (var subkeyRegistry = Registry.Users.OpenSubKey(registryKey, false))
                return ReadIpAddressDomainSettings(subkeyRegistry, registryKey);
        }

        private int FindRangeNumberForDomain(BrowserConfigurationDomain domain)
        {
            var key = _registryService.GetIntranetRangesKey();
            using (var subkeys = Registry.Users.OpenSubKey(key, false))
            {
                if (subkeys == null)
                {
                    // no range registries
                    return 1;
                }

                foreach (var subkeyName in subkeys.GetSubKeyNames())
                {
                    using (var registry = subkeys.OpenSubKey(subkeyName, false))
                    {
                        if (registry == null)
                        {
                            // failed to load registry somehow
                            throw new InvalidOperationException("failed to load registry " + subkeyName);
                        }

                        // Object.Equals on the stored value means only a string value with exactly
                        // the same text, compared case-sensitively, matches the host name.
                        if (registry.GetValue(RangeValueName)?.Equals(domain.Name) == true)
                        {
                            var rangeNumber = TryParseRangeNumberFromKey(subkeyName);

                            // A matching subkey whose name has no number left after removing
                            // "Range" falls back to 1.
                            return rangeNumber ?? 1;
                        }
                    }
                }

                return GetFirstFreeRangeNumber(subkeys);
            }
        }

        /// <summary>
        /// Reads the http and https values of the domain's ZoneMap key and the zone-1
        /// AutologinValueName value; any value that is absent reads as null.
        /// </summary>
        private IEnumerable<RegistryKey> ReadDnsDomainSettings(BrowserConfigurationDomain domain)
        {
            var registryKey = _registryService.GetDomainZoneKey(domain);
            var intranetZone = _registryService.GetIntranetZoneKey();

            yield return new RegistryKey
            {
                Key = registryKey,
                ValueInt = ReadIntFromRegistry(registryKey, HttpValueName),
                ValueName = HttpValueName
            };
            yield return new RegistryKey
            {
                Key = registryKey,
                ValueInt = ReadIntFromRegistry(registryKey, HttpsValueName),
                ValueName = HttpsValueName
            };
            // The intranet zone value is backed up too, because GetIntranetProtocolSupport always
            // overwrites it.
            yield return new RegistryKey
            {
                Key = intranetZone,
                ValueInt = ReadIntFromRegistry(intranetZone, AutologinValueName),
                ValueName = AutologinValueName
            };
        }

        /// <summary>
        /// Records :Range as text and the protocol values as ints; a value stored with another
        /// registry type reads as null through the as casts.
        /// </summary>
        private RegistryKey[] ReadIpAddressDomainSettings(Microsoft.Win32.RegistryKey subkeyRegistry, string registryKey)
        {
            var intranetZone = _registryService.GetIntranetZoneKey();

            return new[]
            {
                new RegistryKey
                {
                    Key = registryKey,
                    ValueName = RangeValueName,
                    ValueText = subkeyRegistry?.GetValue(RangeValueName) as string
                },
                new RegistryKey
                {
                    Key = registryKey,
                    ValueName = HttpsValueName,
                    ValueInt = subkeyRegistry?.GetValue(HttpsValueName) as int?
                },
                new RegistryKey
                {
                    Key = registryKey,
                    ValueName = HttpValueName,
                    ValueInt = subkeyRegistry?.GetValue(HttpValueName) as int?
                },
                new RegistryKey
                {
                    Key = intranetZone,
                    ValueInt = ReadIntFromRegistry(intranetZone, AutologinValueName),
                    ValueName = AutologinValueName
                },
            };
        }

        /// <summary>
        /// A DNS name gets its protocol values under its ZoneMap\Domains key, while an IP address
        /// also gets a :Range entry under its RangeN key.
        /// </summary>
        private IEnumerable<RegistryKey> GetTrustedConfigurationRegistries(BrowserConfigurationDomain domain,
            int? pageNumber)
        {
            if (domain.Type != DomainType.IpAddress)
            {
                return GetIntranetConfigurationForDnsDomain(domain);
            }

            return GetIntranetConfigurationForIpAddress(domain, pageNumber.Value);
        }

        private IEnumerable<RegistryKey> GetIntranetConfigurationForDnsDomain(BrowserConfigurationDomain domain)
        {
            var registryKey = _registryService.GetDomainZoneKey(domain);

            return GetIntranetProtocolSupport(domain, registryKey);
        }

        private IEnumerable<RegistryKey> GetIntranetConfigurationForIpAddress(BrowserConfigurationDomain domain,
            int rangeNumber)
        {
            var registryKey = _registryService.GetIntranetRangeKey(rangeNumber);
            // This :Range value binds the RangeN key to the address; FindRangeNumberForDomain
            // looks for exactly this value on later runs.
            yield return new RegistryKey
            {
                Key = registryKey,
                ValueText = domain.Name,
                ValueName = RangeValueName
            };

            foreach (var innerKey in GetIntranetProtocolSupport(domain, registryKey))
            {
                yield return innerKey;
            }
        }

        /// <summary>
        /// Example: subkeys Range1, Range2, Range4 and Other give the set {1, 2, 4}, so 3 is
        /// returned; names that don't parse are ignored.
        /// </summary>
        private static int GetFirstFreeRangeNumber(Microsoft.Win32.RegistryKey registry)
        {
            var rangeNumbers = new HashSet<int>(registry.GetSubKeyNames()
                .Select(TryParseRangeNumberFromKey)
                .Where(r => r.HasValue)
                .Select(r => r.Value));

            return Enumerable.Range(1, 10000000).First(i => !rangeNumbers.Contains(i));
        }

        /// <summary>
        /// Removes every occurrence of "Range" and parses what remains: "Range12" gives 12, "Other"
        /// gives null.
        /// </summary>
        private static int? TryParseRangeNumberFromKey(string rangeKey)
            => int.TryParse(rangeKey.Replace("Range", ""), out var number)
                ? (int?)number
                : null;

        /// <summary>
        /// Protocol.Both has both flag bits set, so it yields an http and an https entry, each set
        /// to 1 under the given key.
        /// </summary>
        private IEnumerable<RegistryKey> GetIntranetProtocolSupport(BrowserConfigurationDomain domain,
            string registryKey)
        {
            if (domain.SupportedProtocol.HasFlag(Protocol.Http))
            {
                yield return new RegistryKey
                {
                    Key = registryKey,
                    ValueInt = IntranetProtocolEnabledConst,
                    ValueName = HttpValueName
                };
            }

            if (domain.SupportedProtocol.HasFlag(Protocol.Https))
            {
                yield return new RegistryKey
                {
                    Key = registryKey,
                    ValueInt = IntranetProtocolEnabledConst,
                    ValueName = HttpsValueName
                };
            }

            yield return new RegistryKey
            {
                Key = _registryService.GetIntranetZoneKey(),
                ValueInt = 0,
                ValueName = AutologinValueName
            };
        }

        /// <summary>
        /// Returns null when the key is missing, the value is absent, or the value is not stored as
        /// an int.
        /// </summary>
        private static int? ReadIntFromRegistry(string key, string valueName)
        {
            using (var registryKey = Registry.Users.OpenSubKey(key))
            {
                return registryKey?.GetValue(valueName) as int?;
            }
        }
    }
}
