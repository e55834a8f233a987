/*
 * Returns CTA settings: online and offline content URLs, a page count, a refresh time, an
 * online-check timeout and three periods counted in days.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class CTASettingsResponse : BaseResponse
	{
		public string OnlineContentURL { get; set; }
		public string OfflineContentURL { get; set; }
		public int NumberOfPages { get; set; }
		public int RefreshTime { get; set; }
		public int OnlineCheckTimeout { get; set; }
		public int LightPeriodDays { get; set; }
		public int TrialPeriodDays { get; set; }
		public int LiveMonitoringPeriodDays { get; set; }
	}
}
