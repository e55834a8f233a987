/*
 * Handles include-all and exclude-all permission rows for option files, plus the standard
 * IOptRepository commands for OptExcludeAll. SaveAllPermissions writes one OptIncludeAll or
 * OptExcludeAll row per entity into the caller's session and also links groups and host groups to
 * the file. GetAllPermissionsRequest reads those rows back for one option file. It uses
 * GetTableAndField to pick the entity table, its name column and an entity type code, then joins
 * that table to the include or exclude table. The Add, Update, GetById and GetByOptFileID methods
 * follow the same own-session, log-on-failure pattern as the other option repositories.
 */
using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using NHibernate.Type;
using NHibernate.Transform;
using System.Text;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptExcludeAllRepository : IOptRepository
    {
        public string CustomerName;

        public OptExcludeAllRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Fills the three ref values for the request's PermissionsType and returns true. An
        /// unknown type is logged, returns false and leaves the refs as passed in.
        /// </summary>
        public bool GetTableAndField(AllPermissionsRequest request, ref string table, ref string field, ref int entityType)
        {
            bool bRet = true;

            switch (request.PermissionsType)
            {
                case OptionEntityType.USER:
                    table = Tables.JALDEREN_USERS;
                    field = "USER_NAME";
                    entityType = 1;
                    break;

                case OptionEntityType.GROUP:
                    table = Tables.JALDEREN_GROUPS;
                    field = "NAME";
                    entityType = 2;
                    break;

                case OptionEntityType.HOST:
                    table = Tables.JALDEREN_COMPUTERS;
                    field = "HOSTNAME";
                    entityType = 4;
                    break;

                // Host groups share the groups table and NAME column with GROUP; only the entity
                // type code tells their rows apart in the query.
                case OptionEntityType.HOST_GROUP:
                    table = Tables.JALDEREN_GROUPS;
                    field = "NAME";
                    entityType = 5;
                    break;

                case OptionEntityType.INTERNET:
                    table = Tables.JALDEREN_OPTION_INTERNET;
                    field = "IP";
                    entityType = 6;
                    break;

                default:
                    _logger.Error("GetAllPermissionsRequest: unexpected PermissionsType in request");
                    bRet = false;
                    break;
            }

            return bRet;
        }

        /// <summary>
        /// Writes one row per entity into the caller's session without committing; a null or empty
        /// list writes nothing. The stored EntityType is the enum's integer value.
        /// </summary>
        public void SaveAllPermissions(bool IncludeAll, OptionEntityType entType, int optFileID, List<PermissionEntity> entities, ISession session)
        {
            if (entities != null && entities.Count > 0)
            {
                foreach (PermissionEntity item in entities)
                {
                    // IncludeAll chooses the entity class, and with it the target table; both
                    // classes get the same three fields.
                    if (IncludeAll)
                    {
                        OptIncludeAll newAll = new OptIncludeAll();
                        newAll.OptFileId = optFileID;
                        newAll.EntityType = (int)entType;
                        newAll.EntityId = item.EntityID;
                        session.Save(newAll);
                    }
                    else
                    {
                        OptExcludeAll newAll = new OptExcludeAll();
                        newAll.OptFileId = optFileID;
                        newAll.EntityType = (int)entType;
                        newAll.EntityId = item.EntityID;
                        session.Save(newAll);
                    }

                    // Groups and host groups are also attached to the options file.
                    if (entType == OptionEntityType.GROUP)
                    {
                        OptGroupRepository opgrpr = new OptGroupRepository(CustomerName);
                        opgrpr.AttachGroupToOptionFile(session, item.EntityID, optFileID);
                    }
                    else if (entType == OptionEntityType.HOST_GROUP)
                    {
                        OptComputerGroupRepository opgrpChost = new OptComputerGroupRepository(CustomerName);
                        // This link step skips file and host group pairs that already exist, so
                        // repeated saves do not duplicate link rows.
                        opgrpChost.AttachHostGroupToOptionFile(session, item.EntityID, optFileID);
                    }
                }
            }
        }

        public IList<AllPermissionsResponse> GetAllPermissionsRequest(AllPermissionsRequest request)
        {
            string table = "";
            string field = "";
            string exclAllTable = "";

            int entityType = 0;

            if (request == null)
            {
                _logger.Error("Error in GetAllPermissions Request");

                return null;
            }

            // IncludeAll picks which table is joined, while the entity table and type code come
            // from GetTableAndField.
            if (request.IncludeAll)
            {
                exclAllTable = Tables.JALDEREN_OPTION_INCLUDEALL;
            }
            else
            {
                exclAllTable = Tables.JALDEREN_OPTION_EXCLUDEALL;
            }

            // GetTableAndField has already logged the unknown type, so this only returns null.
            if (!GetTableAndField(request, ref table, ref field, ref entityType))
            {
                return null;
            }

            // Table and column names are spliced in as text and come only from GetTableAndField's
            // fixed choices; option file and entity type go in as parameters. For HOST the text
            // reads: select a.ID, a.HOSTNAME as entityName from the computers table a, the include
            // or exclude table b, filtered on type, entity and option file.
            StringBuilder strSql = new StringBuilder("select a.ID, a.");
            strSql.Append(field);
            strSql.Append(" as entityName from ");
            strSql.Append(table);
            strSql.Append(" a, ");
            strSql.Append(exclAllTable);
            strSql.Append(" b where b.ENTITY_TYPE = :entityType");
            strSql.Append(" and b.ENTITY_ID = a.ID and b.OPT_FILE_ID = :optfileid");

            IList<AllPermissionsResponse> ret = null;

            int optFileID = request.OptFileID;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                ISQLQuery qry = session.CreateSQLQuery(strSql.ToString());
                qry.SetInt32("entityType", entityType);
                qry.SetInt32("optfileid", optFileID);
                // The declared scalars fix the column types, and the transformer copies each
                // aliased column into the AllPermissionsResponse property of that name.
                qry.AddScalar("EntityName", NHibernateUtil.String);
                qry.AddScalar("ID", NHibernateUtil.Int32);
                qry.SetResultTransformer(new AliasToBeanResultTransformer(typeof(AllPermissionsResponse)));

                try
                {
                    // Only running the query is guarded. An error here is logged and null is
                    // returned, while errors from opening the session or building the query
                    // propagate.
                    ret = (List<AllPermissionsResponse>)qry.List<AllPermissionsResponse>();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error in GetAllPermissions Request", ex);
                }
            }

            return ret;
        }

        public void Add(IOptCommand res)
        {
            try
            {
                // Commits on its own session; errors are logged and not rethrown.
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
                _logger.Error(string.Format("Exception in adding exclude all ID = {0}", res.ID.ToString()), ex);
            }
        }

        /// <summary>
        /// Saves into the caller's session without committing. A failure is logged and rethrown so
        /// the caller's transaction can be abandoned.
        /// </summary>
        public void Add(IOptCommand res, ISession session)
        {
            try
            {
                session.Save(res);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding exclude all ID = {0}", res.ID.ToString()), ex);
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
                _logger.Error(string.Format("Exception in updating exclude all ID = {0}", res.ID.ToString()), ex);
            }
        }

        public IOptCommand GetById(int resID)
        {
            OptExcludeAll command = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    // Null results when no row has this ID or when the lookup throws.
                    command = session.Get<OptExcludeAll>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in GetById exclude all ID = {0}", resID.ToString()), ex);
            }
            return command;
        }

        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> ret = null;

            // The session opens outside the try, so only query failures are logged and turned into
            // a null result. An empty list means the file has no rows.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    IQuery qry = session.CreateQuery("from OptExcludeAll o where o.OptFileId = :optfileid");
                    qry.SetInt32("optfileid", iOptFileID);
                    ret = qry.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_excludeall for option file id: {0}", iOptFileID), ex);
                }
            }

            return ret;
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
