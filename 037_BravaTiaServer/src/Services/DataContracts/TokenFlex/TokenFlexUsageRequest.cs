/*
 * Request for token usage, filtered by vendor, license servers, families and users, grouped by
 * type and period, within a date range, as a table or as a chart of a given type.
 */
using BravaTia.Server.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.TokenFlex
{
   [DataContract]
   public class TokenFlexUsageRequest : BaseRequest
   {
      [DataMember]
      public string Vendor { get; set; }
      [DataMember]
      public IList<int> LicenseServersIDs { get; set; }
      [DataMember]
      public IList<string> Families { get; set; }
      [DataMember]
      public IList<int> UserIDs { get; set; }
      [DataMember]
      public TokenFlexGroupByType GroupByType { get; set; }
      [DataMember]
      public TokenFlexGroupByPeriod GroupByPeriod { get; set; }
      [DataMember]
      public SlimDateTime StartDate { get; set; }
      /// <summary>
      /// Excluded from the contract, so a received request holds the default value here until the
      /// server fills it.
      /// </summary>
      [IgnoreDataMember]
      public DateTime StartDateInvariant { get; set; }
      [DataMember]
      public SlimDateTime EndDate { get; set; }
      [IgnoreDataMember]
      public DateTime EndDateInvariant { get; set; }
      [DataMember]
      public bool IsChart { get; set; }
      [DataMember]
      public TokenFlexUsageChartType ChartType { get; set; }
   }
}
