/*
 * Describes a license user by user name, with optional directory details and the latest usage
 * date. ActivatedLicensesUserName is one fixed name shared by all instances.
 */
using System;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class User: IUser
    {
        public static readonly string ActivatedLicensesUserName = "ACTIVATED LICENSE(S)";

        public string Department { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime LatestUsageDate { get; set; }
        public string Office { get; set; }
        public string PhoneNumber { get; set; }
        public string Title { get; set; }
        public string UserName { get; set; }

        public User(string userName)
        {
            // The name is trimmed, so " abc " becomes "abc", and null stays null.
            if (null != userName)
                UserName = userName.Trim();
            else
                UserName = null;
        }
    }
}
