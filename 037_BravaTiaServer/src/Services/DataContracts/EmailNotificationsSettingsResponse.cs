/*
 * Returns five notification flags, EmailNotification plus four topic flags; the matching update
 * request names the first one SendEmailNotification.
 */
using BravaTia.Shared.VO;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class EmailNotificationsSettingsResponse : BaseResponse
	{
		[DataMember]
		public bool EmailNotification { get; set; }

		[DataMember]
		public bool PerformanceImprovement { get; set; }

		[DataMember]
		public bool LicenseViolations { get; set; }

		[DataMember]
		public bool CheckServerUpdates { get; set; }

        [DataMember]
        public bool UsabilityReport { get; set; }
        
    }
}
