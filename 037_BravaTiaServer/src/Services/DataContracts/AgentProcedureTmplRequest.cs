/*
 * Request that carries exactly one AgentProcedureTmpl in its Template property.
 */
namespace BravaTia.Server.Services.DataContracts
{
	public class AgentProcedureTmplRequest : BaseRequest
	{
		#region Properties

		public AgentProcedureTmpl Template { get; set; }
		
		#endregion
	}
}
