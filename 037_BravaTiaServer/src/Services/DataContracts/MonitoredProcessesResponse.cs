/*
 * Returns monitored processes as a list of KeyValueStringPair entries, one pair per process.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class MonitoredProcessesResponse : BaseResponse
	{
		#region Properties

		public List<KeyValueStringPair> Processes { get; set; }

		#endregion
	}
}
