/*
 * Plain data holders for a license server: ID, last successful query time in UTC and LmType, plus
 * Description in the derived class.
 */
using System;

namespace BravaTia.Server.DAL.Repositories
{
    public class SlimLicenseServer
    {
        public int ID { get; set; }
        public DateTime? RecentSuccessfulQueryDateUTC { get; set; }
        public string LmType { get; set; }
    }

    public class SlimLicenseServerDescription : SlimLicenseServer
    {
        public string Description { get; set; }
    }
}
