/*
 * Maps a single router between its stored domain form and a serializable form. CopyFrom splits the
 * record into details and config parts, converts the configured date using the request header, and
 * asks the record for its current status through the session. CopyTo writes the parts back and
 * skips any part that is null.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Enums;
using BravaTia.Shared.VO;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
   [DataContract]
   public class RouterInfo
   {
      [DataMember]
      public int ID { get; set; }
      [DataMember]
      public RouterDetails Details { get; set; }
      [DataMember]
      public RouterConfig Config { get; set; }
      [DataMember]
      public string Description { get; set; }
      [DataMember]
      public SlimDateTime ConfiguredDate { get; set; }
      [DataMember]
      public UpdateAction UpdateAction { get; set; }
      [DataMember]
      public bool CanUpdateDetails { get; set; }

      public RouterInfo()
      {

      }

      public RouterInfo(DAL.Domain.Router.Router router, ISession session, RequestHeader requestHeader)
      {
         this.CopyFrom(router, session, requestHeader);
      }

      public void CopyFrom(DAL.Domain.Router.Router router, ISession session, RequestHeader requestHeader)
      {
         this.ID = router.ID;
         this.Description = router.Description;
         // CopyTo stores UtcNow, so this converts a UTC date, using the request header.
         this.ConfiguredDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(router.ConfiguredDate, requestHeader);
         this.Details = new RouterDetails
         {
            Hostname = router.Hostname,
            IP = router.IP,
            Version = router.RouterVersion
         };
         this.Config = new RouterConfig
         {
            ActivityLogInterval = router.ActivityLogInterval,
            Enabled = router.Enabled == '1',
            KeepAliveInterval = router.KeepAliveInterval,
            StatisticsInterval = router.StatisticsInterval
         };
         var routerStatus = router.GetStatus(session);
         // Details may be changed when no status exists yet or when the status is OK; any other
         // status locks them.
         this.CanUpdateDetails = routerStatus == null || routerStatus.Status == Shared.Public.Enums.RouterStatus.OK;
      }

      /// <summary>
      /// ID is not written, and ConfiguredDate and the parent group are set only for a new router,
      /// so an update keeps both.
      /// </summary>
      public void CopyTo(
         DAL.Domain.Router.Router router,
         DAL.Domain.Router.RouterGroup group,
         bool isNew)
      {
         router.Description = this.Description;
         if (isNew)
         {
            router.ConfiguredDate = System.DateTime.UtcNow;
            router.ParentGroup = group;
         }
         // A null Details or Config leaves the matching stored fields as they were.
         if (this.Details != null)
         {
            router.IP = this.Details.IP;
            router.RouterVersion = this.Details.Version;
            router.Hostname = this.Details.Hostname;
         }

         if (this.Config != null)
         {
            router.ActivityLogInterval = this.Config.ActivityLogInterval;
            router.Enabled = this.Config.Enabled ? '1' : '0';
            router.KeepAliveInterval = this.Config.KeepAliveInterval;
            router.StatisticsInterval = this.Config.StatisticsInterval;
         }
      }
   }
}
