/*
 * Reads and writes router records in one customer database. Lookups find a router either by
 * hostname and IP or by router and group ID, optionally requiring Enabled == '1', and build
 * filtered lists for monitoring requests. Most query methods catch any exception, log it and
 * return null, so callers see a failure the same way as no match. Methods that take an ISession
 * rely on the caller for transactions; the one-argument GetRoutersByRequest and GetAllRouters open
 * their own session.
 */
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Server.Logic.Router;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using RouterStatus = BravaTia.Server.DAL.Domain.Router.RouterStatus;

namespace BravaTia.Server.DAL.Repositories.Router
{
    public class RouterRepository : RouterBaseRepository
    {
        public RouterRepository(string customerName) : base(customerName)
        {

        }

        internal DAL.Domain.Router.Router GetActiveRouter(ISession session, RouterDetails routerDetails)
        {
            DAL.Domain.Router.Router res = null;
            try
            {
                // Matches hostname and IP exactly among enabled routers; if more than one matches,
                // SingleOrDefault throws and the catch below turns that into null.
                res = session.QueryOver<DAL.Domain.Router.Router>()
                    .Where(r => r.Hostname == routerDetails.Hostname && r.IP == routerDetails.IP && r.Enabled == '1')
                    .SingleOrDefault();

            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get active router: {0} ", routerDetails), e);
            }
            return res;
        }

        internal void UpdateRouterAppliedRoutingMap(ISession session, RoutingMapStatusMessage routingMapStatusMessage)
        {
            try
            {
                // If no active router matches, r is null and the next call throws, which the catch
                // below logs; nothing is updated in that case.
                DAL.Domain.Router.Router r = GetActiveRouter(session, routingMapStatusMessage.RouterId);
                RouterStatus status = r.GetStatus(session);
                if (status != null)
                {
                    // Records when the router applied its routing map; the change is written by
                    // the caller's transaction.
                    status.RouteInstructionsLastAppliedUtc = routingMapStatusMessage.DateAppliedUtc;
                    session.Update(status);
                }
                else
                {
                    _logger.InfoFormat("Could not find router status for router:{0}", routingMapStatusMessage.RouterId);
                }

            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to update router apply routing map for routerIdentity:{0}", routingMapStatusMessage.RouterId), e);
            }
        }

        internal DAL.Domain.Router.Router GetActiveRouter(ISession session, RouterIdentity routerIdentity)
        {
            DAL.Domain.Router.Router res = null;
            try
            {
                // The router ID, its parent group ID and the enabled state must all match, so a
                // router under another group is not found with this identity.
                res = session.QueryOver<DAL.Domain.Router.Router>()
                    .Where(r => r.ID == routerIdentity.RouterId && r.ParentGroup.ID == routerIdentity.GroupId && r.Enabled == '1')
                    .SingleOrDefault();
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get active router for routerIdentity:{0}", routerIdentity), e);
            }
            return res;
        }

        internal IList<DAL.Domain.Router.Router> GetRoutersByRequest(ISession session, RouterMonitoringRequest request)
        {
            IList<DAL.Domain.Router.Router> res = null;

            try
            {
                IQueryOver<DAL.Domain.Router.Router, DAL.Domain.Router.Router> q = session.QueryOver<DAL.Domain.Router.Router>();

                // Each supplied filter adds another condition, so they all combine with AND; with
                // no filters and ShowDisabled set, every router is returned.
                if (request.RouterIDs != null && request.RouterIDs.Count > 0)
                {
                    q.WhereRestrictionOn(r => r.ID)
                                    .IsIn(request.RouterIDs);
                }
                if (request.GroupIDs != null && request.GroupIDs.Count > 0)
                {
                    q.WhereRestrictionOn(r => r.ParentGroup.ID)
                                    .IsIn(request.GroupIDs);
                }
                if (!request.ShowDisabled)
                {
                    q.Where(r => r.Enabled == '1');
                }
                // Blank or whitespace strings count as no filter; non-blank values must match
                // exactly.
                if (!string.IsNullOrWhiteSpace(request.Hostname))
                {
                    q.Where(r => r.Hostname == request.Hostname);
                }
                if (!string.IsNullOrWhiteSpace(request.IP))
                {
                    q.Where(r => r.IP == request.IP);
                }
                if (!string.IsNullOrWhiteSpace(request.Version))
                {
                    q.Where(r => r.RouterVersion == request.Version);
                }

                res = q.List();

            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get routers"), e);
            }

            return res;
        }

        internal IList<DAL.Domain.Router.Router> GetRoutersByRequest(RouterMonitoringRequest request)
        {
            IList<DAL.Domain.Router.Router> res = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = GetRoutersByRequest(session, request);
            }

            return res;
        }

        internal int Add(ISession session, DAL.Domain.Router.Router router)
        {
            int res = -1;
            // Stamps the configuration time in UTC and forces the router enabled before saving,
            // overwriting whatever the caller set; returns the identifier that Save assigns.
            router.ConfiguredDate = DateTime.UtcNow;
            router.Enabled = '1';

            res = (int)session.Save(router);

            return res;
        }

        internal DAL.Domain.Router.Router GetRouter(ISession session, RouterIdentity routerIdentity)
        {
            DAL.Domain.Router.Router res = null;
            try
            {
                // Same match as the identity-based GetActiveRouter but without the enabled check,
                // so disabled routers are found too.
                res = session.QueryOver<DAL.Domain.Router.Router>()
                    .Where(r => r.ID == routerIdentity.RouterId && r.ParentGroup.ID == routerIdentity.GroupId)
                    .SingleOrDefault();
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get router for routerIdentity:{0}", routerIdentity), e);
            }
            return res;
        }

        internal IList<DAL.Domain.Router.Router> GetAllRouters()
        {
            IList<DAL.Domain.Router.Router> res = null;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Returns all routers, enabled or not; null if the query throws.
                    res = session.QueryOver<DAL.Domain.Router.Router>().List();
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed to get routers"), e);
            }

            return res;
        }

    }
}
