/*
 * Stores configuration requests, each tied either to a license server through LicenseServerId or,
 * when LicenseServerId is null, to a newly added server. Add and ClearRequests work inside the
 * caller's session and leave flushing and committing to it. ClearRequestByID and
 * GetConfigServersRequest open their own sessions with the customer name given to the constructor.
 */
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    internal class LicenseServerConfigurationRequestRepository
    {

        /// <summary>
        /// Looks up an existing request by LicenseServerId, or else by ID when ID is positive, then
        /// either overwrites it or saves the given object as new. The overwrite changes the tracked
        /// entity without calling Update, so it reaches the database only when the caller's session
        /// flushes.
        /// </summary>
        internal void Add(ISession dbSession, LicenseServerConfigurationRequest serverConfigurationRequest)
        {
            LicenseServerConfigurationRequest serverReq = null;
            if (serverConfigurationRequest.LicenseServerId != null)
            {
                serverReq = GetExistingRequestForLicenseServer(dbSession, (int)serverConfigurationRequest.LicenseServerId);
            }
            else if (serverConfigurationRequest.ID > 0)
            {
                serverReq = dbSession.Get<LicenseServerConfigurationRequest>(serverConfigurationRequest.ID);
            }


            if (serverReq != null)
            {
                // With Enabled '2', an existing request that has no LicenseServerId is deleted.
                // One with a LicenseServerId falls through and is overwritten like any other.
                if(serverConfigurationRequest.Request.Enabled == '2')
                {
                    // when clearing requests for newly added servers, the ones in "restart to configure" state are not cleared.Only the ones
                    // laking that flag are cleared.For servers in restart to configure state, cleanup will needed to be done manually.
                    if (serverConfigurationRequest.LicenseServerId == null)
                    {
                        dbSession.Delete(serverReq);
                        return;
                    }
                }
                serverReq.Request = serverConfigurationRequest.Request;
                serverReq.RequestTimeUtc = serverConfigurationRequest.RequestTimeUtc;
            }
            else
            {
                dbSession.Save(serverConfigurationRequest);
            }
        }

        /// <summary>
        /// SingleOrDefault expects at most one request per license server and returns null when
        /// there is none.
        /// </summary>
        private LicenseServerConfigurationRequest GetExistingRequestForLicenseServer(ISession dbSession, int licenseServerID)
        {
            var serverRequest = dbSession.QueryOver<LicenseServerConfigurationRequest>()
               .Where(cr => cr.LicenseServerId == licenseServerID).SingleOrDefault();

            return serverRequest;
        }

        internal void ClearRequests(ISession dbSession, int licenseServerId)
        {
            // Bulk delete by HQL in the caller's session; nothing is committed here.
            dbSession.Delete("from LicenseServerConfigurationRequest s where s.LicenseServerId = ?", licenseServerId, NHibernate.NHibernateUtil.Int32);
        }
        internal void ClearRequestByID(int id)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            using (var transaction = session.BeginTransaction())
            {
                // Commits only when at least one row was deleted; otherwise the transaction is
                // disposed uncommitted.
                if (session.Delete("from LicenseServerConfigurationRequest s where s.ID = ?", id, NHibernate.NHibernateUtil.Int32) > 0)
                {
                    transaction.Commit();
                }
            }
        }

        private string _customerName;
        public LicenseServerConfigurationRequestRepository(string customerName)
        {
            _customerName = customerName;
        }

        /// <summary>
        /// Uses a read-only session and returns every request, whether it is tied to a server or
        /// not.
        /// </summary>
        internal IList<LicenseServerConfigurationRequest> GetConfigServersRequest()
        {
            IList<LicenseServerConfigurationRequest> serverRequests = new List<LicenseServerConfigurationRequest>();

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, readOnly: true))
            using (ITransaction transaction = session.BeginTransaction())
            {
                serverRequests = session.QueryOver<LicenseServerConfigurationRequest>().List();
            }

            return serverRequests;
        }
        /// <summary>
        /// Turns each request with a null LicenseServerId into a LicenseServerStatistics through
        /// AsLicenseServerStatistics.
        /// </summary>
        internal IList<LicenseServerStatistics> GetNewlyAddedServersEmptyStatistics(ISession session)
        {
            IList<LicenseServerStatistics> statistics = new List<LicenseServerStatistics>();

            return GetNewlyAddedServerRequests(session).Select(lc => lc.AsLicenseServerStatistics()).ToList();
        }

        private IList<LicenseServerConfigurationRequest> GetNewlyAddedServerRequests(ISession dbSession)
        {           
            return dbSession.QueryOver<LicenseServerConfigurationRequest>().Where(lc => lc.LicenseServerId == null).List();
        }
    }
}
