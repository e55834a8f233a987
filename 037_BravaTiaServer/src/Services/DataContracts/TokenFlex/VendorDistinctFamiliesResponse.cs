/*
 * Response carrying a list of distinct families for a vendor.
 */
using BravaTia.Server.VO.TokenFlex;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.TokenFlex
{
   public class VendorDistinctFamiliesResponse : BaseResponse
   {
      public IList<TokenFlexDistinctFamily> Families { get; set; }
   }
}
