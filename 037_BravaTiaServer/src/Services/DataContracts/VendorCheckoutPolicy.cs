/*
 * Pairs a Vendor name with a nullable CheckoutPolicy, the vendor-level counterpart of
 * LicenseCheckoutPolicy.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Services.DataContracts
{
	public class VendorCheckoutPolicy
	{
        public VendorCheckoutPolicy() { }

        #region Properties

        public string Vendor { get; set; }
        public CheckoutPolicy? CheckoutPolicy { get; set; }

        #endregion
	}
}
