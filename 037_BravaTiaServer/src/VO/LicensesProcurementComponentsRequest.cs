using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// This is the request to retrieve LicenseProcurement components
    /// </summary>
    public class LicensesProcurementComponentsRequest : BaseRequest
    {
        /// <summary>
        /// Identifier of the procurement whose components are requested.
        /// </summary>
        public int LicenseProcurementId { get; set; }
    }
}
