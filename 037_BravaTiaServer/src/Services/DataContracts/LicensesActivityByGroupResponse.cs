/*
 * Returns license activity entries by group together with TotalNumOfLicensesActivities, a separate
 * long total kept apart from the list itself.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.VO;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Services.DataContracts

{
	public class LicensesActivityByGroupResponse : BaseResponse
	{
		#region Properties

		public long TotalNumOfLicensesActivities { set; get; }

		public List<LicenseActivityByGroupResponse> LicensesActivities { get; set; }
		
		#endregion
	}
}
