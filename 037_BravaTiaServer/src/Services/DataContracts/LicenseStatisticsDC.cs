/*
 * Holds payloads for licence server statistics and licence files. A request picks a licence
 * manager host by LMHostId, and the responses return either server statistics or downloadable
 * files. LicenseProcurement is one flat row describing a purchased licence with its dates,
 * quantity, host IDs and flags, while LicensePackageComponent names one part of a package by ID.
 */
namespace BravaTia.Server.Services.DataContracts
{
    using System.Collections.Generic;
    using System.ServiceModel;
    using Server.VO;


    public class GetLmFilesRequest : BaseRequest
    {
        public int LMHostId { get; set; }
    }



    public class LicensePackageComponent
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    public class LicenseProcurement
    {
        public int ID { get; set; }
        public string Server { get; set; }
        public string Vendor { get; set; }
        public string FeatureName { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
        public string HostIDs { get; set; }
        public string AssetInfo { get; set; }
        public Shared.Public.Enums.LicenseTypes LicenseType { get; set; }
        public Shared.VO.SlimDateTime IssuedDate { get; set; }
        public Shared.VO.SlimDateTime StartDate { get; set; }
        public Shared.VO.SlimDateTime ExpirationDate { get; set; }
        public int Quantity { get; set; }
        public string VendorString { get; set; }
        public string VendorInfo { get; set; }
        public string Notice { get; set; }
        public bool IsPackage { get; set; }
        public string SN { get; set; }
        public string ComponentsInfo { get; set; }
        /// <summary>
        /// These are plain flags that nothing in this class derives from the dates above, so
        /// whoever fills the row must set them.
        /// </summary>
        public bool IsCloseToExpiration { get; set; }
        public bool IsFuture { get; set; }
    }

    public class LicenseServersResponse : BaseResponse
    {
        public List<LicenseServerStatistics> Servers { get; set; }
    }

    public class LmFileForDownload
    {
        public int FileId { get; set; }
        public int HostId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Holds the file's location on the server, kept separate from the bare FileName.
        /// </summary>
        public string PathOnServer { get; set; }
    }
}
