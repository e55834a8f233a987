/*
 * Builds registry paths under HKEY_USERS for the current user's SID and applies lists of value
 * entries to them. Save walks the entries in order: one with an int or non-empty text is written,
 * creating the key path if needed. One with neither is deleted, and its key is removed too once it
 * holds no values and no subkeys. Every path helper shares the SID prefix, so reads and writes
 * stay inside that user's hive.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.Principal;

namespace Configuration.Browser
{
    class RegistryService
    {
        private readonly string _currentUserUid;
        private readonly UrlParser _urlParser;

        public RegistryService()
        {
            _currentUserUid = GetCurrentUserUid();
            _urlParser = new UrlParser();
        }

        /// <summary>
        /// Entries are applied in sequence; an exception stops the loop after the earlier entries
        /// have already been applied.
        /// </summary>
        public void Save(IEnumerable<RegistryKey> registryKeys)
        {
            foreach (var key in registryKeys)
            {
                // An int of 0 still counts as a value; only a null int together with null or empty
                // text means delete.
                if (key.ValueInt == null && string.IsNullOrEmpty(key.ValueText))
                {
                    bool empty;
                    using (var subkey = Registry.Users.OpenSubKey(key.Key, true))
                    {
                        if (subkey == null)
                        {
                            // no such key
                            continue;
                        }

                        subkey.DeleteValue(key.ValueName, false);

                        empty = subkey.GetValueNames().Length == 0 && subkey.SubKeyCount == 0;
                    }

                    // deleting empty key
                    if (empty)
                    {
                        // Example: "...\Ranges\Range3" gives the parent "...\Ranges"; that parent
                        // must open, or the method throws before deleting.
                        var parentKey = key.Key.Substring(0, key.Key.LastIndexOf("\\", StringComparison.Ordinal));
                        using (var parent = Registry.Users.OpenSubKey(parentKey, true))
                        {
                            if (parent == null)
                            {
                                throw new InvalidOperationException($"failed to open '{parentKey}'");
                            }

                            Registry.Users.DeleteSubKey(key.Key, false);
                        }
                    }
                }
                else
                {
                    using (var subkey =
                        Registry.Users.CreateSubKey(key.Key, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (subkey == null)
                        {
                            throw new InvalidOperationException($"failed to open/create '{key.Key}' in registry");
                        }

                        if (key.ValueInt != null)
                        {
                            // Ints are stored as DWORD; an entry that carries both payloads writes
                            // only the int.
                            subkey.SetValue(key.ValueName, key.ValueInt, RegistryValueKind.DWord);
                        }
                        else if (!string.IsNullOrEmpty(key.ValueText))
                        {
                            subkey.SetValue(key.ValueName, key.ValueText, RegistryValueKind.String);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Settings key of zone 1, where the AutologinValueName value written by the configuration
        /// service lives.
        /// </summary>
        public string GetIntranetZoneKey() => $@"{_currentUserUid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet settings\Zones\1";

        public string GetDomainZoneKey(BrowserConfigurationDomain domain)
        {
            var host = _urlParser.ExtractDomainRegistryKey(domain.Name);
            // Example: host a.b.example.com becomes "...\ZoneMap\Domains\example.com\b\a" through
            // ExtractDomainRegistryKey.
            return $@"{_currentUserUid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet settings\ZoneMap\Domains\{host}";
        }

        public string GetIntranetRangesKey()
            => $@"{_currentUserUid}\SOFTWARE\Microsoft\Windows\CurrentVersion\Internet settings\ZoneMap\Ranges";

        public string GetIntranetRangeKey(int number)
            => $@"{GetIntranetRangesKey()}\Range{number}";

        /// <summary>
        /// SID string of the process's Windows identity (its name under Mono); throws when it has none.
        /// </summary>
        private static string GetCurrentUserUid()
        {
            var user = WindowsIdentity.GetCurrent();
            try { _ = user.User; } catch (NotImplementedException) { return user.Name; } // Mono has no SIDs: key HKU by user name
            if (user.User == null)
            {
                throw new InvalidOperationException("failed to find current user");
            }

            return user.User.Value;
        }
    }
}
