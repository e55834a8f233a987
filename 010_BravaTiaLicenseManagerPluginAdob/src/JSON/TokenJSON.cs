/*
 * Holds the deserialized form of an authentication response. Token.ConvertFromTokenJSON reads only
 * access_token, email, name, userId and the first role's organization from it. Property names
 * mirror the JSON keys, including their mixed snake and camel case.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.JSON
{
    public class TokenJSON
    {
        /// <summary>
        /// Role entries matter only through the first one, whose organization becomes the
        /// organization id placed in every API URL.
        /// </summary>
        public class Role
        {
            public string principal { get; set; }
            public string organization { get; set; }
            public string named_role { get; set; }
            public string target { get; set; }
            public string target_type { get; set; }
            public object target_data { get; set; }
        }

        public string account_type { get; set; }
        public string address { get; set; }
        public string utcOffset { get; set; }
        public object preferred_languages { get; set; }
        public string displayName { get; set; }
        public List<Role> roles { get; set; }
        public string last_name { get; set; }
        public string userId { get; set; }
        public List<object> projectedProductContext { get; set; }
        public string emailVerified { get; set; }
        public object phoneNumber { get; set; }
        public string countryCode { get; set; }
        public string name { get; set; }
        public string mrktPerm { get; set; }
        public string mrktPermEmail { get; set; }
        public string first_name { get; set; }
        public string email { get; set; }
        public string access_token { get; set; }
        public string token_type { get; set; }
        /// <summary>
        /// Kept as a string and not read by the shown conversion.
        /// </summary>
        public string expires_in { get; set; }
    }
}
