using System.DirectoryServices;
using System.Security.Principal;
using System.Web;

namespace SeltaNo.Shared.Ldap
{
    public static class DirectoryEntryExt
    {
        /// <summary>
        /// Forces the bind by reading NativeObject. Mono has no NativeObject (NotImplementedException);
        /// there reading the properties binds instead.
        /// </summary>
        public static void Bind(this DirectoryEntry directoryEntry)
        {
            try
            {
                _ = directoryEntry.NativeObject;
            }
            catch (System.NotImplementedException)
            {
                _ = directoryEntry.Properties.Count;
            }
        }

        public static string GetRid(this DirectoryEntry directoryEntry)
        {
            var ridAtt = directoryEntry.Properties["objectSid"];

            // Returns null when the entry has no objectSid value, and an empty string when the
            // first value is not a byte array.
            if (ridAtt.Count == 0)
                return null;
            var data = ridAtt[0] as byte[];
            return data != null ? new SecurityIdentifier(data, 0).GetObjectRid() : string.Empty;
        }

        public static string GetDn(this DirectoryEntry directoryEntry)
        {
            return directoryEntry?.GetLdapPath()?.Trim('/');
        }

        public static string GetLdapPath(this DirectoryEntry directoryEntry)
        {
            var path = directoryEntry.Path;
            var protocolIndex = path.IndexOf("://", System.StringComparison.Ordinal);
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

            // Without "://" the path must parse as an absolute Uri, otherwise the Uri constructor
            // throws UriFormatException.
            return HttpUtility.UrlDecode(new System.Uri(path).AbsolutePath.Trim('/'));
        }
    }
}
