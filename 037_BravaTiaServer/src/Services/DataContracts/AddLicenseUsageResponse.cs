/*
 * Reports how many sessions and how many denials an AddLicenseUsageRequest upload added, as two
 * separate counts.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class AddLicenseUsageResponse : BaseResponse
	{
		public AddLicenseUsageResponse() {}

		#region Properties

		public int SessionsAdded { get; set; }
		public int DenialsAdded { get; set; }

		#endregion
	}
}
