/*
 * Helpers for a SecurityIdentifier: its relative ID as text and its binary form as bytes.
 */
using System.Security.Principal;

namespace SeltaNo.Shared.Ldap
{
    public static  class SecurityIdentifierExt
    {
        public static string GetObjectRid(this SecurityIdentifier securityIdentifier)
        {
            // For S-1-5-21-1-2-3-1104, the text after the last hyphen, 1104, is returned.
            int domainLength = securityIdentifier.Value.LastIndexOf('-');

            if (domainLength == -1)
            {
                return string.Empty;
            }
            return securityIdentifier.Value.Substring(domainLength + 1);

        }

        public static byte[] GetByteValue(this SecurityIdentifier securityIdentifier)
        {
            // BinaryLength sizes the array exactly, so GetBinaryForm can fill it from offset 0.
            var array = new byte[securityIdentifier.BinaryLength];
            securityIdentifier.GetBinaryForm(array, 0);

            return array;
        }
    }
}
