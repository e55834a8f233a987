/*
 * Pairs a LicenseID with a nullable CheckoutPolicy, where null leaves the policy unset.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Services.DataContracts
{
	public class LicenseCheckoutPolicy
	{
		public LicenseCheckoutPolicy() { }

		#region Properties

		public int LicenseID { get; set; }
		public CheckoutPolicy? CheckoutPolicy { get; set; }

		#endregion
	}
}
