/*
 * Generic response that returns a single integer ID.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class IDResponse : BaseResponse
	{
		#region Properties

		public int ID { get; set; }

		#endregion
	}
}
