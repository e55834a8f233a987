/*
 * Extends the route instruction with an update action, a licence flag and application and entity
 * names. It also adds text forms of target hosts and limit periods for display or editing. The
 * overrides run the base copy first and then handle the extra fields, and the text properties are
 * left out of serialization.
 */
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
   [DataContract]
   public class RouteInstructionDisplay : RouteInstruction
   {
      [DataMember]
      public UpdateAction UpdateAction { get; set; }

      [IgnoreDataMember]
      public string LimitPeriodsString
      {
         // Example: periods 08:00 to 12:00 and 13:00 to 17:00 give "08:00 - 12:00 | 13:00 -
         // 17:00", and a null list gives null.
         get
         {
            return this.LimitPeriods != null
               ? string.Join(" | ", this.LimitPeriods.Select(lp => $"{lp.StartTime} - {lp.EndTime}"))
               : null;
         }
         set
         {
            // Splits on '|' and then on '-', trimming each side, so the getter's output parses
            // back. Blank input clears the list to empty, and a part without '-' throws.
            if (!string.IsNullOrWhiteSpace(value))
            {
               this.LimitPeriods = value.Split('|').Select(lp => new LimitPeriod
               {
                  StartTime = lp.Split('-')[0].Trim(),
                  EndTime = lp.Split('-')[1].Trim()
               }).ToList();
            }
            else
            {
               this.LimitPeriods = new List<LimitPeriod>();
            }
         }
      }

      [IgnoreDataMember]
      public string TargetHostsString
      {
         get
         {
            return this.TargetHosts != null
               ? string.Join(";", this.TargetHosts.Select(x => string.Format("{0}:{1}", x.Host, x.Port)))
               : null;
         }
         set
         {
            // Blank input leaves TargetHosts unchanged, unlike the period setter. Each ';' part
            // needs a colon and a numeric port or the parse throws; for example "a:80;b:81" gives
            // two hosts.
            if (!string.IsNullOrWhiteSpace(value))
            {
               this.TargetHosts = value.Split(';').Select(th => new HostPort
               {
                  Host = th.Split(':')[0],
                  Port = int.Parse(th.Split(':')[1])
               }).ToList();
            }
         }
      }

      [DataMember]
      public bool IsLicensed { get; set; }

      [DataMember]
      public string ApplicationName { get; set; }

      [DataMember]
      public string EntityName { get; set; }

      public RouteInstructionDisplay()
      {

      }

      public RouteInstructionDisplay(DAL.Domain.Router.RouteInstruction instruction)
      {
         this.CopyFrom(instruction);
      }

      public override void CopyFrom(DAL.Domain.Router.RouteInstruction instruction)
      {
         base.CopyFrom(instruction);
         // IsLicensed is read here, but CopyTo does not write it back; base CopyTo sets it only
         // for new records.
         this.IsLicensed = instruction.IsLicensed == '1';
         this.ApplicationName = instruction.ApplicationName;
         this.EntityName = instruction.EntityName;
      }

      public override void CopyTo(DAL.Domain.Router.RouteInstruction instruction, DAL.Domain.Router.RouterGroup group, bool isNew)
      {
         base.CopyTo(instruction, group, isNew);
         instruction.ApplicationName = this.ApplicationName;
         instruction.EntityName = this.EntityName;
      }
   }
}
