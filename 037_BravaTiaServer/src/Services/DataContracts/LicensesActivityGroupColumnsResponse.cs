/*
 * Returns the column names for license activity by group, as strings.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Services.DataContracts
{
	public class LicensesActivityGroupColumnsResponse : BaseResponse
	{
		public IList<string> Columns { get; set; }
	}
}
