/*
 * Requests full logging for a period given in minutes.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class SetFullLoggingRequest : BaseRequest
	{
		public int LoggingPeriodInMinutes { get; set; }
	}
}
