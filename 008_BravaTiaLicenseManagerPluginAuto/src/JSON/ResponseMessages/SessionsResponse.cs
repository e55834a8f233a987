/*
 * One page of the tenant users reply. LicenseService.GetSessions collects users from each page and
 * keeps requesting while metadata.totalCount exceeds the number gathered. It does not read offset,
 * limit or totalPages.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages
{
    public class SessionsResponse
    {
        public Metadata metadata { get; set; }
        public List<User> users { get; set; }

        public class Metadata
        {
            public int offset { get; set; }
            public int totalCount { get; set; }
            public int totalPages { get; set; }
            public int limit { get; set; }
        }
    }
}
