/*
 * Manages which computers belong to which host groups by running raw SQL against the
 * group-computer link table for one customer database. Adding and removing hosts happen inside one
 * transaction per call, and each change marks the option files linked to the group as modified in
 * that same session, so they are saved when it commits. Errors are logged and returned as false,
 * not thrown.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using BravaTia.Server.DAL.Domain;
using NHibernate;
using NHibernate.Type;

namespace BravaTia.Server.DAL.Repositories
{
    public class ComputerGroupRepository
    {
        public string CustomerName;
        public ComputerGroupRepository(string custName)
        {
            CustomerName = custName;
        }

        public IList<int> GetGroupsByComputerID(int computerID)
        {
            IList<int> result = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
            {
                // Returns the IDs of every group the computer belongs to, typed as Int32 through
                // AddScalar; the list is empty when the computer belongs to no group.
                ISQLQuery query = session.CreateSQLQuery("SELECT GROUP_ID FROM " + Tables.JALDEREN_GROUPS_COMPUTERS + " WHERE COMPUTER_ID = :computerid");
                query.AddScalar("GROUP_ID", NHibernateUtil.Int32);
                query.SetInt32("computerid", computerID);

                result = query.List<int>();
            }

            return result;

        }

        public bool AddHostsToHostGroup(int hostGroupID, List<int> hosts)
        {
            bool HostsAreAdded = false;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        foreach (int hostID in hosts)
                        {
                            // Each host is checked for an existing link before it is inserted, so
                            // hosts that are already members, such as 5 in the list [5, 7] when 5
                            // is present, are skipped and no duplicate row is created.
                            ISQLQuery query = session.CreateSQLQuery("select count(GROUP_ID) as GROUP_COUNT from " + Tables.JALDEREN_GROUPS_COMPUTERS + " where GROUP_ID = :groupid and COMPUTER_ID = :computerid");
                            query.SetInt32("groupid", hostGroupID);
                            query.SetInt32("computerid", hostID);
                            query.AddScalar("GROUP_COUNT", NHibernateUtil.Int32);
                            int count = query.UniqueResult<int>();
                            if (count == 0)
                            {
                                ISQLQuery insert = session.CreateSQLQuery("INSERT INTO " + Tables.JALDEREN_GROUPS_COMPUTERS + " (GROUP_ID, COMPUTER_ID)" + "VALUES (:groupid , :computerid)");
                                insert.SetInt32("groupid", hostGroupID);
                                insert.SetInt32("computerid", hostID);

                                insert.ExecuteUpdate();
                                // The group's option files are marked for every host actually
                                // inserted, so adding three new hosts marks them three times
                                // within the same session.
                                MakeHostGroupOptionFileDirty(hostGroupID, session);
                            }
                        }
                        // Inserts and option-file flags commit together. If an exception is thrown
                        // first, the transaction is disposed without a commit and the method
                        // returns false.
                        tx.Commit();
                        HostsAreAdded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                HostsAreAdded = false;
                _logger.Error("Failed to add hosts to hostGroup", ex);
            }

            return HostsAreAdded;

        }

        /// <summary>
        /// Option-file IDs are read through a separate repository, but the flags are set on
        /// entities loaded into the caller's session, so they are written when that session's
        /// transaction commits.
        /// </summary>
        private void MakeHostGroupOptionFileDirty(int hostGroupID, ISession session)
        {
            OptComputerGroupRepository optCompGroupsRep = new OptComputerGroupRepository(CustomerName);
            IList<int> optFilesIDs = optCompGroupsRep.GetOptionFilesForHostGroup(hostGroupID);
            if (optFilesIDs != null && optFilesIDs.Count > 0)
            {
                foreach (int optFileID in optFilesIDs)
                {
                    OptionFile optFile = session.Load<OptionFile>(optFileID);
                    optFile.IsModified = '1';
                }
            }
        }
        public bool DeleteHostsFromHostGroup(int hostGroupID, List<int> hosts)
        {
            bool HostsAreDeleted = false;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        // Copies the list into an array for SetParameterList, which expands it
                        // into the IN clause.
                        int[] ids = new int[hosts.Count];
                        int count = 0;
                        foreach (int i in hosts)
                        {
                            ids[count] = i;
                            count++;
                        }


                        ISQLQuery update = session.CreateSQLQuery("Delete from " + Tables.JALDEREN_GROUPS_COMPUTERS + " where GROUP_ID = :groupid and COMPUTER_ID in (:computerIDs)");

                        update.SetInt32("groupid", hostGroupID);
                        update.SetParameterList("computerIDs", ids);

                        update.ExecuteUpdate();
                        // The group's option files are marked once, whether or not any link rows
                        // were removed.
                        MakeHostGroupOptionFileDirty(hostGroupID, session);

                        tx.Commit();

                        HostsAreDeleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                HostsAreDeleted = false;
                _logger.Error("Failed to delete hosts from hostGroup", ex);
            }

            return HostsAreDeleted;
        }


        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    }
}
