using NHibernate;
using BravaTia.Server.VO;

namespace BravaTia.Server.DAL.Repositories
{
    using log4net;
    using BravaTia.Server.DAL.Domain;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Linger repository class
    /// </summary>
    public class OptLingerRepository : IOptRepository
    {
        /// <summary>
        /// Linger settings of option files, one customer per instance.
        /// </summary>
        public string CustomerName;
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public OptLingerRepository(string custName)
        {
            this.CustomerName = custName;
        }

        /// <summary>
        /// Adds an entry to the optlinger table
        /// </summary>
        /// <param name="res">OptLinger object to be added</param>
        public void Add(IOptCommand res)
        {
            // Errors are logged and swallowed, so callers cannot tell whether the save succeeded.
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
                {
                    using (var trans = session.BeginTransaction())
                    {
                        session.Save(res);
                        trans.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in adding linger ID = {0}", res.ID.ToString()), e);
            }
        }

        /// <summary>
        /// Retrieves a OptLinger object
        /// </summary>
        /// <param name="resID">OptLinger object ID</param>
        /// <returns>OptLinger object</returns>       
        public IOptCommand GetById(int resID)
        {
            OptLinger ret = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
                {
                    // A lookup that fails is logged and returns null, the same as an ID that does
                    // not exist.
                    ret = session.Get<OptLinger>(resID);
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in GetById linger ID = {0}", resID.ToString()), e);
            }

            return ret;
        }


        /// <summary>
        /// Retrieves a OptLinger object
        /// </summary>
        /// <param name="iOptFileID">Option File ID</param>
        /// <returns>OptLinger object</returns>       
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> OptLingerList = null;
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                try
                {
                    var query = session.CreateQuery("from OptLinger o where o.OptFileId = :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    // Returns null instead of an empty list when the query fails.
                    OptLingerList = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_linger for option file id: {0}", iOptFileID), ex);
                    return OptLingerList;
                }
            }

            return OptLingerList;
        }

        /// <summary>
        /// Adds an entry to the optlinger table
        /// </summary>
        /// <param name="res">OptLinger object to be added</param>
        public void Add(IOptCommand res, ISession session)
        {
            // Saves in the caller's session with no transaction of its own. An exception is logged
            // and rethrown to the caller.
            try
            {
                session.Save(res);
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in adding linger ID = {0}", res.ID.ToString()), e);
                throw;
            }
        }

        /// <summary>
        /// Removes entries to the optlinger table for a given option file id and feature
        /// </summary>
        /// <param name="iOptionFileID">Option file ID</param>
        /// <param name="feature">Feature</param>
        public void Remove(int iOptionFileID, OptionFileFeature feature, ISession session)
        {
            try
            {
                var query = "DELETE FROM " + Tables.JALDEREN_OPTION_LINGER + " WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :feature";
                // With both keyword name and value set, only that exact keyword row is deleted. If
                // either one is blank, only the feature's rows without a keyword go, and rows with
                // a keyword stay.
                if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    query += " AND KEYWORD_NAME = :keywordName AND KEYWORD_VALUE = :keywordValue";
                }
                else
                {
                    query += " AND (KEYWORD_NAME IS NULL OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR KEYWORD_VALUE = '')";
                }
                var nhQuery = session.CreateSQLQuery(query);
                nhQuery.SetInt32("optfileid", iOptionFileID);
                nhQuery.SetString("feature", feature.FeatureName);
                // This condition must stay identical to the one that built the SQL, or named
                // parameters would be missing or left unused.
                if (!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                {
                    nhQuery.SetString("keywordName", feature.KeywordName);
                    nhQuery.SetString("keywordValue", feature.KeywordValue);
                }
                nhQuery.ExecuteUpdate();
            }
            catch (Exception e)
            {
                _logger.Error("Exception in removing linger", e);
                throw;
            }
        }
    }
}
