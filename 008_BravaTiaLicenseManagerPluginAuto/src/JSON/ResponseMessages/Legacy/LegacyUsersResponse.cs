/*
 * The reply of the legacy user list request made by LegacyLicenseService.GetUsers. userlist
 * carries the LegacyUser entries, and userListMetadata carries the counts and the paging position.
 * GetUsers makes a single request and does not read this metadata.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages.Legacy
{
    public class LegacyUsersResponse
    {
        public string status { get; set; }
        public UserListMetadata userListMetadata { get; set; }
        public List<LegacyUser> userlist { get; set; }
        public object aggregations { get; set; }

        public class UserListMetadata
        {
            public int totalDocCount { get; set; }
            public int totalUserCount { get; set; }
            public int start { get; set; }
            public int noOfDocReturned { get; set; }
        }
    }
}
