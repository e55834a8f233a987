/*
 * Extension methods over ILdapData that read attribute values, build security identifiers, gather
 * a fixed set of user properties, and sort a directory entry into an LdapEntityType. GetValue
 * returns the last value of an attribute, or an empty string when there is none, and GetSidValue
 * and TryGetPrimaryGroup build on it. GetLdapEntityType tests the entry's single schema class
 * against known names through IsSchema. It ends with a skip list and the sync type, returning null
 * for classes it will not map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using log4net;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;

namespace SeltaNo.Shared.Ldap

{
    public static class LdapDataExt
    {
		private static readonly ILog Logger = LogManager.GetLogger(typeof(LdapDataExt));

		#region Constants
		/// <summary>
		/// Classes listed here make GetLdapEntityType return null with only a debug log. The list
		/// is checked only after every mapped class has failed to match, and List.Contains compares
		/// strings case-sensitively.
		/// </summary>
		private static readonly IList<string> KnownUnhandledClassNames = new List<string>
        {
            "foreignSecurityPrincipal",
            "trustedDomain",
            "mSSMSServerLocatorPoint",
            "mSSMSSite",
            "mSSMSManagementPoint",
            "mSSMSRoamingBoundaryRange",
            "rpcContainer",
            "samServer",
            "serviceConnectionPoint",
            "msImaging-PSPs",
            "groupPolicyContainer",
            "dnsZone",
            "fileLinkTracking",
            "nTFRSSettings",
            "msDFSR-GlobalSettings",
            "dfsConfiguration",
            "domainPolicy",
            "msExchSystemObjectsContainer",
            "lostAndFound",
            "infrastructureUpdate",
            "volume",
            "rIDManager",
            "msWMI-Som",
            "contact",
            "ipsecNegotiationPolicy",
            "ipsecISAKMPPolicy",
            "ipsecFilter",
            "ipsecNFA",
            "ipsecPolicy",
            "secret",
            "msDS-App-Configuration",
            "msDS-QuotaContainer",
            "msRTCSIP-Service",
            "msDS-PasswordSettingsContainer",
            "msieee80211-Policy",
            "wquinn-Container",
            "msExchDynamicDistributionList",
            "publicFolder",
            "device",
            "msDS-DeviceContainer",
            "ncpServer",
            "ndsPredicateStats",
            "ldapServer",
            "ldapGroup",
            "httpServer",
            "sASService",
            "nDSPKIKeyMaterial",
            "snmpGroup",
            "sASSecurity",
            "nDSPKICertificateAuthority",
            "nDSPKISDKeyAccessPartition",
            "nDSPKISDKeyList",
            "mASVSecurityPolicy",
            "sASLoginMethodContainer",
            "sASNMASLoginMethod",
            "sASLoginPolicy",
            "sasPostLoginMethodContainer",
            "ndspkiContainer",
            "ndspkiCRLConfiguration",
            "cRLDistributionPoint",
            "ndspkiContainer",
            "sssServerPolicies",
        };

        /// <summary>
        /// Attributes read by GetUserProperties, in this order. The result dictionary ignores case
        /// and uses Add, so two names here equal except for case would throw.
        /// </summary>
        private static readonly IList<string> LdapPropertiesToSync = new List<string>
        {
            "userPrincipalName",
            "sAMAccountName",
            "mail",
            "cn",
            "givenName",
            "sn",
            "displayName",
            "telephoneNumber",
            "title",
            "department",
            "description",
            "physicaldeliveryofficename",
            "whenCreated",
            "whenChanged",
            "ou",
        };
        #endregion

        public static string GetValue(this ILdapData entry, string name)
        {
            // A null entry short-circuits the chain to null, and an empty value array gives null
            // from LastOrDefault; both become String.Empty. Values ["a","b"] give "b".
            return entry?.GetValues(name)
                       .LastOrDefault() ?? String.Empty;
        }

        public static string GetDn(this ILdapData ldapData)
        {
            // Only leading and trailing slashes are removed, so "/cn=x,dc=y/" becomes "cn=x,dc=y".
            // A null entry or Path gives null.
            return ldapData?.Path?.Trim('/');
        }

        public static SecurityIdentifier GetSidValue(this ILdapData entry, string name)
        {
            // An absent attribute or null entry gives an empty string here, which the
            // SecurityIdentifier constructor rejects along with malformed text. The catch turns
            // either case into null.
            string val = entry.GetValue(name);

            try
            {
                return new SecurityIdentifier(val);
            }
            catch
            {
                return null;
            }
        }

        public static string[] GetGroups(this ILdapData entry)
        {
            // Returns the raw values with no fallback, unlike GetValue.
            return entry.GetValues("memberof");
        }

        public static SecurityIdentifier TryGetPrimaryGroup(this ILdapData entry)
        {
            try
            {
                // The primary group SID is the account's domain SID with primaryGroupID appended
                // as the last part. For example, a domain of S-1-5-21-1-2-3 and an ID of 513 give
                // S-1-5-21-1-2-3-513.
                SecurityIdentifier sidObj = entry.GetSidValue("objectSid");
                string primaryGroupId = entry.GetValue("primaryGroupID");

                // A missing primaryGroupID leaves a trailing "-", and a SID with no account domain
                // leaves an empty prefix. Either way the constructor throws and the catch returns
                // null.
                return sidObj != null
                    ? new SecurityIdentifier($"{sidObj.AccountDomainSid}-{primaryGroupId}")
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public static Dictionary<string, string> GetUserProperties(this ILdapData entry)
        {
            var userPropertyWrappers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in LdapPropertiesToSync)
            {
                // Values of a multi-valued attribute are joined with single spaces, so ["a","b"]
                // becomes "a b".
                var propValue = string.Join(" ", entry.GetValues(property));

                // Whitespace-only values pass this check and are still added after trimming, as
                // empty strings.
                if (string.IsNullOrEmpty(propValue))
                {
                    continue;
                }

                propValue = propValue.Trim();
                // Strips the ASCII record and unit separator characters (0x1E and 0x1F) anywhere
                // in the value.
                propValue = Regex.Replace(propValue, "[\x1E-\x1F]", string.Empty);
                userPropertyWrappers.Add(property, propValue);
            }

            return userPropertyWrappers;
        }

        public static bool IsContainer(this LdapEntityType entityType)
        {
            // Everything other than User and Computer counts as a container, including BaseEntity
            // and both group kinds.
            return entityType != LdapEntityType.User &&
                   entityType != LdapEntityType.Computer;
        }

        public static LdapEntityType? GetLdapEntityType(this ILdapData entry, LdapSyncType ldapSyncType)
        {
            var schemaClassName = entry.SchemaClass;

            // IsSchema compares against one SchemaClass value, so at most one of these names can
            // match. Their order matters only against the fallbacks at the end.
            if (entry.IsSchema("Country"))
            {
                return LdapEntityType.OrganizationalUnit;
            }
            if (entry.IsSchema("Organization"))
            {
                return LdapEntityType.OrganizationalUnit;
            }
            if (entry.IsSchema("organizationalUnit"))
            {
                return LdapEntityType.OrganizationalUnit;
            }
            if (entry.IsSchema("container"))
            {
                return LdapEntityType.OrganizationalUnit;
            }
            if (entry.IsSchema("builtinDomain"))
            {
                return LdapEntityType.OrganizationalUnit;
            }
            if (entry.IsSchema("group"))
            {
                // Only the first groupType value is read. Convert.ToInt32 throws on non-numeric
                // text, and nothing here catches it.
                var groupType = entry.GetValues("groupType")
                                     .FirstOrDefault();

                if (!string.IsNullOrEmpty(groupType))
                {
                    // Security-enabled groups have the top bit set, so they read as negative. For
                    // example, 0x80000000 | 2 is -2147483646. Any value not listed falls to Group.
                    switch (Convert.ToInt32(groupType))
                    {
                        case -2147483646: /* member of security global group */
                        case -2147483644: /* member of security local group */
                        case -2147483643: /* BuiltIn group */
                        case -2147483640: /* member of security universal group */
                            return LdapEntityType.Group;
                        case 2:           /* member of distribution global group */
                        case 4:           /* member of distribution local group */
                        case 8:           /* member of distribution universal group */
                            return LdapEntityType.DistributionGroup;
                        default:
                            return LdapEntityType.Group;
                    }
                }
                else
                {
                    /* for Posix groups */
                    return LdapEntityType.Group;
                }
            }

            if (entry.IsSchema("computer"))
            {
                return LdapEntityType.Computer;
            }
            if (entry.IsSchema("user"))
            {
                return LdapEntityType.User;
            }
            if (entry.IsSchema("organizationalPerson") ||
                entry.IsSchema("inetOrgPerson") ||
                entry.IsSchema("person"))
            {
                return LdapEntityType.User;
            }
            else if (entry.IsSchema("groupOfUniqueNames") ||
                     entry.IsSchema("groupOfNames"))
            {
                return LdapEntityType.Group;
            }

            /* Base Entity */
            if (entry.IsSchema("domainDNS") ||
                entry.IsSchema("top") ||
                schemaClassName.IsNullOrEmpty())
            {
                // The empty-class case can only be caught here, because IsSchema returns false for
                // every name when SchemaClass is empty.
                return LdapEntityType.BaseEntity;
            }

            if (entry.IsSchema("extensibleObject"))
            {
                return LdapEntityType.OrganizationalUnit;
            }

            // The case-sensitive lookup means "Contact" misses "contact" and goes on to the
            // sync-type check.
            if (KnownUnhandledClassNames.Contains(schemaClassName))
            {
                Logger.Debug($"Entry {entry.Name} has SchemaClassName {schemaClassName}, which is known unhandled class names and will be skipped. return NULL");
                return null;
            }

            // HasFlag is true only when every bit of LdapSyncType.All is set in ldapSyncType.
            // Unknown classes then map to OrganizationalUnit instead of being dropped.
            if (ldapSyncType.HasFlag(LdapSyncType.All))
            {
                Logger.Debug($"Entry {entry.Name} has SchemaClassName {schemaClassName}, which is unknown to the system and will be considered as custom schema object. return (OrganizationalUnit)");
                return LdapEntityType.OrganizationalUnit;
            }

            // Without that flag, unknown classes are logged at warning level and skipped.
            Logger.Warn($"Entry {entry.Name} has SchemaClassName {schemaClassName}, which is unknown to the system. return NULL");
            return null;
        }

        private static bool IsSchema(this ILdapData entry, string schemaClassName)
        {
            var className = entry.SchemaClass;
            // This guard keeps the Equals call below from running on a null class name.
            if (string.IsNullOrEmpty(className))
            {
                return false;
            }
            // The comparison ignores case, so a class of "Top" or "GROUP" matches the lowercase
            // names used above.
            return entry.SchemaClass.Equals(schemaClassName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
