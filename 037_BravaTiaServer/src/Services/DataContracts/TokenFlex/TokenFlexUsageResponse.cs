/*
 * Response with aggregated usage rows and a total count, exportable as a list.
 */
using BravaTia.Server.Logic.Export;
using BravaTia.Server.VO.TokenFlex;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Services.DataContracts.TokenFlex
{
   public class TokenFlexUsageResponse : BaseResponse, IExportable<TokenFlexAggregatedUsage>
   {
      public IList<TokenFlexAggregatedUsage> Usages { get; set; }
      public int TotalCount { get; set; }

      /// <summary>
      /// Returns a copy of the rows, or null when Usages is null.
      /// </summary>
      List<TokenFlexAggregatedUsage> IExportable<TokenFlexAggregatedUsage>.Export()
      {
         return Usages?.ToList();
      }
   }
}
