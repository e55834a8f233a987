using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using NHibernate;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

// ReSharper disable CheckNamespace
namespace BravaTia.Server.DAL.Repositories
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Represents a DAL layer to reserved manager
    /// </summary>
    public class OptReservedRepository : IOptRepository
    {
        /// <summary>
        /// The customer name selects which database the sessions opened by this repository connect
        /// to.
        /// </summary>
        public string CustomerName;

        public OptReservedRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Adds reserved
        /// </summary>
        /// <param name="res">The reserved instance</param>
        public void Add(IOptCommand res)
        {
            // Insert failures are logged and not rethrown, so an option-file import goes on with
            // its next line.
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // This overload commits on its own transaction, separate from any caller's
                    // unit of work.
                    using (var transaction = session.BeginTransaction())
                    {
                        session.Save(res);
                        transaction.Commit();
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding reserved ID = {0}", res.ID.ToString()), ex);
            }
        }

        /// <summary>
        /// Adds reserved
        /// </summary>
        /// <param name="res">The reserved instance</param>
        public void Add(IOptCommand res, ISession session)
        {
            // Runs inside the caller's session, and the caller must commit. Exceptions are logged
            // and rethrown.
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding reserved ID = {0}", res.ID.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes a reserved by given file id
        /// </summary>
        /// <param name="iOptionFileID">id of the file to delete</param>
        public void Remove(int iOptionFileID, ISession session, OptionEntityType enEntityType)
        {
            try
            {
                // Removes every reserved row of one entity type in the file, for all features and
                // keywords. Group and host group links are not pruned here.
                ISQLQuery query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_RESERVED + " WHERE OPT_FILE_ID = :optfileid AND ENTITY_TYPE = :entitytype");
                query.SetInt32("optfileid", iOptionFileID);
                query.SetInt32("entitytype", (int)enEntityType);
                // Takes effect with the caller's transaction commit.
                query.ExecuteUpdate();
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in removing Reserved", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns specific reserved
        /// </summary>
        /// <param name="resID">The id of the reserved to return</param>
        /// <returns>IOptCommand object</returns>
        public IOptCommand GetById(int resID)
        {
            // Null means the ID was not found or the load failed.
            OptReserved res = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    res = session.Get<OptReserved>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(
                    string.Format("Exception in GetById reserved ID = {0}",
                                  resID.ToString()), ex);
            }
            return res;
        }
        /// <summary>
        /// Returns the reserveds of an option file
        /// </summary>
        /// <param name="iOptFileID">The option file id</param>
        /// <returns>A list with all the reserveds of this option file  object</returns>
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            // Null signals a read error. An empty list means the file has no reserved rows.
            IList<IOptCommand> res = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery query =
                        session.CreateQuery("from OptReserved o where o.OptFileId =" +
                                            " :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    res = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        string.Format(
                            "Error in reading table jalderen_option_reserved for option file id: {0}", iOptFileID), ex);
                }
            }
            return res;
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
