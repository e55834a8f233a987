/*
 * Request naming the router group whose route instructions are exported.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts.Router
{
   public class ExportRouteInstructionsRequest : BaseRequest
   {
      public int RouterGroupID { get; set; }
   }
}
