using System.Collections.Generic;

namespace SeltaNo.Shared.Ldap
{
    /// <summary>
    /// DistinguishedName's parent lookups as extensions of a DN string.
    /// </summary>
    public static class DistinguishedNameExt
    {
        public static string GetParentDn(this string elementDistinguishedName)
        {
            return DistinguishedName.GetParentDn(elementDistinguishedName);
        }

        public static IEnumerable<string> GetParentsDn(this string elementDistinguishedName)
        {
            return DistinguishedName.GetParentsDn(elementDistinguishedName);
        }
    }
}
