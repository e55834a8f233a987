/*
 * Stores and reads borrow-lowwater option commands for one customer's database through NHibernate.
 * Each self-contained method opens its own session from SessionProducer, keyed by CustomerName.
 * The overloads that take an ISession work inside a caller's unit of work and leave committing to
 * the caller. Add, Update and GetById log failures without rethrowing, whereas the session-taking
 * Add and Remove log and rethrow so the caller can roll back. Remove deletes by raw SQL rather
 * than through entities, matching on option file, feature and keyword columns.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptBorrowLowwaterRepository : IOptRepository
    {
        /// <summary>
        /// Selects which customer database every session in this repository opens; it is set once
        /// by the constructor and read on each call.
        /// </summary>
        public string CustomerName;

        public OptBorrowLowwaterRepository(string custName)
        {
            CustomerName = custName;
        }

        public void Add(IOptCommand res)
        {
            try
            {
                // A fresh session and transaction per call means this save commits on its own and
                // cannot join a larger change. Failures are logged and swallowed, so the caller
                // gets no signal.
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
                _logger.Error(string.Format("Exception in adding borrow lowwater ID = {0}", res.ID.ToString()), ex);
            }
        }

        public void Update(OptCommand res)
        {
            try
            {
                // Mirrors Add: the method uses its own session and commit, res is attached to the
                // new session and written on commit, and errors are logged and not rethrown.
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
                _logger.Error(string.Format("Exception in updating borrow lowwater ID = {0}", res.ID.ToString()), ex);
            }
        }

        public IOptCommand GetById(int resID)
        {
            OptBorrowLowwater command = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Get returns null when no row has this ID. The session closes on return, so
                    // the entity comes back detached from any open session.
                    command = session.Get<OptBorrowLowwater>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in GetById borrow lowwater ID = {0}", resID.ToString()), ex);
                // Null reports both a missing row and a failed lookup, so the caller cannot tell
                // the two apart.
                command = null;
            }
            return command;
        }

        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> ret = null;

            // Unlike GetById, the session is opened outside the try, so a failure to open it
            // propagates to the caller instead of being logged.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery qry = session.CreateQuery("from OptBorrowLowwater o where o.OptFileId = :optfileid");
                    qry.SetInt32("optfileid", iOptFileID);
                    // This HQL runs against the mapped OptBorrowLowwater entity. A file with no
                    // rows yields an empty list, while null is returned only after a logged query
                    // error.
                    ret = qry.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_borrow_lowwater for option file id: {0}", iOptFileID), ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Saves into the caller's session without committing. The caller owns the transaction; a
        /// failure is logged and rethrown.
        /// </summary>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding borrow lowwater ID = {0}", res.ID.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes every row for this option file and feature whose keyword pair matches the
        /// feature's, inside the caller's session; nothing commits here.
        /// </summary>
        public void Remove(int iOptionFileID, OptionFileFeature feature, ISession session)
        {
            try
            {
                string strSql = string.Format("DELETE FROM {0} WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :feature", Tables.JALDEREN_OPTION_BORROW_LOWWATER);

                // Keywords count only when both name and value are non-blank. Example: KeywordName
                // set but KeywordValue blank goes to the else branch, so only rows without any
                // keyword are deleted.
                if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    strSql += " AND KEYWORD_NAME = :keywordName AND KEYWORD_VALUE = :keywordValue";
                }
                else
                {
                    // NULL and the empty string are treated as the same no-keyword state in stored
                    // rows.
                    strSql += " AND (KEYWORD_NAME IS NULL OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR KEYWORD_VALUE = '')";
                }

                ISQLQuery qry = session.CreateSQLQuery(strSql);

                qry.SetInt32("optfileid", iOptionFileID);
                qry.SetString("feature", feature.FeatureName);
                // This test must stay identical to the one that built the SQL, because the two
                // keyword parameters exist in the query text only in that branch.
                if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    qry.SetString("keywordName", feature.KeywordName);
                    qry.SetString("keywordValue", feature.KeywordValue);
                }

                qry.ExecuteUpdate();
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in removing borrow lowwater", ex);
                throw;
            }
        }

        /// <summary>
        /// One shared log4net logger for the class, named after the declaring type.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
