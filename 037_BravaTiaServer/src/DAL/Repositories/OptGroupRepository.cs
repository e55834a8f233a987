/*
 * Manages links between groups and option files, and reads users' group memberships, through raw
 * SQL over NHibernate sessions. AttachGroupToOptionFile works inside a session the caller passes
 * in and begins no transaction, so the caller decides when the insert is committed. The two list
 * readers each open their own read session per call, using the customer name given to the
 * constructor. GetGroupIdByNameAndOptionFileID makes no query and matches only against the groups
 * already loaded on the option file.
 */
using NHibernate;
using NHibernate.Util;
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptGroupRepository
    {
        private static readonly ILog _logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string CustomerName;
        public OptGroupRepository(string custName)
        {
            CustomerName = custName;
        }

        public void AttachGroupToOptionFile(ISession session, int iGroupID, int? iOptFileID)
        {
            // A null option file ID means there is nothing to link, so the method returns without
            // querying the table.
            if (!iOptFileID.HasValue)
                return;


            /* Make sure that there is no conflict. i.e. Just attach if it attached or don't exist. Don't even modified the table */
            ISQLQuery queryverify = session.CreateSQLQuery("SELECT COUNT(OPT_FILE_ID) AS COUNT_ID FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " WHERE OPT_FILE_ID = :optfileid AND GROUP_ID = :groupid");
            queryverify.AddScalar("COUNT_ID", NHibernateUtil.Int32);
            queryverify.SetInt32("optfileid", iOptFileID.Value);
            queryverify.SetInt32("groupid", iGroupID);
            int iGroupOptCount = queryverify.UniqueResult<int>();
            // The insert runs only when no row holds this pair. A second call with the same group
            // and file finds a count of 1 and leaves the table unchanged.
            if (iGroupOptCount == 0)
            {
                ISQLQuery query = session.CreateSQLQuery("INSERT INTO " + Tables.JALDEREN_OPTION_FILE_GROUP + " (OPT_FILE_ID, GROUP_ID) VALUES (:optfileid, :groupid)");
                query.SetInt32("optfileid", iOptFileID.Value);
                query.SetInt32("groupid", iGroupID);
                query.ExecuteUpdate();
            }
        }
        /// <summary>
        /// Returns the ID of the option file's group whose OriginalName or GroupName equals
        /// groupName. It returns null when optFile or its Groups is null, or when no single group
        /// can be picked.
        /// </summary>
        public int? GetGroupIdByNameAndOptionFileID(string groupName, OptionFile optFile)
        {
            int? retVal = null;
            if (optFile != null &&
                optFile.Groups != null)
            {
                IList<Group> allGrp = optFile.Groups.Where(hg => (hg.OriginalName == groupName || hg.GroupName == groupName)).ToList();
                Group mathGrp = null;
                if (allGrp.Count == 1)
                {
                    mathGrp = allGrp[0];
                }
                else if (allGrp.Count > 1)
                {
                    // With several matches, the group whose current GroupName equals the name
                    // wins. For example, for "X", group A (original "X", renamed "Y") and group B
                    // (named "X") both match, and B is picked. If none has that GroupName the
                    // result is null and is logged. SingleOrDefault throws if more than one does.
                    mathGrp = allGrp.Where(g => g.GroupName == groupName).SingleOrDefault();
                }
                if(mathGrp != null)
                {
                    retVal = mathGrp.ID;
                }
                else _logger.ErrorFormat("!!!!!!!!!!!!!!!!!!!!!!!!!! Couldn't find group name: [{0}] attached to options file:[{1}]", groupName, optFile.Description);
            }
            return retVal;
        }

        /// <summary>
        /// Reads in a session of its own rather than the caller's. It returns the group IDs linked
        /// to the user, or an empty list when there are none.
        /// </summary>
        public IList<int> GetGroupsByUserID(int iUserID)
        {
            IList<int> res = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                ISQLQuery query = session.CreateSQLQuery("SELECT GROUP_ID AS GROUPID FROM " + Tables.JALDEREN_GROUPS_USERS + " WHERE USER_ID = :userid");
                query.AddScalar("GROUPID", NHibernateUtil.Int32);
                query.SetInt32("userid", iUserID);
                res = query.List<int>();
            }
            return res;
        }

        /// <summary>
        /// Collects license server IDs across every option file the group is attached to. DISTINCT
        /// folds duplicates, so a group on three files spread over two servers yields two IDs.
        /// </summary>
        public IList<int> GetRelatedLicenseServers(int groupId)
        {
            IList<int> res = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                String strQuery = "SELECT DISTINCT " + Tables.JALDEREN_OPTION_FILES + ".LICENSE_SERVER_ID ";
                strQuery += " FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " ";
                strQuery += " inner join " + Tables.JALDEREN_OPTION_FILES + "  on ";
                strQuery += " " + Tables.JALDEREN_OPTION_FILE_GROUP + ".OPT_FILE_ID = " + Tables.JALDEREN_OPTION_FILES + ".ID ";
                strQuery += "where " + Tables.JALDEREN_OPTION_FILE_GROUP + ".GROUP_ID = :grpID";
                ISQLQuery query = session.CreateSQLQuery(strQuery);
                query.AddScalar("LICENSE_SERVER_ID", NHibernateUtil.Int32);
                query.SetInt32("grpID", groupId);
                res = query.List<int>();
            }
            return res;
        }
    }
}
