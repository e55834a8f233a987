/*
 * Returns chart points as a list of string-to-long pairs, keeping their order.
 */
using System.Collections.Generic;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class DenialsChartResponse : BaseResponse
	{
		public IList<KeyValuePair<string, long>> Points{ get; set; }
	}
}
