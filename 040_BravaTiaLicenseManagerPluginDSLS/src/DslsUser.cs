/*
 * Describes one license checkout: which feature and version, held by whom, from which workstation,
 * and whether and how it is borrowed. Numeric and boolean values are kept as strings, and the
 * static field-name strings label each value. IsSameUsage decides whether two checkouts are the
 * same borrowing by looking at the borrow type of this record.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DslsUser
    {

        /// <summary>
        /// These are public static and not readonly, so an assignment anywhere changes the name for
        /// every user of the class.
        /// </summary>
        public static string feature_field           = "feature";
        public static string version_field           = "version";
        public static string releaseNO_field         = "releaseNO";
        public static string type_field              = "type";
        public static string workstation_field       = "workstation";
        public static string user_unique_id_field    = "user_unique_id";
        public static string name_field              = "name";
        public static string borrowed_field          = "borrowed";
        public static string borrowed_type_field     = "borroweType";
        public static string start_time_utc_ticks_field     = "start_time_utc_ticks";
        public static string linger_time_field       = "linger_time";
        public static string number_of_lics_field    = "number_of_lics";
        public static string customer_id_field       = "customer_id";
        
        /// <summary>
        /// Defaults describe one license that is not borrowed, with no linger time, a handle of "0"
        /// and an empty password.
        /// </summary>
        public DslsUser()
        {
            pswd = String.Empty;
            handle = "0";
            number_of_lics = "1";
            borrowed = "false";
            linger_time = "0";
        }

        public string feature { get; set; }

        public string user_unique_id { get; set; }
        private   string _version;
        public string version
        {
            get
            { 
                return _version;
            }
            set
            {
               // Versions longer than 100 characters are cut to their first 100, as in
               // DslsFeature.
               _version = value != null && value.Length > 100 ? value.Substring(0, 100) : value; 
            }
        }
        
        public LicenseTypes license_type { get; set; }
        public String name { get; set; }
        public String workstation { get; set; }
        public String pswd { get; set; }
        public String handle { get; set; }
        public String start_time_utc_ticks { get; set; }
        public String number_of_lics { get; set; }
        public String borrowed { get; set; }

        public DSLSBorrowType borrowed_type { get; set; }

        public String linger_time { get; set; }

        public String customer_id { get; set; }

        /// <summary>
        /// Matches only when this record is borrowed by workstation and both share feature and
        /// workstation, or borrowed by user and both share feature and name. An Unknown borrow type
        /// never matches. The borrow type of lastUser is not checked, and a null lastUser throws
        /// unless the type is Unknown.
        /// </summary>
        internal bool IsSameUsage(DslsUser lastUser)
        {
            bool result = false;
            if (borrowed_type == DSLSBorrowType.Workstation)
            {
                if (feature == lastUser.feature && workstation == lastUser.workstation)
                {
                    result = true;
                }
            } else if (borrowed_type == DSLSBorrowType.User)
            {
                if (feature == lastUser.feature && name == lastUser.name)
                {
                    result = true;
                }
            }
            
            return result;
        }
    }
}
