using System;
using System.Linq;
using System.Security.Principal;

namespace SeltaNo.Shared.IdentityExt
{
    public static class IdentityExt
    {
        public static string UserName(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof (identity));
            }

           
            // For CORP\Alice this gives alice. A name without a backslash yields the whole name,
            // lowercased.
            return identity.Name.Split('\\').Select(u=> u.ToLower()).LastOrDefault() ?? string.Empty;
        }

        public static string DomainName(this IIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof (identity));
            }

            // For CORP\Alice this gives CORP. Without a backslash, the whole name, trimmed, is
            // returned as the domain.
            return identity.Name.Split('\\').Select(v=>v.Trim()).FirstOrDefault() ?? string.Empty;
        }
    }
}
