/*
 * Sets whether only true denials are tracked, and sets the license consumption tolerance interval.
 */
namespace BravaTia.Server.Services.DataContracts
{
	public class DenialsSettingsRequest : BaseRequest
	{
		public DenialsSettingsRequest() {}

		#region Properties

		public bool TrackTrueDenialsOnly { get; set; }

		public int LicenseConsumptionToleranceInterval { get; set; }

		#endregion
	}
}
