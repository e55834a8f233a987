/*
 * Returns a list of LicenseTypes enum values and nothing else.
 */
using System.Collections.Generic;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class LicenseTypesResponse : BaseResponse
	{
		public List<LicenseTypes> Types
		{
			set;
			get;
		}
	}
}
