/*
 * Stores and queries feature-inclusion rules for one customer database. Each public method opens
 * its own NHibernate session from SessionProducer, keyed by CustomerName, unless the caller passes
 * a session in. Saving goes through the session overload of Add. That overload first asks
 * AlreadyExcluded whether a matching exclusion exists for the entity or for any group it belongs
 * to, and skips the save if one does. Readers return rules by id or by option file, and join rules
 * with option files to list asset-info rules per license server. IsUserIncludedForFeature answers
 * whether a user name is covered by an inclusion, using a series of raw SQL counts.
 */
using NHibernate;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptIncludedRepository: IOptRepository
    {
        /// <summary>
        /// Customer key handed to SessionProducer for every session this class opens and to each
        /// helper repository that AlreadyExcluded creates, so all reads and writes target the same
        /// customer database.
        /// </summary>
        public string CustomerName;

        public OptIncludedRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Wraps the session overload in a transaction; a save error rolls it back and is logged
        /// here, not rethrown.
        /// </summary>
        public void Add(IOptCommand incl)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using(ITransaction transaction = session.BeginTransaction())
                {
                    try
                    {
                        // Runs the exclusion check and the save inside this transaction; that
                        // overload rethrows, so its failure lands in the catch below and is logged
                        // a second time with the same message.
                        Add(incl, session);

                        transaction.Commit();
                    }
                    catch(Exception ex)
                    {
                        transaction.Rollback();
                        _logger.Error(String.Format("Exception in adding included ID = {0}", incl.ID.ToString()), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the rule into the caller's session without committing; a rule already excluded is
        /// logged as a warning and not saved, and errors are logged and rethrown.
        /// </summary>
        public void Add(IOptCommand incl, ISession session)
        {
            try
            {
                _logger.Debug(String.Format("OptIncludedRepository trying to add Included"));
                // The as-cast gives null for a command that is not an OptIncluded, and
                // AlreadyExcluded then reads its fields, so callers must pass an OptIncluded.
                OptIncluded included = incl as OptIncluded;
                // A match means the inclusion conflicts with a stored exclusion; the method
                // returns normally without saving, so the caller cannot tell from the result
                // whether a row was written.
                if (AlreadyExcluded(included, session))
                {
                    _logger.Warn(String.Format("{0} already excluded from {1}", included.EntityId.ToString(), included.FeatureName));
                }
                else
                {
                    // Only queues the insert in the caller's session; nothing reaches the database
                    // until that caller commits its transaction.
                    session.Save(incl);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Exception in adding included ID = {0}", incl.ID.ToString()), ex);
                throw;
            }
        }

        /// <summary>
        /// Opens its own session and transaction; any failure, including one at commit, is logged
        /// and swallowed, so callers get no signal that the update did not happen.
        /// </summary>
        public void Update(OptCommand res)
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        session.Update(res);

                        transaction.Commit();
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error(String.Format("Exception in updating included ID = {0}", res.ID.ToString()), ex);

            }
        }

        /// <summary>
        /// Loads the id as an OptIncluded; returns null when no row is found or
        /// the read throws.
        /// </summary>
        public IOptCommand GetById(int resID)
        {
            OptIncluded res = null;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    res = session.Get<OptIncluded>(resID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("Exception in GetById included ID = {0}", resID.ToString()), ex);
            }

            return res;
        }

        /// <summary>
        /// The HQL query matches the mapped OptFileId property; it returns null, not an empty list,
        /// when the read throws, so callers must handle both null and empty.
        /// </summary>
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            IList<IOptCommand> list = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                try
                {
                    var query = session.CreateQuery("from OptIncluded o where o.OptFileId = :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    list = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_included for option file id: {0}", iOptFileID), ex);
                }
            }
            return list;
        }

        /// <summary>
        /// Runs in the caller's session. Each inclusion is paired with the option file whose ID
        /// equals its OptFileId, keeping only rules whose keyword name equals the ASSET_INFO
        /// description and whose file's parent server id is in licenseServers. Each kept rule
        /// becomes one OptIncludedAssetInfoServer, with its keyword value as AssetInfo. Example:
        /// servers {3}, a rule with OptFileId 10 and file 10 under server 3 gives one result with
        /// LicenseServerID 3.
        /// </summary>
        public IList<OptIncludedAssetInfoServer> GetAssetInfoKeywordByLicenseServers(ISession session, IList<int> licenseServers)
        {
            if (licenseServers == null)
            {
                // A null list is rejected before any query is built.
                throw new ArgumentNullException($"{nameof(licenseServers)}");
            }

            var result = session.Query<OptIncluded>()
                .Join(
                    session.Query<OptionFile>(), 
                    inc => inc.OptFileId,
                    opt => opt.ID,
                    (inc, opt) => new { inc, opt })
                .Where(x => 
                    licenseServers.Contains(x.opt.ParentServer.ID) && 
                    x.inc.KeywordName == OptionFileFeatureKeywordName.ASSET_INFO.Description()
                )
                .Select(x => new OptIncludedAssetInfoServer 
                {
                    FeatureName = x.inc.FeatureName,
                    EntityType = x.inc.EntityType,
                    EntityId = x.inc.EntityId,
                    AssetInfo = x.inc.KeywordValue,
                    LicenseServerID = x.opt.ParentServer.ID
                })
                .ToList();

            return result;
        }

        /// <summary>
        /// Decides whether an inclusion would contradict an exclusion already stored for the same
        /// feature, keyword name and keyword value, querying through the given session. Users and
        /// hosts are checked against each of their groups first and then against their own id,
        /// stopping at the first hit. Groups and host groups are checked only directly, and any
        /// other entity type yields false.
        /// </summary>
        private bool AlreadyExcluded(OptIncluded incl, ISession session)
        {
            OptExcluded excluded = null;
            OptExcludedRepository oer = new OptExcludedRepository(CustomerName);

            switch (incl.EntityType)
            {
                case (int)OptionEntityType.USER:
                    {
                        // Example: for user 5 in groups 2 and 9, group 2 is checked as GROUP, then
                        // group 9 if group 2 had no exclusion, and only if neither matches is user
                        // 5 checked as USER.
                        OptGroupRepository ogr = new OptGroupRepository(CustomerName);

                        foreach (int groupID in ogr.GetGroupsByUserID(incl.EntityId))
                        {
                            excluded = oer.GetExclusion(incl.FeatureName, incl.KeywordName, incl.KeywordValue,
                           Convert.ToInt32(OptionEntityType.GROUP), groupID, session);
                            if (excluded != null)
                            {
                                break;
                            }
                        }

                        if (excluded == null)
                        {
                            excluded = oer.GetExclusion(incl.FeatureName, incl.KeywordName, incl.KeywordValue,
                           Convert.ToInt32(OptionEntityType.USER), incl.EntityId, session);
                        }
                    }
                    break;
                case (int)OptionEntityType.HOST:
                    {
                        ComputerRepository cr = new ComputerRepository(CustomerName);

                        // The host entity id is first resolved to a Computer; when none is found
                        // the method returns false at once, so no exclusion, not even one stored
                        // directly on the host id, is looked up.
                        Computer compRetrieved = cr.GetById(incl.EntityId);
                        if (compRetrieved == null)
                        {
                            return false;
                        }

                        ComputerGroupRepository cgr = new ComputerGroupRepository(CustomerName);
                        // Group membership is looked up by the loaded computer's ID, which must
                        // have a value here because .Value throws on null.
                        foreach (int groupID in cgr.GetGroupsByComputerID(compRetrieved.ID.Value))
                        {
                            excluded = oer.GetExclusion(incl.FeatureName, incl.KeywordName, incl.KeywordValue,
                           Convert.ToInt32(OptionEntityType.HOST_GROUP), groupID, session);
                            if (excluded != null)
                            {
                                break;
                            }
                        }
                        if(excluded == null)
                        {
                            excluded = oer.GetExclusion(incl.FeatureName, incl.KeywordName, incl.KeywordValue,
                           Convert.ToInt32(OptionEntityType.HOST), incl.EntityId, session);
                        }
                        
                    }
                    break;
                case (int)OptionEntityType.GROUP:
                // Groups and host groups are matched under their own entity type and id, with no
                // further expansion.
                case (int)OptionEntityType.HOST_GROUP:
                    {
                        excluded = oer.GetExclusion(incl.FeatureName, incl.KeywordName, incl.KeywordValue,
                           incl.EntityType, incl.EntityId, session);
                    }
                    break;
            }

            if (excluded != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs six raw SQL counts in a fixed order and returns true at the first one above zero.
        /// The order is: group inclusions for the asset info value, direct user inclusions for it,
        /// group and then direct inclusions for the feature with no keyword, and finally group and
        /// then direct rows in the include-all table, which ignore feature and keyword. Exceptions
        /// from any query are not caught here and reach the caller.
        /// </summary>
        public bool IsUserIncludedForFeature(string userName, string featureName, string assetInfo)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                // ENTITY_TYPE 2 rows are joined through the group-user table, so their ENTITY_ID
                // is matched as a group id. The filter on a.USER_NAME drops rows the LEFT JOINs
                // could not match, and COUNT skips null names, so only rules that reach this user
                // are counted.
                string szSQLCommand =
                               @"select COUNT(a.USER_NAME) AS USER_COUNT from 
                                " + Tables.JALDEREN_OPTION_INCLUDED + " r LEFT JOIN " + Tables.JALDEREN_GROUPS_USERS + " g on r.ENTITY_ID = g.GROUP_ID LEFT JOIN " + Tables.JALDEREN_USERS + " a on g.USER_ID = a.ID" +
                               @"
                                WHERE r.ENTITY_TYPE = 2 AND r.FEATURE_NAME = :feature AND r.KEYWORD_NAME = :assetInfoName AND r.KEYWORD_VALUE = :assetInfo AND a.USER_NAME = :userName";
                var sqlQuery = session.CreateSQLQuery(szSQLCommand);
                sqlQuery.AddScalar("USER_COUNT", NHibernate.NHibernateUtil.Int32);
                sqlQuery.SetString("userName", userName);
                sqlQuery.SetString("feature", featureName);
                sqlQuery.SetString("assetInfo", assetInfo);
                sqlQuery.SetString("assetInfoName", OptionFileFeatureKeywordName.ASSET_INFO.Description());

                if (sqlQuery.UniqueResult<int>() > 0)
                {
                    return true;
                }

                // ENTITY_TYPE 1 rows are joined straight to the user table, matching ENTITY_ID as
                // the user's own id.
                szSQLCommand = 
                @"select COUNT(a.USER_NAME) AS USER_COUNT from 
                        " + Tables.JALDEREN_OPTION_INCLUDED + " r LEFT JOIN " + Tables.JALDEREN_USERS + " a on r.ENTITY_ID = a.ID" +
                        @"
                        WHERE r.ENTITY_TYPE = 1 AND r.FEATURE_NAME = :feature AND r.KEYWORD_NAME = :assetInfoName AND r.KEYWORD_VALUE = :assetInfo AND a.USER_NAME = :userName";

                sqlQuery = session.CreateSQLQuery(szSQLCommand);
                sqlQuery.AddScalar("USER_COUNT", NHibernate.NHibernateUtil.Int32);
                sqlQuery.SetString("userName", userName);
                sqlQuery.SetString("feature", featureName);
                sqlQuery.SetString("assetInfo", assetInfo);
                sqlQuery.SetString("assetInfoName", OptionFileFeatureKeywordName.ASSET_INFO.Description());

                if (sqlQuery.UniqueResult<int>() > 0)
                {
                    return true;
                }


                // Rules with null keyword name and value apply to the whole feature, and the asset
                // info argument is not bound from here on. Example: a user in group 7, with a
                // group rule for the feature and no keyword, gets counts of 0 and 0 above, then 1
                // here, returning true.
                szSQLCommand =
                               @"select COUNT(a.USER_NAME) AS USER_COUNT from 
                        " + Tables.JALDEREN_OPTION_INCLUDED + " r LEFT JOIN " + Tables.JALDEREN_GROUPS_USERS + " g on r.ENTITY_ID = g.GROUP_ID LEFT JOIN " + Tables.JALDEREN_USERS + " a on g.USER_ID = a.ID" +
                               @"
                        WHERE r.ENTITY_TYPE = 2 AND r.FEATURE_NAME = :feature AND r.KEYWORD_NAME IS NULL AND r.KEYWORD_VALUE IS NULL AND a.USER_NAME = :userName";

                sqlQuery = session.CreateSQLQuery(szSQLCommand);
                sqlQuery.AddScalar("USER_COUNT", NHibernate.NHibernateUtil.Int32);
                sqlQuery.SetString("userName", userName);
                sqlQuery.SetString("feature", featureName);

                if (sqlQuery.UniqueResult<int>() > 0)
                {
                    return true;
                }

                szSQLCommand =
               @"select COUNT(a.USER_NAME) AS USER_COUNT from 
                        " + Tables.JALDEREN_OPTION_INCLUDED + " r LEFT JOIN " + Tables.JALDEREN_USERS + " a on r.ENTITY_ID = a.ID" +
               @"
                         WHERE r.ENTITY_TYPE = 1 AND r.FEATURE_NAME = :feature AND r.KEYWORD_NAME IS NULL AND r.KEYWORD_VALUE IS NULL AND a.USER_NAME = :userName";

                sqlQuery = session.CreateSQLQuery(szSQLCommand);
                sqlQuery.AddScalar("USER_COUNT", NHibernate.NHibernateUtil.Int32);
                sqlQuery.SetString("userName", userName);
                sqlQuery.SetString("feature", featureName);

                if (sqlQuery.UniqueResult<int>() > 0)
                {
                    return true;
                }

                // The include-all table is filtered only by entity type and user name, so any
                // matching row includes the user whatever feature or asset info was asked for.
                szSQLCommand =
                               @"select COUNT(a.USER_NAME) AS USER_COUNT from 
                        " + Tables.JALDEREN_OPTION_INCLUDEALL + " r LEFT JOIN " + Tables.JALDEREN_GROUPS_USERS + " g on r.ENTITY_ID = g.GROUP_ID LEFT JOIN " + Tables.JALDEREN_USERS + " a on g.USER_ID = a.ID" +
                               @"
                        WHERE r.ENTITY_TYPE = 2 AND a.USER_NAME = :userName";

                sqlQuery = session.CreateSQLQuery(szSQLCommand);
                sqlQuery.AddScalar("USER_COUNT", NHibernate.NHibernateUtil.Int32);
                sqlQuery.SetString("userName", userName);

                if (sqlQuery.UniqueResult<int>() > 0)
                {
                    return true;
                }

                szSQLCommand =
                               @"select COUNT(a.USER_NAME) AS USER_COUNT from 
                        " + Tables.JALDEREN_OPTION_INCLUDEALL + " r LEFT JOIN " + Tables.JALDEREN_USERS + " a on r.ENTITY_ID = a.ID" +
                               @"
                         WHERE r.ENTITY_TYPE = 1 AND a.USER_NAME = :userName";

                sqlQuery = session.CreateSQLQuery(szSQLCommand);
                sqlQuery.AddScalar("USER_COUNT", NHibernate.NHibernateUtil.Int32);
                sqlQuery.SetString("userName", userName);

                if (sqlQuery.UniqueResult<int>() > 0)
                {
                    return true;
                }

                // Reached only when all six counts were zero.
                return false;
            }
        }

        /// <summary>
        /// log4net logger named after this class, shared by all instances.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
