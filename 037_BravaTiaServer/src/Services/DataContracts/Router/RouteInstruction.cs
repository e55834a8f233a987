/*
 * Maps one route instruction between its stored domain form and a serializable form. CopyFrom
 * reads the domain record, turning the packed "host:port;host:port" string into HostPort objects,
 * '1' flag characters into booleans and a null period list into an empty one. CopyTo writes these
 * back the other way and, for a new record, also ties it to its group and marks it licensed. Both
 * methods are virtual, so a derived display type can copy its own fields after the base copy.
 */
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
   [DataContract]
   public class RouteInstruction
   {
      [DataMember]
      public int ID { get; set; }

      [DataMember]
      public string ClientIPStart { get; set; }

      [DataMember]
      public string ClientIPEnd { get; set; }

      [DataMember]
      public string ListenerPort { get; set; }

      [DataMember]
      public RouterListenerPortProtocol ListenerPortProtocol { get; set; }

      [DataMember]
      public List<HostPort> TargetHosts { get; set; }

      [DataMember]
      public bool Deny { get; set; }

      [DataMember]
      public bool Enabled { get; set; }

      [DataMember]
      public List<LimitPeriod> LimitPeriods { get; set; }
      public RouteInstruction()
      {
      }
      /// <summary>
      /// Fills every field from the domain record, and a null record throws on the first field
      /// read.
      /// </summary>
      public RouteInstruction(DAL.Domain.Router.RouteInstruction instruction)
      {
         this.CopyFrom(instruction);
      }
      public virtual void CopyFrom(DAL.Domain.Router.RouteInstruction instruction)
      {
         this.ID = instruction.ID;
         this.ClientIPStart = instruction.ClientIPStart;
         this.ClientIPEnd = instruction.ClientIPEnd;
         this.ListenerPort = instruction.ListenerPort;
         this.ListenerPortProtocol = instruction.ListenerPortProtocol;
         // The stored format is "host:port;host:port". An empty value gives an empty list; a null
         // value or a missing port throws here.
         this.TargetHosts = instruction.TargetHosts.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(th => new HostPort
         {
            Host = th.Split(':')[0],
            Port = int.Parse(th.Split(':')[1])
         }).ToList();
         // Any flag character other than '1', including '0', reads as false.
         this.Deny = instruction.IsDeny == '1';
         this.Enabled = instruction.IsEnabled == '1';
         // A null list becomes an empty list, so LimitPeriods is never null right after this copy.
         this.LimitPeriods = instruction.LimitPeriods == null
            ? new List<LimitPeriod>()
            : instruction.LimitPeriods.Select(p => new LimitPeriod
            {
               StartTime = p.StartTime,
               EndTime = p.EndTime
            }).ToList();
      }

      /// <summary>
      /// Writes this contract onto a domain record. ID is not copied, so the record keeps its own
      /// key, and isNew decides whether the parent group and licence flag are set.
      /// </summary>
      public virtual void CopyTo(
         DAL.Domain.Router.RouteInstruction instruction,
         DAL.Domain.Router.RouterGroup group,
         bool isNew)
      {
         instruction.ClientIPStart = this.ClientIPStart;
         instruction.ClientIPEnd = this.ClientIPEnd;
         instruction.ListenerPort = this.ListenerPort;
         instruction.ListenerPortProtocol = this.ListenerPortProtocol;
         // Null target hosts are stored as an empty string. CopyFrom reads that string back as an
         // empty list.
         instruction.TargetHosts = this.TargetHosts != null ?
            string.Join(";", this.TargetHosts.Select(x => string.Format("{0}:{1}", x.Host, x.Port))) :
            string.Empty;
         instruction.IsDeny = this.Deny ? '1' : '0';
         instruction.IsEnabled = this.Enabled ? '1' : '0';
         // Unlike CopyFrom, a null list stays null here rather than becoming empty.
         instruction.LimitPeriods = this.LimitPeriods == null 
            ? null 
            : this.LimitPeriods.Select(p => new DAL.Domain.Router.LimitPeriod 
            {
               StartTime = p.StartTime,
               EndTime = p.EndTime
            }).ToList();
         // Only new records get the group and the licence flag; an existing record keeps its
         // parent and licence value.
         if (isNew)
         {
            instruction.ParentGroup = group;
            instruction.IsLicensed = '1';
         }
      }
   }
}
