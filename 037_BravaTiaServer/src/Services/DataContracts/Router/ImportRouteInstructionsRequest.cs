/*
 * Request carrying the file text of route instructions to import into one router group.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts.Router
{
   public class ImportRouteInstructionsRequest : BaseRequest
   {
      public int RouterGroupID { get; set; }
      public string FileContent { get; set; }
   }
}
