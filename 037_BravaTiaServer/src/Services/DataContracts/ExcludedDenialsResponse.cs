/*
 * Returns ExcludedDenial entries in the same shape that ExcludedDenialsRequest sends them.
 */
using System.Collections.Generic;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class ExcludedDenialsResponse: BaseResponse
	{
		public ExcludedDenialsResponse() {}

		#region Properties

		public List<ExcludedDenial> ExcludedDenials { get; set; }

		#endregion
	}
}
