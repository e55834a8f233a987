/*
 * Asks to send a support summary report from the file at FilePath.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class SendSupportSummaryReportRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public string FilePath { get; set; }
	}
}
