/*
 * Manages the link table between option files and host groups and resolves host groups attached to
 * an option file. AttachHostGroupToOptionFile works inside a caller's session and adds a link only
 * when none exists. The two lookups open their own session per call from CustomerName and return
 * distinct integer IDs. GetGroupIdByNameAndOptionFileID reads only the in-memory HostGroups
 * collection of the given OptionFile and runs no query. None of the query methods catch
 * exceptions, so database errors reach the caller.
 */
using BravaTia.Server.DAL.Domain;
using System;
using log4net;
using System.Reflection;
using NHibernate;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Type;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// This class does not implement IOptRepository; it holds only link-table and lookup helpers.
    /// </summary>
    public class OptComputerGroupRepository
    {
        public string CustomerName;

        public OptComputerGroupRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Runs in the caller's session and transaction; a null option file ID makes the call a
        /// no-op.
        /// </summary>
        public void AttachHostGroupToOptionFile(ISession session, int iGroupID, int? iOptFileID)
        {
            if (!iOptFileID.HasValue)
            {
                return;
            }

            ISQLQuery sqlQry = session.CreateSQLQuery(
                                string.Format("SELECT COUNT(OPT_FILE_ID) AS COUNT_ID FROM {0} WHERE OPT_FILE_ID = :optfileid AND HOSTGROUP_ID = :hostgroupid", Tables.JALDEREN_OPTION_FILE_HOSTGROUP));
            sqlQry.AddScalar("COUNT_ID", NHibernateUtil.Int32);
            sqlQry.SetInt32("optfileid", iOptFileID.Value);
            sqlQry.SetInt32("hostgroupid", iGroupID);

            // Checking before inserting keeps each (OPT_FILE_ID, HOSTGROUP_ID) pair to one row, so
            // calling this twice for the same pair adds a single link.
            int iCount = sqlQry.UniqueResult<int>();

            if (iCount == 0)
            {
                ISQLQuery qry = session.CreateSQLQuery(
                                        string.Format("INSERT INTO {0} (OPT_FILE_ID, HOSTGROUP_ID) VALUES (:optfileid, :hostgroupid)", Tables.JALDEREN_OPTION_FILE_HOSTGROUP));

                qry.SetInt32("optfileid", iOptFileID.Value);
                qry.SetInt32("hostgroupid", iGroupID);
                qry.ExecuteUpdate();
            }
        }

        public int? GetGroupIdByNameAndOptionFileID(string groupName, OptionFile optFile)
        {
            int? groupId = null;

            if (optFile != null && optFile.HostGroups != null)
            {
                // A group matches if either its original name or its current name equals
                // groupName.
                var groups = optFile.HostGroups.Where(hg => hg.OriginalName == groupName || hg.GroupName == groupName).ToList();

                Group grp = null;
                if (groups.Count == 1)
                {
                    grp = groups[0];
                }
                else if (groups.Count > 1)
                {
                    // When several groups match, the exact current name wins. Example: group A has
                    // OriginalName "X" and GroupName "Y", and group B has GroupName "X"; searching
                    // "X" finds both and picks B. SingleOrDefault throws if two share that
                    // GroupName and yields null if none does.
                    grp = groups.Where(g => g.GroupName == groupName).SingleOrDefault();
                }

                // A null optFile or HostGroups skips this block and returns null without logging;
                // only a failed match is logged.
                if (grp != null)
                {
                    groupId = grp.ID;
                }
                else
                {
                    _logger.ErrorFormat("!!!!!!!!!!!!!!!!!!!!!!!!!! Couldn't find group name: [{0}] attached to options file:[{1}]", groupName, optFile.Description);
                }
            }

            return groupId;
        }


        public IList<int> GetOptionFilesForHostGroup(int hostGroupID)
        {
            IList<int> lstRet = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Returns each option file ID once, even if the link table holds the pair more
                // than once.
                string strSql = string.Format("SELECT DISTINCT OPT_FILE_ID FROM {0} WHERE HOSTGROUP_ID = :hostgrpID", Tables.JALDEREN_OPTION_FILE_HOSTGROUP);

                ISQLQuery sqlQry = session.CreateSQLQuery(strSql);
                sqlQry.AddScalar("OPT_FILE_ID", NHibernateUtil.Int32);
                sqlQry.SetInt32("hostgrpID", hostGroupID);

                lstRet = sqlQry.List<int>();
            }

            return lstRet;
        }

        public IList<int> GetRelatedLicenseServers(int hostGroupID)
        {
            IList<int> lstRet = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Joins link rows to option files on OPT_FILE_ID = ID to collect the license
                // server of every option file that uses this host group, each listed once.
                string strSql = "SELECT DISTINCT " + Tables.JALDEREN_OPTION_FILES + ".LICENSE_SERVER_ID ";
                strSql = strSql + " FROM " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + " ";
                strSql = strSql + " inner join " + Tables.JALDEREN_OPTION_FILES + "  on ";
                strSql = strSql + " " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + ".OPT_FILE_ID = " + Tables.JALDEREN_OPTION_FILES + ".ID ";
                strSql = strSql + "where " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + ".HOSTGROUP_ID = :hostGrpID";

                ISQLQuery sqlQry = session.CreateSQLQuery(strSql);
                sqlQry.AddScalar("LICENSE_SERVER_ID", NHibernateUtil.Int32);
                sqlQry.SetInt32("hostGrpID", hostGroupID);

                lstRet = sqlQry.List<int>();
            }

            return lstRet;
        }


        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
