/*
 * Carries a request to record one license on a license server, including a list of ExpirationDate
 * entries that each pair an expiry date and an issuing date with a license quantity.
 */
using System;
using System.Collections.Generic;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Services.DataContracts
{
	public class AddLicenseInfoRequest : BaseRequest
	{
		public AddLicenseInfoRequest() { }

		#region Properties

		public int LicenseServerID { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
		public string Vendor { get; set; }
		public FeatureKind FeatureKind { get; set; }
		/// <summary>
		/// Nullable, so an absent PackageID stays null rather than becoming 0.
		/// </summary>
		public int? PackageID { get; set; }
		public LicenseTypes LicenseType { get; set; }
		public List<ExpirationDate> ExpirationDates { get; set; }
		public string ComponentsInfo { get; set; }

        #endregion
    }

	public class ExpirationDate
	{
		#region Properties

		public DateTime ExpireDate { get; set; }
		public DateTime IssuingDate { get; set; }
		public int Quantity { get; set; }

		#endregion

	}
}
