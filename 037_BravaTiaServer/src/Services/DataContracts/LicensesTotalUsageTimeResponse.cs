/*
 * Returns four usage-time totals as doubles: overall and filtered, each for plain and token usage.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class LicensesTotalUsageTimeResponse : BaseResponse
	{
		#region Properties

		public double UsageTime { get; set; }
        public double FilterUsageTime { get; set; }
        public double TokenUsageTime { get; set; }
        public double TokenFilterUsageTime { get; set; }
		#endregion
	}
}
