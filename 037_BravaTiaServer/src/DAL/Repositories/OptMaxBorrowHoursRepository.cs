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
    /// Max borrow hourse repository class
    /// </summary>
    public class OptMaxBorrowHoursRepository : IOptRepository
    {
        /// <summary>
        /// Maximum borrow-hour settings of option files, one customer per instance.
        /// </summary>
        public string CustomerName;
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public OptMaxBorrowHoursRepository(string custName)
        {
            this.CustomerName = custName;
        }

        /// <summary>
        /// Adds an entry to the Max borrow hours table
        /// </summary>
        /// <param name="res">OptMaxBorrowHours object to be added</param>
        public void Add(IOptCommand res)
        {
            // Errors are logged and not rethrown, so an option-file import goes on with its next
            // line.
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
                _logger.Error(string.Format("Exception in adding max borrow hours ID = {0}", res.ID.ToString()), e);
            }
        }

        /// <summary>
        /// Retrieves a OptMaxBorrowHours object
        /// </summary>
        /// <param name="resID">OptMaxBorrowHours object ID</param>
        /// <returns>OptMaxBorrowHours object</returns>       
        public IOptCommand GetById(int resID)
        {
            OptMaxBorrowHours ret = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
                {
                    // A lookup that fails is logged and returns null, the same as an ID that does
                    // not exist.
                    ret = session.Get<OptMaxBorrowHours>(resID);
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in GetById max borrow hours ID = {0}", resID.ToString()), e);
            }

            return ret;
        }


        /// <summary>
        /// Retrieves the OptMaxBorrowHours objects of an option file
        /// </summary>
        /// <param name="iOptFileID">Option File ID</param>
        /// <returns>OptMaxBorrowHours objects</returns>       
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> OptMaxBorrowHoursList = null;
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                try
                {
                    var query = session.CreateQuery("from OptMaxBorrowHours o where o.OptFileId = :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    // Returns null instead of an empty list when the query fails.
                    OptMaxBorrowHoursList = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_max_borrow_hours for option file id: {0}", iOptFileID), ex);
                    return OptMaxBorrowHoursList;
                }
            }

            return OptMaxBorrowHoursList;
        }

        
        /// <summary>
        /// Removes entries to the OptMaxBorrowHours table for a given option file id and feature
        /// </summary>
        /// <param name="iOptionFileID">Option file ID</param>
        /// <param name="feature">Feature</param>
        public void Remove(int iOptionFileID, OptionFileFeature feature, ISession session)
        {
            try
            {
                var query = "DELETE FROM " + Tables.JALDEREN_OPTION_MAX_BORROW_HOURS + " WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :feature";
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
                _logger.Error("Exception in removing max borrow hours", e);
                throw;
            }
        }

        /// <summary>
        /// Adds an entry to the OptMaxBorrowHours table
        /// </summary>
        /// <param name="res">OptMaxBorrowHours object to be added</param>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                // Saves in the caller's session with no transaction; a failure is logged and
                // rethrown to the caller.
                session.Save(res);
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Exception in adding linger ID = {0}", res.ID.ToString()), e);
                throw;
            }
        }
    }
}
