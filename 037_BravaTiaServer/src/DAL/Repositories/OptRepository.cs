/*
 * Keeps one customer's option-file tables in step through NHibernate: it saves option commands,
 * wipes a file's stored results, deletes the rows of one feature or entity type, and turns an
 * entity id into a display name. Add and CleanPrevOptionFileResults open their own session for
 * CustomerName or the given customer name, while the other Clean methods run on a session the
 * caller supplies and leave committing to it. After deleting GROUP or HOST_GROUP rows,
 * CleanOptionFileAllFeaturesTables and CleanOptionFileEntity prune the file's group and host-group
 * link rows with the subquery built by GetEntitiesSQL, so the prune sees the rows just deleted as
 * gone.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using System;
using System.Text;

using System.Reflection;
using log4net;
using NHibernate;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Represents a DAL layer to options manager
    /// </summary>
    public class OptRepository : IOptRepository
    {
        /// <summary>
        /// Picks the customer database for every session this instance opens, in Add, and for each
        /// repository GetEntityName creates; the static CleanPrevOptionFileResults takes its own
        /// customer name instead.
        /// </summary>
        public string CustomerName;

        public OptRepository(string custName)
        {
            CustomerName = custName;
        }

        #region Options
        /// <summary>
        /// Adds option file
        /// </summary>
        /// <param name="optionFile">The option file instance</param>
        public void Add(IOptCommand optCommand)
        {
            // Any failure, including one in the commit, is logged and not rethrown, so a caller
            // gets no sign that the command was not stored.
            try
            {
                using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        // Only policy values are checked for length; every other command type is
                        // saved exactly as given.
                        if (optCommand is OptPolicyValues)
                        {
                            OptPolicyValues opv = (OptPolicyValues)optCommand;
                            // A policy string of 600 characters is cut to its first 500 and a
                            // warning is logged with the full value, before the save sees it.
                            if (opv.PolicyString != null && opv.PolicyString.Length > 499)
                            {
                                _logger.Warn(string.Format("Policy: {0}  with value {1} is too long will be trimmed", opv.PolicyName, opv.PolicyString));
                                opv.PolicyString = opv.PolicyString.Substring(0, 500);
                            }
                        }
                        // The save and the commit share one transaction per call, so each Add
                        // stores exactly one command.
                        session.Save(optCommand);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding OptRepository ID = {0}", optCommand.ID.ToString()), ex);
            }
        }

        

        /// <summary>
        /// Clears every stored result of an option file in its own session, using of.ID for each
        /// delete. There is no try/catch here, so the first failing delete throws to the caller and
        /// the deletes after it do not run.
        /// </summary>
        public static void CleanPrevOptionFileResults(OptionFile of, bool deleteReferencesToHostGroupsAndGroups, string customerName)
        {
            int iOptionFileID = of.ID;

            using (var session = SessionProducer.Instance.OpenSession(customerName))
            {
                // 1) Remove all borrow low water for this opt file
                ISQLQuery query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_BORROW_LOWWATER + " WHERE OPT_FILE_ID = :optfileid");
                // Each delete binds the same named parameter to the file id and runs at once
                // through ExecuteUpdate, in the numbered order.
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();


                // 2) Remove all comments for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_COMMENT + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 3) Remove all exclude alls for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_EXCLUDEALL + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 4) Remove all exclude entities for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_EXCLUDED + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 5) Remove all exclude borrow for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_EXCLUDE_BORROW + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 6) Remove all include all for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_INCLUDEALL + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 7) Remove all include entities for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_INCLUDED + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 8) Remove all include borrow for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_INCLUDE_BORROW + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 9) Remove all linger for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_LINGER + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 10) Remove all max for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_MAX + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 11) Remove all max borrow hours for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_MAX_BORROW_HOURS + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 12) Remove all max overdrafts for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_MAX_OVERDRAFT + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 13) Remove all reserved for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_RESERVED + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 14) Remove all timeout for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_TIMEOUT + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 15) Remove all unrecognized for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_UNRECOGNIZED + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 16) Remove all policies for this opt file
                query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_POLICY_VALUES + " WHERE OPT_FILE_ID = :optfileid");
                query.SetInt32("optfileid", iOptionFileID);
                query.ExecuteUpdate();

                // 18) Remove broker commands
                if (of.ParentServer != null)
                {
                    // Removes only pending commands: those still NEW, of the save_option_file
                    // kind, for the file's vendor, on hosts whose SERVER_ID is the file's parent
                    // server. A file with ParentServer null skips this step entirely.
                    query = session.CreateSQLQuery("DELETE FROM " + Tables.BROKER_LM_COMMANDS + " WHERE HOST_ID IN (SELECT ID FROM " + Tables.JALDEREN_LM_HOSTS + " WHERE SERVER_ID = :serverid) AND VENDOR = :vendor AND COMMAND = :command AND EXECUTION_RESULT = :result");
                    query.SetInt32("serverid", of.ParentServer.ID);
                    query.SetString("vendor", of.Vendor);
                    query.SetInt32("command", (int)BrokerCommands.save_option_file);
                    query.SetInt32("result", (int)BrokerCommandExecutionStatus.NEW);
                    query.ExecuteUpdate();
                }

                // 19) If it has been set to delete all references to the HostGroups and Groups
                if (deleteReferencesToHostGroupsAndGroups)
                {
                    // 19) Remove optionFileGroup references
                    query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " WHERE OPT_FILE_ID = :optfileid");
                    // The group and host-group link rows survive unless the flag is true, so a
                    // caller that keeps the file's assignments passes false.
                    query.SetInt32("optfileid", iOptionFileID);
                    query.ExecuteUpdate();

                    // 20) Remove optionFileHostGroup references
                    query = session.CreateSQLQuery("DELETE FROM " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + " WHERE OPT_FILE_ID = :optfileid");
                    query.SetInt32("optfileid", iOptionFileID);
                    query.ExecuteUpdate();
                }

            }
        }



        /// <summary>
        /// Removes all feature properties of a feature in particular option file
        /// </summary>
        /// <param name="iOptionFileID">The option file id to clean</param>
        /// <param name="featureName">The feature whose properties are removed</param>
        /// <param name="session">A valid hibernate session</param>
        public void CleanOptionFileFeatureProperties(int iOptionFileID, string featureName, ISession session)
        {
            // The loop sits inside the try, so if one table fails the earlier deletes stay done,
            // the later ones are skipped, and the error is only logged, not rethrown.
            try
            {
                // These five tables are filtered by file and feature name only, so rows for every
                // keyword of the feature are removed, unlike CleanOptionFileEntity, which also
                // matches the keyword.
                var tables2Update = new string[]{
          Tables.JALDEREN_OPTION_BORROW_LOWWATER,
          Tables.JALDEREN_OPTION_LINGER,
          Tables.JALDEREN_OPTION_MAX_BORROW_HOURS,
          Tables.JALDEREN_OPTION_MAX_OVERDRAFT,
          Tables.JALDEREN_OPTION_TIMEOUT
        };
                foreach (var table in tables2Update)
                {
                    string sql = "DELETE FROM " + table + " WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :featurename";
                    
                    var sq = session.CreateSQLQuery(sql);
                    sq.SetInt32("optfileid", iOptionFileID);
                    sq.SetString("featurename", featureName);
                    sq.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception clearing prperties for Feature: {0} of Option file id: {1}",
                                            featureName, iOptionFileID.ToString()), ex);
            }
        }
        /// <summary>
        /// Deletes one entity type's include-all rows when IncludeAll is true, or its exclude-all
        /// rows when it is false, then prunes group or host-group links that nothing in the file
        /// uses any more. Errors are logged and not rethrown.
        /// </summary>
        public void CleanOptionFileAllFeaturesTables(int iOptionFileID, bool IncludeAll, OptionEntityType entity, ISession session)
        {
            try
            {
                string sql;
                string tbl_name = Tables.JALDEREN_OPTION_INCLUDEALL;
                if (!IncludeAll)
                {
                    tbl_name = Tables.JALDEREN_OPTION_EXCLUDEALL;
                }
                // Every row of the given entity type for this file is removed from the chosen
                // table, whatever its feature.
                sql = "DELETE FROM " + tbl_name + " WHERE OPT_FILE_ID = :optfileid  AND ENTITY_TYPE = :entityType";

                var sq = session.CreateSQLQuery(sql);
                sq.SetInt32("optfileid", iOptionFileID);
                sq.SetInt32("entityType", (int)entity);
                sq.ExecuteUpdate();

                // The prune must run after the delete above. Example: if group 7 was referenced
                // only by an include-all row just removed, 7 no longer appears in the union, so
                // its link row for this file is deleted too.
                if (entity == OptionEntityType.GROUP)
                { //REMOVE ALL GROUP REFERENCES IN OPT CLIENT GROUP TABLE IF NO MORE REVERENCES TO THE GROUP TIS EXIST
                    StringBuilder becl = new StringBuilder("DELETE FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " WHERE OPT_FILE_ID = :optfileid AND GROUP_ID NOT IN ");
                    becl.AppendLine(GetEntitiesSQL());

                    var sql_becl = session.CreateSQLQuery(becl.ToString());
                    sql_becl.SetInt32("optfileid", iOptionFileID);
                    // The :entityid parameter of the subquery is compared with ENTITY_TYPE, so it
                    // gets the numeric entity type, not an entity id.
                    sql_becl.SetInt32("entityid", (int)OptionEntityType.GROUP);
                    sql_becl.ExecuteUpdate();
                }

                if (entity == OptionEntityType.HOST_GROUP)
                { //REMOVE ALL HOSTGROUP REFERENCES IN OPT SERVER HOSTGROUP TABLE IF NO MORE REVERENCES TO THE HOSTGROUP TABLEs DOESN't EXISTS
                    StringBuilder besh = new StringBuilder("DELETE FROM " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + " WHERE OPT_FILE_ID = :optfileid AND HOSTGROUP_ID NOT IN ");
                    besh.AppendLine(GetEntitiesSQL());

                    var sql_besh = session.CreateSQLQuery(besh.ToString());
                    sql_besh.SetInt32("optfileid", iOptionFileID);
                    sql_besh.SetInt32("entityid", (int)OptionEntityType.HOST_GROUP);
                    sql_besh.ExecuteUpdate();
                }

            }
            catch (Exception ex)
            {
                // The failure is swallowed here, so the caller's transaction may still commit
                // whichever deletes already ran.
                _logger.Error(string.Format("Exception clearing ALL entities of Option file id: {0}",
                                            iOptionFileID), ex);
            }
        }

        /// <summary>
        /// Removs all entity policies specified with entity type in particular option file
        /// </summary>
        /// <param name="iOptionFileID">The option file id to clean</param>
        /// <param name="entity">should be one of user,group,host,hostgroup</param>
        /// <param name="session">A valid hibernate session</param>
        public void CleanOptionFileEntity(int iOptionFileID, OptionFileFeature feature, OptionEntityType entity, ISession session)
        {
            // Errors are logged and rethrown, and any later tables or link prunes are skipped.
            try
            {
                // These six tables are matched on file, feature name, entity type and, when set,
                // keyword.
                var tables2Update = new string[]{
                    Tables.JALDEREN_OPTION_RESERVED,
                    Tables.JALDEREN_OPTION_INCLUDED,
                    Tables.JALDEREN_OPTION_EXCLUDED,
                    Tables.JALDEREN_OPTION_INCLUDE_BORROW,
                    Tables.JALDEREN_OPTION_EXCLUDE_BORROW,
                    Tables.JALDEREN_OPTION_MAX,
                };

                foreach (var table in tables2Update)
                {
                    string sql = "DELETE FROM " + table + " WHERE OPT_FILE_ID = :optfileid AND FEATURE_NAME = :featurename AND ENTITY_TYPE = :entityType";
                    // A keyword filter applies only when both name and value are non-blank. A
                    // feature with a name but a blank value is treated as keyword-less and matches
                    // only rows whose keyword name and value are both null or empty.
                    if(!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                    {
                        sql += " AND KEYWORD_NAME = :keyword_name AND KEYWORD_VALUE = :keyword_value";
                    }
                    else
                    {
                        sql += " AND (KEYWORD_NAME is null OR KEYWORD_NAME = '') AND (KEYWORD_VALUE IS NULL OR  KEYWORD_VALUE = '')"; //a blank keyword may be stored as null or as an empty string
                    }
                    var sq = session.CreateSQLQuery(sql);
                    sq.SetInt32("optfileid", iOptionFileID);
                    sq.SetString("featurename", feature.FeatureName);
                    // This test must stay identical to the one that built the SQL, so each
                    // placeholder in the statement gets a bound value.
                    if(!string.IsNullOrWhiteSpace(feature.KeywordName) && !string.IsNullOrWhiteSpace(feature.KeywordValue))
                    {
                        sq.SetString("keyword_name", feature.KeywordName);
                        sq.SetString("keyword_value", feature.KeywordValue);
                    }
                    // Every table in the loop is filtered by the entity type cast to its integer
                    // value.
                    sq.SetInt32("entityType", (int)entity);
                    sq.ExecuteUpdate();
                }

                // Runs after all six tables are cleared, so a group referenced only by the rows
                // just deleted loses its link row for this file.
                if (entity == OptionEntityType.GROUP)
                { //REMOVE ALL GROUP REFERENCES IN OPT CLIENT GROUP TABLE IF NO MORE REVERENCES TO THE GROUP TIS EXIST
                    StringBuilder sql = new StringBuilder("DELETE FROM " + Tables.JALDEREN_OPTION_FILE_GROUP + " WHERE OPT_FILE_ID = :optfileid AND GROUP_ID NOT IN ");
                    sql.AppendLine(GetEntitiesSQL());

                    var query = session.CreateSQLQuery(sql.ToString());
                    query.SetInt32("optfileid", iOptionFileID);
                    query.SetInt32("entityid", (int)OptionEntityType.GROUP);
                    query.ExecuteUpdate();
                }

                if (entity == OptionEntityType.HOST_GROUP)
                { //REMOVE ALL HOSTGROUP REFERENCES IN OPT SERVER HOSTGROUP TABLE IF NO MORE REVERENCES TO THE HOSTGROUP TABLEs DOESN't EXISTS
                    StringBuilder sql = new StringBuilder("DELETE FROM " + Tables.JALDEREN_OPTION_FILE_HOSTGROUP + " WHERE OPT_FILE_ID = :optfileid AND HOSTGROUP_ID NOT IN ");
                    sql.AppendLine(GetEntitiesSQL());

                    var query = session.CreateSQLQuery(sql.ToString());
                    query.SetInt32("optfileid", iOptionFileID);
                    query.SetInt32("entityid", (int)OptionEntityType.HOST_GROUP);
                    query.ExecuteUpdate();
                }
            }
            catch (Exception ex)
            {
                // The placeholders are out of order on purpose: {2} takes the file id and {3} and
                // {4} the keyword name and value.
                _logger.Error(
                    string.Format(
                        "Exception clearing entity: {0} for Feature: {1} with keyword {3}={4} of Option file id: {2}",
                        entity.ToString(), feature.FeatureName, iOptionFileID.ToString(), feature.KeywordName, feature.KeywordValue), ex);
                // Rethrowing lets the caller roll back its transaction, since the deletes already
                // run share the caller's session.
                throw;
            }
        }

        /// <summary>
        /// Builds a parenthesized union of ENTITY_ID over eight option tables, so it can follow NOT
        /// IN. The caller must bind :entityid to an entity type and :optfileid to the file id,
        /// because every branch uses both.
        /// </summary>
        private string GetEntitiesSQL()
        {
            return @"(SELECT A.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_RESERVED + @" A
                            WHERE A.ENTITY_TYPE = :entityid AND A.OPT_FILE_ID = :optfileid 
                            UNION
                            SELECT B.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_MAX + @" B
                            WHERE B.ENTITY_TYPE = :entityid AND B.OPT_FILE_ID = :optfileid 
                            UNION
                            SELECT C.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_INCLUDE_BORROW + @" C
                            WHERE C.ENTITY_TYPE = :entityid AND C.OPT_FILE_ID = :optfileid 
                            UNION
                            SELECT D.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_INCLUDED + @" D
                            WHERE D.ENTITY_TYPE = :entityid AND D.OPT_FILE_ID = :optfileid 
                            UNION
                            SELECT E.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_INCLUDEALL + @" E
                            WHERE E.ENTITY_TYPE = :entityid AND E.OPT_FILE_ID = :optfileid
                            UNION
                            SELECT F.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_EXCLUDE_BORROW + @" F
                            WHERE F.ENTITY_TYPE = :entityid AND F.OPT_FILE_ID = :optfileid 
                            UNION
                            SELECT G.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_EXCLUDED + @" G
                            WHERE G.ENTITY_TYPE = :entityid AND G.OPT_FILE_ID = :optfileid 
                            UNION
                            SELECT H.ENTITY_ID
                            FROM " + Tables.JALDEREN_OPTION_EXCLUDEALL + @" H
                            WHERE H.ENTITY_TYPE = :entityid AND H.OPT_FILE_ID = :optfileid)";
        }

        /// <summary>
        /// This function might return empty string if ID supplied does not refer to an existing entity
        /// </summary>
        /// <param name="entityID"></param>
        /// <param name="enEntityType"></param>
        /// <returns></returns>
        internal string GetEntityName(int entityID, OptionEntityType enEntityType)
        {
            // Stays null on every path that finds nothing: a missing entity, an unknown type or a
            // thrown exception.
            string toReturn = null;
            try
            {
                // Each type is resolved through its own repository for the same customer, and each
                // branch returns a different field as the name.
                switch (enEntityType)
                {
                    case OptionEntityType.USER:
                        {
                            UserRepository userRepo = new UserRepository(CustomerName);
                            User usr = userRepo.GetById(entityID);
                            if (usr == null)
                            {
                                _logger.Error(string.Format("User ID: {0} doesn't exist", entityID));
                            }
                            else
                            {
                                toReturn = usr.UserName;
                            }
                            break;
                        }

                    case OptionEntityType.GROUP:
                        {
                            // GROUP and HOST_GROUP both go through GroupRepository.GetByIdLazy and
                            // return GroupName; only the log message tells them apart.
                            GroupRepository grpRepo = new GroupRepository(CustomerName);
                            Group grp = grpRepo.GetByIdLazy(entityID);
                            if (grp == null)
                            {
                                _logger.Error(string.Format("Group ID: {0} doesn't exist", entityID));
                            }
                            else
                            {
                                toReturn = grp.GroupName;
                            }
                            break;
                        }

                    case OptionEntityType.HOST:
                        {
                            ComputerRepository hostRepo = new ComputerRepository(CustomerName);
                            Computer host = hostRepo.GetById(entityID);
                            if (host == null)
                            {
                                _logger.Error(string.Format("Computer ID: {0} doesn't exist", entityID));
                            }
                            else
                            {
                                toReturn = host.Hostname;
                            }
                            break;
                        }

                    case OptionEntityType.HOST_GROUP:
                        {
                            GroupRepository hostGrpRepo = new GroupRepository(CustomerName);
                            Group grp = hostGrpRepo.GetByIdLazy(entityID);
                            if (grp == null)
                            {
                                _logger.Error(string.Format("Host Group ID: {0} doesn't exist", entityID));
                            }
                            else
                            {
                                toReturn = grp.GroupName;
                            }
                            break;
                        }

                    case OptionEntityType.INTERNET:
                        {
                            // An internet entity's name is its IP value.
                            OptInternetRepository internetRepo = new OptInternetRepository(CustomerName);
                            OptInternet intnt = internetRepo.GetById(entityID);
                            if (intnt == null)
                            {
                                _logger.Error(string.Format("Internet ID: {0} doesn't exist", entityID));
                            }
                            else
                            {
                                toReturn = intnt.IP;
                            }
                            break;
                        }

                    default:
                        {
                            // Any other entity type is logged and returns null at once, without
                            // reaching the common return.
                            _logger.Error(string.Format("Illegal Entity type: {0}", enEntityType.ToString()));
                            return null;
                        }
                }
            }
            catch (Exception ex)
            {
                // Lookup exceptions are logged with the type and id, and the method returns null
                // rather than throwing.
                _logger.Error(string.Format("Error retreiving entityname for: {0} id: {1}", enEntityType.ToString(), entityID),
                              ex);
                toReturn = null;
            }
            return toReturn;
        }

        /// <summary>
        /// Shared by all instances and named after this class, so log lines from every method above
        /// carry the same logger name.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
