/*
 * String helpers for distinguished names and LDAP URIs. GetParentDn and ExtractName both keep only
 * the text after the last '/', then split at the first comma that is not escaped with a backslash.
 * GetParentsDn calls GetParentDn repeatedly to walk up the tree, and GetCurrentAndParentsDn
 * appends the input after its ancestors. The two Uri helpers repeat the path parsing in
 * DirectoryEntryExt; ExtractDnFromUri also trims slashes and accepts null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace SeltaNo.Shared.Ldap
{
    public class DistinguishedName
    {
        /// <summary>
        /// All members are static, so the private constructor keeps the type from being
        /// instantiated.
        /// </summary>
        private DistinguishedName()
        {

        }

        public static string GetParentDn(string elementDistinguishedName)
        {
            if (string.IsNullOrEmpty(elementDistinguishedName))
                return string.Empty;
            var noPrefixElementDistinguishedName = elementDistinguishedName.Trim('/');
            var namesIndex = noPrefixElementDistinguishedName.LastIndexOf("/", StringComparison.Ordinal);
            noPrefixElementDistinguishedName = noPrefixElementDistinguishedName.Substring(namesIndex + 1);
            // The lookbehind skips escaped commas, so "cn=Doe\, John,ou=x" splits after "John".
            // For "cn=a,ou=b,dc=c" the match is at 4 and the parent is "ou=b,dc=c"; a single RDN
            // such as "dc=c" has no match and returns empty, which ends the walk in GetParentsDn.
            var nameMatch = Regex.Match(noPrefixElementDistinguishedName, "(?<!\\\\),");
            if (!nameMatch.Success)
                return string.Empty;
            // A trailing comma such as "cn=a," leaves nothing after it, so the result is empty.
            if (noPrefixElementDistinguishedName.Length <= nameMatch.Index + 1)
                return string.Empty;
            return noPrefixElementDistinguishedName.Substring(nameMatch.Index + 1);
        }

        public static string ExtractName(string elementDistinguishedName)
        {
            if (string.IsNullOrEmpty(elementDistinguishedName))
                return string.Empty;
            var noPrefixElementDistinguishedName = elementDistinguishedName.Trim('/');
            var namesIndex = noPrefixElementDistinguishedName.LastIndexOf("/", StringComparison.Ordinal);
            noPrefixElementDistinguishedName = noPrefixElementDistinguishedName.Substring(namesIndex + 1);
            var elementNameMatch = Regex.Match(noPrefixElementDistinguishedName, "(?<!\\\\),");
            // A DN with one RDN, such as "dc=c", has no unescaped comma, so ExtractName returns
            // empty for it.
            if (!elementNameMatch.Success)
                return string.Empty;
            // The value starts after the first '=' in the string: "cn=a,ou=b" gives an '=' at 2, a
            // start of 3 and a comma at 4, so the result is "a". Without an '=' the whole first
            // RDN is returned.
            var eqIndex = noPrefixElementDistinguishedName.IndexOf('=');
            var elementNameIndex = (eqIndex != -1) ? eqIndex + 1 : 0;
            if (noPrefixElementDistinguishedName.Length < elementNameMatch.Index)
                return string.Empty;
            return noPrefixElementDistinguishedName.Substring(elementNameIndex, elementNameMatch.Index - elementNameIndex);
        }

        public static IEnumerable<string> GetParentsDn(string elementDistinguishedName)
        {
            // Lazily yields the nearest parent first. "cn=a,ou=b,dc=c" yields "ou=b,dc=c" and then
            // "dc=c".
            var parentDn = GetParentDn(elementDistinguishedName);
            while (!String.IsNullOrEmpty(parentDn))
            {
                yield return parentDn;
                parentDn = GetParentDn(parentDn);
            }
        }

        public static IEnumerable<string> GetCurrentAndParentsDn(string elementDistinguishedName)
        {
            // The element itself comes last, after all its ancestors, which are listed nearest
            // first.
            return GetParentsDn(elementDistinguishedName).Concat(new [] { elementDistinguishedName });
        }

        //Keep in mind Active Directory syntax needs to return 'dc=example,dc=org'
        public static string ExtractPathFromUri(string path)
        {
            // There is no null check here, so a null path throws NullReferenceException, while
            // ExtractDnFromUri returns empty for null.
            var protocolIndex = path.IndexOf("://", StringComparison.Ordinal);
            if (protocolIndex != -1)
            {
                protocolIndex += 3;
                protocolIndex = path.IndexOf('/', protocolIndex);
                if (protocolIndex == -1)
                {
                    return string.Empty;
                }
                return path[path.Length - 1] == '/'
                    ? path.Substring(protocolIndex, path.Length - protocolIndex - 1)
                    : path.Substring(protocolIndex);
            }

            return HttpUtility.UrlDecode(new Uri(path).AbsolutePath.Trim('/'));
        }

        //Keep in mind Active Directory syntax needs to return 'dc=example,dc=org'
        public static string ExtractDnFromUri(string path)
        {
            // A null path leaves the index at -1 and falls through to the final return, which
            // yields an empty string.
            var protocolIndex = path?.IndexOf("://", StringComparison.Ordinal) ?? -1;
            if (protocolIndex != -1)
            {
                protocolIndex += 3;
                protocolIndex = path?.IndexOf('/', protocolIndex) ?? -1;
                if (protocolIndex == -1)
                {
                    return string.Empty;
                }
                return (path[path.Length - 1] == '/'
                    ? path.Substring(protocolIndex, path.Length - protocolIndex - 1)
                    : path.Substring(protocolIndex)).Trim('/');
            }

            // A path without a scheme is only trimmed of slashes; unlike ExtractPathFromUri, it is
            // not parsed as a Uri or URL-decoded.
            return path?.Trim('/') ?? string.Empty;
        }
    }
}
