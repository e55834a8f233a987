/*
 * Builds LDAP search filter strings: fixed container filters, membership filters and OR/AND
 * filters over lists of values. EscapeLdapFilter turns special characters into backslash hex
 * escapes before values go into a filter, and ToLdapBinaryData writes raw bytes the same way.
 */
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace SeltaNo.Shared.Ldap
{
    public static class LdapFilters
    {
        /// <summary>
        /// Matches entries that have none of the listed person, user or computer classes, which is
        /// how containers are told apart here.
        /// </summary>
        public const string OnlyContainer = @"(&(!(objectClass=user))(!(objectClass=computer))(!(objectClass=organizationalPerson))(!(objectClass=person))(!(objectClass=inetOrgPerson)))";

        public static string OnlyContainersInGroup(string groupDn) =>
            $"(&(!(objectClass=user))(!(objectClass=computer))(!(objectClass=organizationalPerson))(!(objectClass=person))(!(objectClass=inetOrgPerson))(memberOf={EscapeLdapFilter(groupDn)}))";

        /// <summary>
        /// With a non-empty rid the filter also matches entries whose primaryGroupID equals it; rid
        /// is inserted unescaped.
        /// </summary>
        public static string ChildrenOfGroup(string rid, string dn)
        {
            return string.IsNullOrEmpty(rid) ? $"(memberOf={EscapeLdapFilter(dn)})" : $"(|(memberOf={EscapeLdapFilter(dn)})(primaryGroupID={rid}))";
        }

        /// <summary>
        /// Used for eDirectory group expansion, where members list their groups in groupMembership.
        /// </summary>
        public static string EDirectoryChildrenOfGroup(string dn) => $"(groupMembership={EscapeLdapFilter(dn)})";

        /// <summary>
        /// With no values, only the class OR is built; otherwise both ORs are ANDed, and empty
        /// objectClasses then give "(&amp;(|)(|(cn=a)))".
        /// </summary>
        public static string MakeFilter(IReadOnlyCollection<string> elementValues, IEnumerable<string> objectClasses,
            string searchField)
        {
            return elementValues.Count == 0
                ? "(|" +
                  string.Join("", objectClasses.Select(c => $"(objectClass={EscapeLdapFilter(c)})")) +
                  ")"
                : "(&(|" +
                  string.Join("", objectClasses.Select(c => $"(objectClass={EscapeLdapFilter(c)})")) +
                  ")(|" +
                  string.Join("", elementValues.Select(e => $"({EscapeLdapFilter(searchField)}={EscapeLdapFilter(e)})")) +
                  "))";
        }

        /// <summary>
        /// Each value goes through mapper before insertion; searchField is written as given, e.g.
        /// values a and b on "cn" give "(|(cn=a)(cn=b))".
        /// </summary>
        public static string MakeFilter<T>(IEnumerable<T> elementValues, string searchField, System.Func<T,string> mapper)
        {
            return "(|" +
                   string.Join("", elementValues.Select(mapper).Select(e => $"({searchField}={e})")) +
                   ")";
        }

        public static string MakeStringFilter(IEnumerable<string> elementValues, string searchField)
        {
            return MakeFilter(elementValues, searchField, EscapeLdapFilter);
        }

        public static string MakeBinaryFilter(IEnumerable<byte[]> attributeValues, string attributeName)
        {
            return MakeFilter(attributeValues, attributeName, ToLdapBinaryData);
        }

        /// <summary>
        /// Each byte becomes a backslash and two lowercase hex digits, so bytes 0x01 and 0xAB give
        /// "\01\ab".
        /// </summary>
        private static string ToLdapBinaryData(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                sb.AppendFormat("\\{0:x2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Special characters are escaped using a backslash (\) as the escape character.
        /// </summary>
        /// <param name="searchFilter">Search String</param>
        public static string EscapeLdapFilter(string searchFilter)
        {
            // For example, "a*(b)" becomes "a\2a\28b\29"; characters not listed pass through
            // unchanged.
            StringBuilder sb = new StringBuilder();
            foreach (var c in searchFilter)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\5c"); // escaping the escaping symbol!
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0': // escaping the NULL char
                        sb.Append(@"\00");
                        break;
                    // Slashes are escaped as well, so a value containing a DN path cannot add
                    // structure to the filter.
                    case '/':
                        sb.Append(@"\2f");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
