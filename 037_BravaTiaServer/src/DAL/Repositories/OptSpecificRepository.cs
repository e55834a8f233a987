/*
 * Repositories for two kinds of option command, include-all and include-borrow, stored through
 * NHibernate sessions opened for the constructor's customer name. Each class has an Add and an
 * Update that open a session and commit their own transaction. There is also an Add overload that
 * saves into a caller's session without committing, plus readers by primary key and by option file
 * ID. The include-all methods log exceptions and then return null or return without saving.
 * Include-borrow Add first checks OptExcludeBorrowRepository and, for users, their group
 * memberships from OptGroupRepository, and skips the save with a warning when an exclusion
 * matches.
 */
using log4net;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace BravaTia.Server.DAL.Repositories
{
    public class OptIncludeAllRepository : IOptRepository
    {
        private static readonly ILog _logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string CustomerName;
        public OptIncludeAllRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Opens its own session and transaction. Any exception is logged and not rethrown, so the
        /// caller gets no signal that the save failed.
        /// </summary>
        public void Add(IOptCommand res)
        {
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.Save(res);
                        trans.Commit();
                    }
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in adding include all ID = {0}", res.ID.ToString()), ee);
            }
        }
        /// <summary>
        /// Saves into the caller's session with no transaction or flush here, so the row persists
        /// only when the caller commits. Errors are logged and swallowed, unlike the include-borrow
        /// overload.
        /// </summary>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                session.Save(res);
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in adding include all ID = {0}", res.ID.ToString()), ee);
            }
        }

        public void Update(OptCommand res)
        {
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.Update(res);
                        trans.Commit();
                    }
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in updating include all ID = {0}", res.ID.ToString()), ee);
            }
        }

        public IOptCommand GetById(int resID)
        {
            OptIncludeAll allres = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Get returns null when no row has this ID. A failure also leaves null, so a
                    // null result does not tell the two cases apart.
                    allres = session.Get<OptIncludeAll>(resID);
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in GetById include all ID = {0}", resID.ToString()), ee);
            }
            return allres;
        }

        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> res = null;
            // The session is opened outside the try, so an error while opening propagates. An
            // error in the query itself is logged and gives null rather than an empty list.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    // HQL over the mapped OptIncludeAll entity and its OptFileId property. Rows
                    // come back typed as IOptCommand.
                    IQuery query = session.CreateQuery("from OptIncludeAll o where o.OptFileId = :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    res = query.List<IOptCommand>();
                }
                catch (Exception ee)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_includeall for option file id: {0}", iOptFileID), ee);
                }
            }
            return res;
        }
    }

    public class OptIncludeBorrowRepository : IOptRepository
    {
        private static readonly ILog _logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string CustomerName;
        public OptIncludeBorrowRepository(string custName)
        {
            CustomerName = custName;
        }

        public void Add(IOptCommand incl)
        {
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        _logger.Debug(string.Format("OptIncludeBorrowRepository trying to add IncludeBorrow"));

                        OptIncludeBorrow borrow = incl as OptIncludeBorrow;
                        // An existing exclusion wins over the include. The transaction is then
                        // disposed without a commit, nothing is saved, and the caller sees only
                        // the warning log.
                        if (AlreadyExcluded(borrow, session))
                        {
                            _logger.Warn(string.Format("{0} already excluded from {1}", borrow.EntityId.ToString(), borrow.FeatureName));
                        }
                        else
                        {
                            session.Save(incl);
                            // The commit happens only on the save path, so a skipped include
                            // leaves the database untouched.
                            trans.Commit();
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in adding include borrow ID = {0}", incl.ID.ToString()), ee);
            }
        }

        /// <summary>
        /// Works in the caller's session and commits nothing. Unlike the other Add methods it
        /// rethrows after logging, so the error reaches the caller that owns the transaction.
        /// </summary>
        public void Add(IOptCommand incl, ISession session)
        {
            try
            {
                _logger.Debug(string.Format("OptIncludeBorrowRepository trying to add IncludeBorrow"));

                // The cast yields null for any command that is not an OptIncludeBorrow.
                // AlreadyExcluded then throws, and the catch below logs and rethrows it.
                OptIncludeBorrow borrow = incl as OptIncludeBorrow;

                if (AlreadyExcluded(borrow, session))
                {
                    _logger.Warn(string.Format("{0} already excluded from {1}", borrow.EntityId.ToString(), borrow.FeatureName));
                }
                else
                {
                    session.Save(incl);
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in adding include borrow ID = {0}", incl.ID.ToString()), ee);
                throw;
            }
        }
        /// <summary>
        /// Updates in a fresh session with its own commit. Failures are logged and swallowed, as in
        /// the include-all repository.
        /// </summary>
        public void Update(OptCommand res)
        {
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction trans = session.BeginTransaction())
                    {
                        session.Update(res);
                        trans.Commit();
                    }
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in updating include borrow ID = {0}", res.ID.ToString()), ee);
            }
        }

        public IOptCommand GetById(int resID)
        {
            OptIncludeBorrow borrow = null;
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Returns null both when the ID has no row and when the lookup throws.
                    borrow = session.Get<OptIncludeBorrow>(resID);
                }
            }
            catch (Exception ee)
            {
                _logger.Error(string.Format("Exception in GetById include borrow ID = {0}", resID.ToString()), ee);
            }
            
            return borrow;
            
        }

        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> res = null;
            // As in the include-all reader, a failure to open the session propagates, while a
            // query error is logged and returns null.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery query = session.CreateQuery("from OptIncludeBorrow o where o.OptFileId = :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    res = query.List<IOptCommand>();
                }
                catch (Exception ee)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_include_borrow for option file id: {0}", iOptFileID), ee);
                }
            }
            return res;
        }

        /// <summary>
        /// Checks whether an exclude-borrow for the same feature already covers the include's
        /// entity. GROUP and HOST_GROUP entities are matched directly on type and ID. A USER is
        /// matched through the groups it belongs to, and any other entity type is never treated as
        /// excluded.
        /// </summary>
        private bool AlreadyExcluded(OptIncludeBorrow incl, ISession session)
        {
            OptExcludeBorrowRepository exclRepo = new OptExcludeBorrowRepository(CustomerName);

            if (incl.EntityType == Convert.ToInt32(OptionEntityType.GROUP) || incl.EntityType == Convert.ToInt32(OptionEntityType.HOST_GROUP))
            {
                // The exclusion lookup reuses the session passed in, so it sees rows the caller
                // has saved but not yet committed.
                OptExcludeBorrow excl = exclRepo.GetExclusion(incl.FeatureName, incl.EntityType, incl.EntityId, session);
                if (excl != null)
                {
                    return true;
                }
                return false;
            }
            else if (incl.EntityType == Convert.ToInt32(OptionEntityType.USER))
            {
                OptGroupRepository groupRepo = new OptGroupRepository(CustomerName);

                // GetGroupsByUserID opens a separate session, so memberships are read outside the
                // caller's transaction. A user in no group yields false. For example, a user in
                // groups 3 and 5, with feature F excluded for group 5, checks 3 (no exclusion) and
                // then 5 (found), and returns true.
                foreach (int groupId in groupRepo.GetGroupsByUserID(incl.EntityId))
                {
                    // A user's groups are checked only as GROUP-type exclusions, never as
                    // HOST_GROUP.
                    OptExcludeBorrow excl = exclRepo.GetExclusion(incl.FeatureName, Convert.ToInt32(OptionEntityType.GROUP), groupId, session);
                    if (excl != null)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
                return false;

        }
    }
}
