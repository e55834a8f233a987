/*
 * A persisted router group: a name and description, its routers, the route instructions they
 * share, and a UTC timestamp. It has no behavior; Router.GetPortsStatistics and
 * RouteInstruction.ParentGroup refer to it.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.Services.DataContracts.Router;

namespace BravaTia.Server.DAL.Domain.Router
{
    public class RouterGroup
    {
        #region Members

        public virtual int ID { get; set; }
        [StringLength(100)]
        public virtual string Name { get; set; }
        [StringLength(250)]
        public virtual string Description { get; set; }
        public virtual IList<Router> Routers { get; set; }
        public virtual IList<RouteInstruction> Instructions { get; set; }
        public virtual DateTime LastConfigurationUpdatedUTC { get; set; }

        #endregion
    }
}
