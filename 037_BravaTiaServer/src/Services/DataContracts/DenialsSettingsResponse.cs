/*
 * Returns the same two denial settings that DenialsSettingsRequest sets, under identical property
 * names.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class DenialsSettingsResponse : BaseResponse
	{
		#region Properties

		public bool TrackTrueDenialsOnly { get; set; }

		public int LicenseConsumptionToleranceInterval { get; set; }
		
		#endregion
	}
}
