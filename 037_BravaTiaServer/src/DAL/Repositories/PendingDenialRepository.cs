/*
 * Tracks pending denials for one customer. Add stages rows in a session owned by the caller.
 * GetNextChunk pages through them ordered by date then ID. RemoveForServer and RemoveRange delete
 * them in their own sessions. Most methods log and swallow exceptions instead of throwing, so
 * callers see a null or no effect on failure.
 */
using BravaTia.Server.DAL.Domain;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    public class PendingDenialRepository
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(PendingDenialRepository));
        private string _customerName;
        /// <summary>
        /// Maximum number of pending denials returned by one GetNextChunk call.
        /// </summary>
        private const int chunkSize = 1000;

        public PendingDenialRepository(string customerName)
        {
            _customerName = customerName;
        }

        /// <summary>
        /// Only calls Save on the caller's session; committing or flushing is left to whoever owns
        /// that session. Any exception, for example from a denial user whose ID has no value, is
        /// logged and the denial is skipped.
        /// </summary>
        internal void Add(NHibernate.ISession dbSession, Denial denial)
        {
            try
            {
                // this is probably the restart scenario where the local agent is restarted and 
                // clears all it's denials, but server still has all of them (including pending)
                // so there is no ID matching to handle that case
                if (denial.DenialID <= 0)
                    return;

                var pendingDenial = new PendingDenial();
                pendingDenial.DenialID = denial.DenialID;
                pendingDenial.DateUTC = DateTime.UtcNow;
                pendingDenial.UserID = denial.DenialUser.ID.Value;
                pendingDenial.Workstation = denial.WorkstationName;
                pendingDenial.FeatureName = denial.FeatureName;
                pendingDenial.Vendor = denial.Vendor;
                pendingDenial.ServerID = denial.LicenseServer.ID;
                pendingDenial.NumOfLicenses = denial.NumOfLicenses;
                pendingDenial.LicenseManager = denial.LicenseServer.LmType;
                pendingDenial.DenialDateUTC = denial.ActionTimeUtc;

                dbSession.Save(pendingDenial);
            }
            catch (Exception exc)
            {
                _logger.Error($"Error adding pending denial for denial ID: {denial.DenialID}", exc);
            }
        }

        /// <summary>
        /// Reads the server's pending denials in one session, then deletes them through RemoveRange
        /// in a separate session. If the query fails, the error is logged, denials stays null and
        /// nothing is deleted.
        /// </summary>
        internal void RemoveForServer(int serverID)
        {
            try
            {
                IList<PendingDenial> denials = null;

                using (var session = SessionProducer.Instance.OpenSession(_customerName))
                using (var transaction = session.BeginTransaction())
                {
                    try
                    {
                        denials = session.QueryOver<PendingDenial>()
                            .Where(x => x.ServerID == serverID)
                            .List();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error($"Error removing pending denials for server ID: {serverID}", exc);
                    }
                }

                if (denials != null && denials.Count() > 0)
                {
                    RemoveRange(denials);
                    _logger.Info($"Deleting all pending denials for server with id: {serverID}");
                }
            }
            catch (Exception exc)
            {
                _logger.Error($"Error in deleting pending denials for server with id: {serverID}", exc);
            }
        }
        /// <summary>
        /// Returns up to chunkSize denials ordered by DenialDateUTC, then ID, or null if the query
        /// fails. The license manager filter is applied only together with a date bound, so with
        /// neither bound, denials of every license manager are read. Passing the rows already
        /// returned lets a caller page forward without repeating them.
        /// </summary>
        internal IList<PendingDenial> GetNextChunk(string licenseManager, DateTime? pendingDenialEndRange, DateTime? pendingDenialStartRange = null, IList<PendingDenial> previousDenials = null)
        {
            IList<PendingDenial> denials = null;

            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            using (var transaction = session.BeginTransaction())
            {
                try
                {
                    var query = session.QueryOver<PendingDenial>();
                    if (pendingDenialEndRange.HasValue)
                        query.Where(x => x.LicenseManager == licenseManager && x.DenialDateUTC <= pendingDenialEndRange.Value);

                    if(pendingDenialStartRange.HasValue)
                        query.Where(x => x.LicenseManager == licenseManager && x.DenialDateUTC >= pendingDenialStartRange.Value);

                    denials = query
                        .OrderBy(x => x.DenialDateUTC).Asc.OrderBy(x => x.ID).Asc
                        .Take(chunkSize + (previousDenials != null ? previousDenials.Count() : 0))
                        .List();

                    if (previousDenials != null)
                    {
                        denials = denials.Where(x => previousDenials.Where(y => y.ID == x.ID).Count() == 0).Take(chunkSize).ToList();
                    }
                }
                catch (Exception exc)
                {
                    _logger.Error($"Error getting pending denials for licenseManager: {licenseManager}, between dates: {pendingDenialStartRange} - {pendingDenialEndRange}", exc);
                }
            }
            return denials;
        }
        /// <summary>
        /// All deletions share one transaction. On any error it is logged and the commit is
        /// skipped, so none of the deletions in that call are kept.
        /// </summary>
        internal void RemoveRange(IEnumerable<PendingDenial> pendingDenials)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName))
            using (var transaction = session.BeginTransaction())
            {
                try
                {
                    foreach (PendingDenial item in pendingDenials)
                    {
                        session.Delete(item);
                    }

                    transaction.Commit();
                }
                catch (Exception exc)
                {
                    _logger.Error("Failed to remove pending denials range", exc);
                }
            }
        }

        /// <summary>
        /// Returns which of the given denial IDs have a pending row. Null or empty input returns
        /// null rather than an empty list.
        /// </summary>
        internal IList<int> GetPendingIds(IList<int> denials)
        {
            IList<int> pendingDenials = null;
            if (!denials.IsNullOrEmpty())
            {
                using (var session = SessionProducer.Instance.OpenSession(_customerName, true))
                {
                    pendingDenials = session.Query<PendingDenial>()
                        .Where(p => denials.Contains(p.DenialID))
                        .Select(p => p.DenialID)
                        .ToList();
                }
            }

            return pendingDenials;
        }
    }
}
