/*
 * Maps a router group between its stored domain form and a serializable form, optionally with its
 * routers and route instructions. Reading converts each router through RouterInfo and each
 * instruction through RouteInstructionDisplay. Writing builds fresh domain objects for each child
 * and points them at the group.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
   [DataContract]
   public class RouterGroup
   {
      [DataMember]
      public int ID { get; set; }
      [DataMember]
      public string Name { get; set; }
      [DataMember]
      public string Description { get; set; }
      [DataMember]
      public List<RouterInfo> Routers { get; set; }
      [DataMember]
      public List<RouteInstructionDisplay> RouteInstructions { get; set; }
      [DataMember]
      public UpdateAction UpdateAction { get; set; }

      public RouterGroup()
      {
      }

      /// <summary>
      /// When components are included, the session and request header are passed to each RouterInfo
      /// for its status lookup and date conversion.
      /// </summary>
      public RouterGroup(DAL.Domain.Router.RouterGroup group, ISession session, bool includeComponents, RequestHeader requestHeader)
      {
         this.CopyFrom(group, session, includeComponents, requestHeader);
      }

      public void CopyFrom(DAL.Domain.Router.RouterGroup group, ISession session, bool includeComponents, RequestHeader requestHeader)
      {
         this.ID = group.ID;
         this.Name = group.Name;
         this.Description = group.Description;

         // Without components, Routers and RouteInstructions are left untouched, so on a fresh
         // object they stay null; a null child collection also maps to null.
         if (includeComponents)
         {
            this.Routers = group.Routers == null ?
               null :
               group.Routers.Select(r => new RouterInfo(r, session, requestHeader)).ToList();
            this.RouteInstructions = group.Instructions == null ?
               null :
               group.Instructions.Select(i => new RouteInstructionDisplay(i)).ToList();
         }
      }

      public void CopyTo(
         DAL.Domain.Router.RouterGroup group,
         bool isNew,
         bool includeComponents)
      {
         group.Name = this.Name;
         group.Description = this.Description;

         // Only a new group gets its configuration time stamped; updates leave the stored time as
         // it was.
         if (isNew)
         {
            group.LastConfigurationUpdatedUTC = DateTime.UtcNow;
         }

         // Every router and instruction becomes a new record, so each is copied as new and gets
         // its parent group set.
         if (includeComponents)
         {
            // This replaces the group's collections with new lists instead of updating the
            // existing children, and a null list here sets them to null.
            group.Routers = this.Routers == null ?
               null :
               this.Routers.Select(r =>
               {
                  var dbRouter = new DAL.Domain.Router.Router();
                  r.CopyTo(dbRouter, group, true);
                  return dbRouter;
               }).ToList();

            group.Instructions = this.RouteInstructions == null ?
               null :
               this.RouteInstructions.Select(r =>
               {
                  var instr = new DAL.Domain.Router.RouteInstruction();
                  r.CopyTo(instr, group, true);
                  return instr;
               }).ToList();
         }
      }
   }
}
