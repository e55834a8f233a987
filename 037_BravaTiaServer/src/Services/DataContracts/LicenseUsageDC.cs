/*
 * Response shapes for licence usage queries. Most of them pair a list with a separate long total
 * count, such as TotalNumberOfLicenses beside Licenses. The package and components responses
 * return a list only.
 */
using System.Collections.Generic;
using System.ServiceModel;
using BravaTia.Server.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class CurrentlyConsumedLicensesResponse : BaseResponse
    {
        /// <summary>
        /// A separate long field, so the reported count does not depend on how many items Licenses
        /// holds.
        /// </summary>
        public long TotalNumberOfLicenses { get; set; }
        public List<CurrentlyConsumedLicense> Licenses { get; set; }
    }

    public class LicensesResponse : BaseResponse
    {
        public long TotalNumberOfLicenses { get; set; }
        public List<FeatureStatistics> Licenses { get; set; }
    }

    public class PackageLicensesResponse : BaseResponse
    {
        public List<FeatureStatistics> Licenses { get; set; }
    }

    public class LicensesActivityResponse : BaseResponse
    {
        public long TotalNumberOfLicensesActivities { get; set; }
        public List<LicenseActivityResponse> LicensesActivities { get; set; }
    }

    public class LicensesProcurementResponse : BaseResponse
    {
        public List<LicenseProcurement> LicensesProcurements { get; set; }        
        public long TotalNumberOfLicensesProcurements { get; set; }
    }

    public class LicenseProcurementComponentsResponse:BaseResponse
    {
        public List<LicensePackageComponent> Components { get; set; }
    }
}
