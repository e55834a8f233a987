/*
 * Holds the fields of an AddLicenseInfoRequest that UploaderFeatureBuilder needs to create a
 * License. The constructor copies them straight across. ExpirationDates ends up as the same list
 * object the request holds, not a copy.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Logic.Licenses
{
    public class UploaderFeature
    {
        public int LicenseServerID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Vendor { get; set; }
        public FeatureKind FeatureKind { get; set; }
        public int? PackageID { get; set; }
        public Shared.Public.Enums.LicenseTypes LicenseType { get; set; }
        /// <summary>
        /// Each entry gives an issuing date, an expiry date and a quantity. The builder derives the
        /// license dates, procurements and quantity ranges from these entries.
        /// </summary>
        public List<ExpirationDate> ExpirationDates { get; set; }
        public string ComponentsInfo { get; set; }
        public UploaderFeature(AddLicenseInfoRequest request)
        {
            LicenseServerID = request.LicenseServerID;
            Name = request.Name;
            Version = request.Version;
            Vendor = request.Vendor;
            FeatureKind = request.FeatureKind;
            PackageID = request.PackageID;
            LicenseType = request.LicenseType;
            ExpirationDates = request.ExpirationDates;

            ComponentsInfo = request.ComponentsInfo;
        }
    }
}
