/*
 * Stores, reads and deletes timeout option records (OptTimeout) in one customer's database, chosen
 * by the name given to the constructor and passed to SessionProducer on every call. The
 * single-argument Add, GetById and GetByOptFileID each open and close their own session, log any
 * exception and return normally. A failure there shows up only in the log or as a null result. The
 * Add overload that takes a session, and Remove, work inside the caller's session, never commit,
 * and rethrow after logging, so the caller owns the transaction.
 */
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Domain;
using NHibernate;
using System;
using NHibernate.Criterion;
using NHibernate.Transform;
using BravaTia.Server.DAL;
using BravaTia.Server.VO;
using BravaTia.Server;
using System.Reflection;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptTimeoutRepository : IOptRepository
    {
        /// <summary>
        /// Customer key used to pick the database session; it is read on each call, so changing it
        /// redirects later calls.
        /// </summary>
        public string CustomerName;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public OptTimeoutRepository(string custName)
        {
            CustomerName = custName;
        }
        public void Add(IOptCommand res)
        {
            // Saves and commits in a private transaction; if Save or Commit throws, the
            // transaction is disposed uncommitted and the error is only logged, so the caller
            // cannot tell the record was not stored.
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        session.Save(res);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in adding timeout ID = {0}", res.ID.ToString()), e);
            }
        }

        /// <summary>
        /// Uses the caller's session and leaves commit to the caller; errors are logged and
        /// rethrown.
        /// </summary>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                session.Save(res);
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in adding Timeout ID = {0}", res.ID.ToString()), e);
                throw;
            }
        }

        public void Remove(Int32 iOptionFileID, OptionFileFeature feature, ISession session)
        {
            try
            {
                string sqlfilter = "DELETE FROM " + Tables.JALDEREN_OPTION_TIMEOUT + " WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :feature";
                // The keyword filter is chosen by the same test as the parameter binding below;
                // the two must stay in step, or the query carries an unbound or unused parameter.
                if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    sqlfilter += " AND KEYWORD_NAME = :keywordName AND KEYWORD_VALUE = :keywordValue";
                }
                else
                {
                    // A feature counts as keyword-less unless both name and value are non-blank:
                    // with KeywordName "x" and a blank KeywordValue, only rows whose keyword name
                    // and value are both null or empty are deleted.
                    sqlfilter += " AND (KEYWORD_NAME IS NULL OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR KEYWORD_VALUE = '')";
                }
                var query = session.CreateSQLQuery(sqlfilter);
                query.SetInt32("optfileid", iOptionFileID);
                query.SetString("feature", feature.FeatureName);
                if (!String.IsNullOrWhiteSpace(feature.KeywordName) && !String.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    query.SetString("keywordName", feature.KeywordName);
                    query.SetString("keywordValue", feature.KeywordValue);
                }
                query.ExecuteUpdate();
            }
            catch (Exception e)
            {
                _logger.Error("Exception in removing timeout", e);
                throw;
            }
        }

        public IOptCommand GetById(Int32 resID)
        {
            OptTimeout res = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Get returns null when no row has this ID, and res also stays null after an
                    // error, so a null result means either case.
                    res = session.Get<OptTimeout>(resID);
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in GetById timeout ID = {0}", resID.ToString()), e);
            }
            return res;
        }

        public IList<IOptCommand> GetByOptFileID(Int32 iOptFileID)
        {
            IList<IOptCommand> list = null;
            using (ISession m_Session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery command = m_Session.CreateQuery("from OptTimeout o where o.OptFileId = :optfileid");
                    command.SetInt32("optfileid", iOptFileID);
                    list = command.List<IOptCommand>();
                }
                catch (Exception e)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_timeout for option file id: {0}", iOptFileID), e);
                }
            }
            // Gives null, not an empty list, when the query failed; otherwise it is the list the
            // query produced, empty if no row has this option file ID.
            return list;
        }
    }
}
