using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using NHibernate;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;

// ReSharper disable CheckNamespace
namespace BravaTia.Server.DAL.Repositories
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Represents a DAL layer to Max manager
    /// </summary>
    public class OptMaxRepository : IOptRepository
    {
        /// <summary>
        /// The customer name selects which database the sessions opened by this repository connect
        /// to.
        /// </summary>
        public string CustomerName;

        public OptMaxRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Adds Max
        /// </summary>
        /// <param name="res">The Max instance</param>
        public void Add(IOptCommand res)
        {
            // Errors are logged and not rethrown, so a failed insert is silent to the caller.
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // This overload commits in its own transaction and is not part of any
                    // surrounding unit of work.
                    using (var transaction = session.BeginTransaction())
                    {
                        session.Save(res);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding max ID = {0}", res.ID.ToString()), ex);
            }
        }

        /// <summary>
        /// Adds Max
        /// </summary>
        /// <param name="res">The Max instance</param>
        public void Add(IOptCommand res, ISession session)
        {
            // The caller's session and transaction are used, and the caller must commit. A save
            // failure is logged and rethrown.
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding max ID = {0}", res.ID.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns specific max
        /// </summary>
        /// <param name="resID">The id of max to return</param>
        /// <returns>IOptCommand object</returns>
        public IOptCommand GetById(int resID)
        {
            // Returns null if the id does not exist or the lookup throws.
            OptMax res = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    res = session.Get<OptMax>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(
                    string.Format("Exception in GetById max ID = {0}",
                                  resID.ToString()), ex);
            }
            return res;
        }
        /// <summary>
        /// Returns the max entries of an option file
        /// </summary>
        /// <param name="iOptFileID">The option file id</param>
        /// <returns>A list with all the max entries of this option file</returns>
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            // Null means the read failed. An option file with no max entries yields an empty list
            // instead.
            IList<IOptCommand> res = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery query =
                        session.CreateQuery("from OptMax o where o.OptFileId =" +
                                            " :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    res = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        string.Format(
                            "Error in reading table jalderen_option_max for option file id: {0}", iOptFileID), ex);
                }
            }
            return res;
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
