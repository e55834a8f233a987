using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using NHibernate;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;

// ReSharper disable CheckNamespace
namespace BravaTia.Server.DAL.Repositories
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Represents a DAL layer to maxOverdraft manager
    /// </summary>
    public class OptMaxOverdraftRepository : IOptRepository
    {
        /// <summary>
        /// The customer name selects which database the sessions opened by this repository connect
        /// to. SessionProducer.OpenSession receives it on every call.
        /// </summary>
        public string CustomerName;

        public OptMaxOverdraftRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Adds maxOverdraft
        /// </summary>
        /// <param name="res">The maxOverdraft instance</param>
        public void Add(IOptCommand res)
        {
            // Failures are logged and swallowed, so callers cannot tell whether the row was saved.
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // This overload owns its session and transaction and commits the save on its
                    // own, independently of any other write.
                    using (var transaction = session.BeginTransaction())
                    {
                        session.Save(res);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding max overdraft ID = {0}", res.ID.ToString()), ex);
            }
        }

        /// <summary>
        /// Adds maxOverdraft
        /// </summary>
        /// <param name="res">The maxOverdraft instance</param>
        public void Add(IOptCommand res, ISession session)
        {
            // The caller owns the session and any transaction, and nothing is committed here. A
            // failed save is logged and rethrown, so the caller can roll back its transaction.
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding Max Overdraft ID = {0}", res.ID.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes a maxOverdraft by given file id
        /// </summary>
        /// <param name="iOptionFileID">id of the file to delete</param>
        public void Remove(int iOptionFileID, OptionFileFeature feature, ISession session)
        {
            try
            {
                // A feature rule is matched by option file, feature name and keyword. Only the
                // overdraft rows of one feature and keyword pair are removed, not the whole file.
                string query = "DELETE FROM " + Tables.JALDEREN_OPTION_MAX_OVERDRAFT + " WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :feature";
                // A keyword filter applies only when both name and value are non-blank. If either
                // one is blank, the request is treated as having no keyword.
                if(!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    query += " AND KEYWORD_NAME = :keywordName AND KEYWORD_VALUE = :keywordValue";
                }
                else
                {
                    // A blank keyword may be stored as NULL or as an empty string, so both forms
                    // must match. Without this, rows that have a keyword would also be deleted
                    // along with the keyword-less ones.
                    query += " AND (KEYWORD_NAME IS NULL OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR KEYWORD_VALUE = '')";
                }

                var sq = session.CreateSQLQuery(query);
                sq.SetInt32("optfileid", iOptionFileID);
                sq.SetString("feature", feature.FeatureName);
                // The keyword parameters exist in the SQL only under the same condition as above.
                // Binding them unconditionally would fail when the placeholders are absent.
                if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    sq.SetString("keywordName", feature.KeywordName);
                    sq.SetString("keywordValue", feature.KeywordValue);
                }
                // Runs in the caller's session and transaction, so the delete takes effect only
                // when the caller commits.
                sq.ExecuteUpdate();
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in removing max overdraft", ex);
                throw;
            }
        }
        /// <summary>
        /// Returns specific overdraft
        /// </summary>
        /// <param name="resID">The id of the overdraft to return</param>
        /// <returns>IOptCommand object</returns>
        public IOptCommand GetById(int resID)
        {
            // Returns null when no row has this id or when loading fails. The failure is only
            // logged.
            OptMaxOverdraft res = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    res = session.Get<OptMaxOverdraft>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(
                    string.Format("Exception in GetById max overdraft ID = {0}",
                                  resID.ToString()), ex);
            }
            return res;
        }
        /// <summary>
        /// Returns the overdrafts of an option file
        /// </summary>
        /// <param name="iOptFileID">The option file id</param>
        /// <returns>A list with all the overdrafts of this option file  object</returns>
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            // Stays null if the query throws, so callers must tell null (error) apart from an
            // empty list (no rows).
            IList<IOptCommand> res = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery query =
                        session.CreateQuery("from OptMaxOverdraft o where o.OptFileId =" +
                                            " :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    // Every OptMaxOverdraft row of the file is returned, regardless of feature or
                    // keyword.
                    res = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        string.Format(
                            "Error in reading table jalderen_option_max_overdraft for option file id: {0}", iOptFileID), ex);
                }
            }
            return res;
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
