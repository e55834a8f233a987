/*
 * Response to adding a license, carrying only the resulting LicenseID.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class AddLicenseInfoResponse : BaseResponse
	{
		public AddLicenseInfoResponse() {}

		#region Properties

		public int LicenseID { get; set; }

		#endregion
	}
}
