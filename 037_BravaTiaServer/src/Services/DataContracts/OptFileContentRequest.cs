/*
 * Asks for the content of one opt file by OptFileID.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class OptFileContentRequest : BaseRequest
	{
		public int OptFileID { get; set; }
	}
}
