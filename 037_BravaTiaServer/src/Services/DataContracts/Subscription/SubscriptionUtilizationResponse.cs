/*
 * Response listing, per customer, how many ports and users its subscription uses;
 * SubscriptionUtilization holds one such row.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.Subscription
{
   public class SubscriptionUtilization
   {
      public string CustomerName { get; set; }
      public int NumOfPorts { get; set; }
      public int NumOfUsers { get; set; }
   }

   public class SubscriptionUtilizationResponse : BaseResponse
   {
      public List<SubscriptionUtilization> Utilizations { get; set; }
   }
}
