/*
 * Vendor request that adds a vendor name and its process features to the inherited vendorId.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
	public class UnmanagedProcessVendorRequest : GetUnmanagedVendorRequest
	{
		public string VendorName { get; set; }
		public List<UnmanagedProcessFeature> ProcessFeatures { get; set; }
	}
}
