/*
 * Updates the five email notification flags that EmailNotificationsSettingsResponse returns, with
 * Order fixing their sequence. The response's EmailNotification is named SendEmailNotification
 * here and comes last.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class UpdateEmailNotificationsSettingsRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public bool PerformanceImprovement { get; set; }

		[DataMember(Order = 1)]
		public bool LicenseViolations { get; set; }

		[DataMember(Order = 2)]
		public bool CheckServerUpdates { get; set; }

        [DataMember(Order = 3)]
        public bool UsabilityReport { get; set; }

        [DataMember(Order = 4)]
		public bool SendEmailNotification { get; set; }
    }
}
