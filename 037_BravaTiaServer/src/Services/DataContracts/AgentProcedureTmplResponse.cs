/*
 * Response returning a list of AgentProcedureTmpl objects, each with its own steps.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
	public class AgentProcedureTmplResponse : BaseResponse
	{
		#region Properties

		public List<AgentProcedureTmpl> Templates { get; set; }
		
		#endregion
	}
}
