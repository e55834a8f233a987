/*
 * Stores and reads excluded-feature option commands for one customer database through NHibernate.
 * The self-contained Add, Update, GetById and GetByOptFileID open their own session from
 * CustomerName and log failures instead of rethrowing, returning null on lookup errors. The
 * session-taking Add and GetExclusion join a caller's unit of work, and Add rethrows after
 * logging. GetExclusion matches the keyword pair the same way as the raw-SQL delete in
 * OptBorrowLowwaterRepository: both values present means an exact match, otherwise only rows with
 * no keyword match.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using System;
using log4net;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptExcludedRepository : IOptRepository
    {
        public string CustomerName;

        public OptExcludedRepository(string custName)
        {
            CustomerName = custName;
        }

        public void Add(IOptCommand res)
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction ts = session.BeginTransaction())
                    {
                        session.Save(res);
                        ts.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding excluded ID = {0}", res.ID.ToString()), ex);
            }
        }

        /// <summary>
        /// The caller owns the session and transaction; nothing commits here, and failures are
        /// logged, then rethrown.
        /// </summary>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding excluded ID = {0}", res.ID.ToString()), ex);
                throw;
            }
        }

        public void Update(OptCommand res)
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction ts = session.BeginTransaction())
                    {
                        session.Update(res);
                        ts.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in updating excluded ID = {0}", res.ID.ToString()), ex);
            }
        }

        public IOptCommand GetById(int resID)
        {
            OptExcluded command = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Null comes back when no row has the ID and also when the lookup fails, so
                    // the two cases look the same to callers.
                    command = session.Get<OptExcluded>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in GetById ID = {0}", resID.ToString()), ex);
                command = null;
            }
            return command;
        }

        public System.Collections.Generic.IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            System.Collections.Generic.IList<IOptCommand> ret = null;

            // The session opens outside the try, so only query errors are logged and returned as
            // null.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery qry = session.CreateQuery("from OptExcluded o where o.OptFileId = :optfileid");
                    qry.SetInt32("optfileid", iOptFileID);
                    ret = qry.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_excluded for option file id: {0}", iOptFileID), ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks up one exclusion by feature, entity type, entity and keyword pair within the
        /// caller's session. There is no exception handling, so errors reach the caller.
        /// </summary>
        public OptExcluded GetExclusion(string featureName, string keywordName, string keywordValue, int typeID, int entityID, ISession session)
        {
            var query = session.QueryOver<OptExcluded>()
                                .Where(i => i.FeatureName == featureName)
                                .Where(i => i.EntityType == typeID)
                                .Where(i => i.EntityId == entityID);

            // Keywords apply only when both are non-blank. Example: keywordName "k" with a blank
            // keywordValue takes the else branch and matches only rows with no keyword.
            if (!string.IsNullOrWhiteSpace(keywordName) && !string.IsNullOrWhiteSpace(keywordValue))
            {
                // Where adds the restriction to the same query object, so ignoring its return
                // value still narrows the query.
                query.Where(i => i.KeywordName == keywordName)
                     .Where(i => i.KeywordValue == keywordValue);
            }
            else
            {
                // Null and the empty string both mean no keyword in stored rows.
                query.Where(i => i.KeywordName == null || i.KeywordName == string.Empty)
                     .Where(i => i.KeywordValue == null || i.KeywordValue == string.Empty);
            }

            // Returns null when no row matches; more than one match makes SingleOrDefault throw.
            return query.SingleOrDefault();
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
