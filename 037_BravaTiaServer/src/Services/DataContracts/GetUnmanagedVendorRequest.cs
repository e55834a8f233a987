/*
 * Request that names a vendor by its integer vendorId.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class GetUnmanagedVendorRequest : BaseRequest
    {
        public int vendorId { get; set; }
    }
}
