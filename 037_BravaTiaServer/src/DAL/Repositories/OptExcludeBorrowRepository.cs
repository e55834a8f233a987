/*
 * Stores and reads exclude-borrow option commands for one customer database through NHibernate.
 * Methods without an ISession parameter open their own session from CustomerName. Add and Update
 * commit their own transaction and log failures without rethrowing, and GetById returns null on a
 * missing row or an error. The session-taking Add and GetExclusion run inside a caller's unit of
 * work: Add logs and rethrows, and GetExclusion has no handler at all.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using System;
using log4net;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptExcludeBorrowRepository: IOptRepository
    {
        public string CustomerName;

        public OptExcludeBorrowRepository(string custName)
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
                _logger.Error(string.Format("Exception in adding exclude borrow ID = {0}", res.ID.ToString()), ex);
            }
        }

        /// <summary>
        /// Saves into the caller's session with no commit; the exception is logged and rethrown for
        /// the caller to roll back.
        /// </summary>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding exclude borrow ID = {0}", res.ID.ToString()), ex);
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
                _logger.Error(string.Format("Exception in updating exclude borrow ID = {0}", res.ID.ToString()), ex);
            }
        }

        public IOptCommand GetById(int resID)
        {
            IOptCommand command = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Get yields null if no row has this ID, and the entity is returned after its
                    // session has closed.
                    command = session.Get<OptExcludeBorrow>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in GetById exclude borrow ID = {0}", resID.ToString()), ex);
                command = null;
            }
            return command;
        }

        public System.Collections.Generic.IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            System.Collections.Generic.IList<IOptCommand> ret = null;

            // Opening the session is outside the try, so only query errors become a logged null
            // result.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery qry = session.CreateQuery("from OptExcludeBorrow o where o.OptFileId = :optfileid");
                    qry.SetInt32("optfileid", iOptFileID);
                    ret = qry.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_exclude_borrow for option file id: {0}", iOptFileID), ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds the exclusion for one feature, entity type and entity in the caller's session.
        /// UniqueResult returns null when nothing matches and throws when more than one row does,
        /// so duplicate rows for a combination make this call fail. The embedded line break is only
        /// whitespace in the HQL text.
        /// </summary>
        public OptExcludeBorrow GetExclusion(string strFeatureName, int iTypeID, int iEntityID, ISession session)
        {
            return session.CreateQuery("from OptExcludeBorrow \r\n                                                   where FEATURE_NAME = :featurename and ENTITY_TYPE = :entitytype and ENTITY_ID = :entityid")
                                                   .SetString("featurename", strFeatureName)
                                                   .SetInt32("entitytype", iTypeID)
                                                   .SetInt32("entityid", iEntityID)
                                                   .UniqueResult<OptExcludeBorrow>();
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
