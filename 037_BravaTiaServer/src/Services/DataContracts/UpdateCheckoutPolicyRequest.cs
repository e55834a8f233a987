/*
 * Request that carries two lists of checkout policies to update: license policies and vendor
 * policies.
 */
using BravaTia.Server.Services.DataContracts;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
	public class UpdateCheckoutPolicyRequest: BaseRequest
	{
		public List<LicenseCheckoutPolicy> LicenseCheckoutPolicies { get; set; }
		public List<VendorCheckoutPolicy> VendorCheckoutPolicies { get; set; }
	}
}
