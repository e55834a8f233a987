/*
 * Stores and reads option-file policies through NHibernate, opening a new session for every call
 * from the customer name given at construction. Add saves mapped policy objects, either in a
 * session and transaction of its own or in a session the caller passes in. The read methods run
 * HQL or native SQL against the policy lookup table and the per-file value table; if a query
 * throws, they log it and return null. UpdatePolicies is the main write path: it turns each
 * incoming value into an enum through the lookup table, then chooses between delete, insert and
 * update. Each of those steps runs as a private helper in a separate session, and the instances
 * share no state apart from CustomerName.
 */
using System;
using System.Collections.Generic;
using log4net;
using BravaTia.Server.DAL.Domain;
using NHibernate.Criterion;
using NHibernate.Transform;
using System.Linq;
using BravaTia.Server.VO;
using NHibernate;
using NHibernate.Type;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository encapsulating option file policies related functionality.
    /// Uses NHibernate as the provider for CRUD operations.
    /// </summary>
    public class OptPolicyRepository : IOptRepository
    {
        /// <summary>
        /// Static, so every instance writes to one logger, named after the declaring type found
        /// through reflection.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to SessionProducer.Instance.OpenSession in every method, so all queries of one
        /// instance use sessions produced for this name. The field is public and can be reassigned
        /// after construction, which changes the sessions used by later calls.
        /// </summary>
        public string CustomerName;

        //______________________________________________________________________
        public OptPolicyRepository(string custName)
        {
            this.CustomerName = custName;
        }

        //______________________________________________________________________
        public void Add(IOptCommand policy)
        {
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (ITransaction transaction = session.BeginTransaction())
                    {
                        // Save and commit happen in one transaction of their own. Exceptions are
                        // logged and not rethrown, so an option-file import goes on with its next
                        // line.
                        session.Save(policy);
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding policy ID = {0}", policy.ID.ToString()), ex);
            }
        }

        //______________________________________________________________________
        public void Add(BravaTia.Server.DAL.Domain.IOptCommand policy, NHibernate.ISession session)
        {
            // Unlike the other overload, this one neither commits nor swallows the exception. It
            // logs and rethrows, so the caller's session and transaction decide whether the save
            // lands or is rolled back.
            try
            {
                session.Save(policy);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Exception in adding policy ID = {0}", policy.ID.ToString()), ex);
                throw;
            }
        }

        //______________________________________________________________________
        public IList<IOptCommand> GetByOptFileID(int iOptFileID)
        {
            // Stays null only when the query throws. A query that matches nothing gives an empty
            // list, so callers can tell a read error from a file without policies.
            IList<IOptCommand> lstOptPolicyValues = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    // HQL on the mapped entity, not SQL: it follows the OptFile association to its
                    // ID, and the file ID is bound as a parameter.
                    IQuery query = session.CreateQuery("from OptPolicyValues o where o.OptFile.ID = :optfileid");
                    query.SetInt32("optfileid", iOptFileID);
                    lstOptPolicyValues = query.List<IOptCommand>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table jalderen_option_policy_values for option file id: {0}", iOptFileID), ex);
                }
            }

            return lstOptPolicyValues;
        }

        //______________________________________________________________________
        //Get list of all policies from db
        public IList<BravaTia.Server.VO.OptionPolicy> GetPoliciesLists()
        {
            IList<BravaTia.Server.VO.OptionPolicy> lstPolicies = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    // The table name is taken from Tables and concatenated in. The column aliases
                    // must match OptionPolicy property names exactly, because
                    // AliasToBeanResultTransformer sets properties by alias.
                    string strQuery = @"SELECT a.POLICY_NAME as PolicyName, a.VALUE_NAME as ValueName, a.VALUE_ENUM as ValueEnum
                                        FROM " + Tables.JALDEREN_OPTION_POLICY + @" a";

                    ISQLQuery query = session.CreateSQLQuery(strQuery);
                    // AddScalar fixes each column's .NET type before the transformer copies it, so
                    // ValueEnum arrives as Int32 whatever numeric type the database reports.
                    query.AddScalar("PolicyName", NHibernateUtil.String)
                        .AddScalar("ValueName", NHibernateUtil.String)
                        .AddScalar("ValueEnum", NHibernateUtil.Int32)
                        .SetResultTransformer(new AliasToBeanResultTransformer(typeof(BravaTia.Server.VO.OptionPolicy)));

                    lstPolicies = query.List<BravaTia.Server.VO.OptionPolicy>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table"), ex);
                }
            }

            return lstPolicies;
        }

        //______________________________________________________________________
        public IList<BravaTia.Server.VO.OptionPolicy> GetByOptionFileID(int iOptFileID)
        {
            IList<BravaTia.Server.VO.OptionPolicy> lstOptPolicyValues = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    // Each stored row a is joined to lookup rows c of the same policy whose
                    // VALUE_ENUM equals the stored POLICY_ENUM, or whose VALUE_ENUM is 0, which is
                    // the enum UpdatePolicies stores as text. Example: a row with POLICY_ENUM 3
                    // picks up the lookup row with enum 3 plus any enum 0 row of that policy.
                    // Because the join is outer, a row with no match still appears with null
                    // ValueName and ValueEnum. DISTINCT drops repeated combinations.
                    string strQuery = @"SELECT DISTINCT a.POLICY_NAME as PolicyName, a.POLICY_STRING as PolicyString, c.VALUE_NAME as ValueName, c.VALUE_ENUM as ValueEnum, a.POLICY_ENUM as PolicyEnum
                                        FROM " + Tables.JALDEREN_OPTION_POLICY_VALUES +
                            @" a
                                        LEFT OUTER JOIN " + Tables.JALDEREN_OPTION_POLICY + @" c
                                        ON ( (a.POLICY_NAME = c.POLICY_NAME ) AND ((a.POLICY_ENUM = c.VALUE_ENUM) OR  (c.VALUE_ENUM = 0)))
                                       WHERE a.OPT_FILE_ID = :optfileid";

                    ISQLQuery query = session.CreateSQLQuery(strQuery);
                    // Only the file filter is a bound parameter; the table names are already part
                    // of the text.
                    query.SetInt32("optfileid", iOptFileID);

                    query.AddScalar("PolicyName", NHibernateUtil.String)
                        .AddScalar("PolicyString", NHibernateUtil.String)
                        .AddScalar("ValueName", NHibernateUtil.String)
                        .AddScalar("ValueEnum", NHibernateUtil.Int32)
                        .AddScalar("PolicyEnum", NHibernateUtil.Int32)
                        .SetResultTransformer(new AliasToBeanResultTransformer(typeof(BravaTia.Server.VO.OptionPolicy)));

                    lstOptPolicyValues = query.List<BravaTia.Server.VO.OptionPolicy>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table"), ex);
                }
            }

            return lstOptPolicyValues;
        }


        //______________________________________________________________________
        public int? GetPolicyEnum(string policyName, string strValue)
        {
            // The value is cut to its first 50 characters before the lookup, so a 60-character
            // value is compared by its first 50 only. A null value is passed on unchanged.
            if (strValue != null)
            {
                if (strValue.Length > 50)
                {
                    strValue = strValue.Substring(0, 50);
                }
            }

            int? policyEnum = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    string strQuery = @"SELECT VALUE_ENUM
                                        FROM " + Tables.JALDEREN_OPTION_POLICY + @" a
                                        WHERE a.POLICY_NAME = :policyname AND VALUE_NAME = :valuename";

                    ISQLQuery query = session.CreateSQLQuery(strQuery);
                    query.SetString("policyname", policyName);
                    query.SetString("valuename", strValue);

                    // Declares VALUE_ENUM as Int32 so UniqueResult<int> receives an int whatever
                    // column type the database uses.
                    query.AddScalar("VALUE_ENUM", NHibernateUtil.Int32);

                    // UniqueResult throws when more than one lookup row matches. The catch then
                    // logs the error and leaves policyEnum null, which makes UpdatePolicies skip
                    // this value.
                    policyEnum = query.UniqueResult<int>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table"), ex);
                }
            }

            return policyEnum;
        }

        //______________________________________________________________________
        public string GetPolicyValue(string policyName, int policyEnum)
        {
            string policyValue = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                try
                {
                    // Works in the opposite direction to GetPolicyEnum, mapping an enum back to
                    // its value name within one policy. The result is null when no row matches or
                    // when the query fails.
                    string strQuery = @"SELECT VALUE_NAME
                                        FROM " + Tables.JALDEREN_OPTION_POLICY + @" a
                                        WHERE a.POLICY_NAME = :policyname AND VALUE_ENUM = :valueenum";

                    ISQLQuery query = session.CreateSQLQuery(strQuery);
                    query.SetString("policyname", policyName);
                    query.SetInt32("valueenum", policyEnum);

                    policyValue = query.UniqueResult<string>();
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table"), ex);
                }
            }

            return policyValue;
        }

        //______________________________________________________________________
        public void UpdatePolicies(Dictionary<string, List<string>> dictPolicies, int iOptFileID)
        {
            // Helpers called from this loop have no try/catch of their own, so a failing delete,
            // insert or update stops the loop and propagates to the caller. Rows already written
            // by earlier helpers stay written, because each helper ran in its own session.
            foreach (string strPolicyName in dictPolicies.Keys)
            {
                // A list with more than one value replaces the policy as a whole. All rows of this
                // policy for the file are deleted first, then each value is inserted below.
                bool hasManyValues = dictPolicies[strPolicyName].Count > 1;

                if (hasManyValues)
                {
                    DeletePolicyString(strPolicyName, iOptFileID);
                }

                foreach (string strVal in dictPolicies[strPolicyName])
                {
                    // Null means the lookup failed for this name and value pair, so the value is
                    // ignored and existing rows are left as they are.
                    int? enumValue = GetPolicyEnum(strPolicyName, strVal);

                    if (enumValue != null)
                    {
                        // A blank value that still resolves to an enum clears the policy for this
                        // file instead of storing the blank. In a multi-value list, any values
                        // before it in the list are removed too.
                        if (string.IsNullOrWhiteSpace(strVal))
                        {
                            DeletePolicyString(strPolicyName, iOptFileID);
                        }
                        else
                        {
                            // With many values, PolicyExists matches the exact value, so a value
                            // repeated in the list is inserted once. With a single value, it
                            // matches any row of the policy, so an existing row is overwritten
                            // below instead of a second one being added.
                            if (!PolicyExists(strPolicyName, hasManyValues, strVal, enumValue.Value, iOptFileID))
                            {
                                // Enum 0 is kept as free text in POLICY_STRING; any other enum
                                // goes to POLICY_ENUM. Example: a lookup result of 0 for "abc"
                                // inserts "abc", while a result of 4 inserts 4.
                                if (enumValue == 0)
                                {
                                    InsertPolicyString(strPolicyName, strVal, iOptFileID);
                                }
                                else
                                {
                                    InsertPolicyValue(strPolicyName, enumValue.Value, iOptFileID);
                                }
                            }
                            else
                            {
                                // In the multi-value case, an existing row already holds exactly
                                // this value, so it needs no update.
                                if (!hasManyValues)
                                {
                                    if (enumValue == 0)
                                    {
                                        UpdatePolicyString(strPolicyName, strVal, iOptFileID);
                                    }
                                    else
                                    {
                                        UpdatePolicyValue(strPolicyName, enumValue.Value, iOptFileID);
                                    }
                                }
                            }
                        }
                    }
                }
            } /* end of foreach */
        }

        //______________________________________________________________________
        private bool PolicyExists(string strPolicyName, bool hasManyValues, string strValue, int enumValue, int iOptFileID)
        {
            bool retVal = false;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                BravaTia.Server.DAL.Domain.OptPolicyValues alias = null;
                IQueryOver<BravaTia.Server.DAL.Domain.OptPolicyValues, BravaTia.Server.DAL.Domain.OptPolicyValues> query =
                    session.QueryOver<BravaTia.Server.DAL.Domain.OptPolicyValues>(() => alias)
                        .Where(() => alias.PolicyName == strPolicyName)
                        .Where(() => alias.OptFile.ID == iOptFileID);
                // Without many values, only policy name and file ID filter the query, which is
                // what lets the single-value path update whatever row is there. With many values,
                // the column filtered on follows the same enum 0 rule as the insert.
                if (hasManyValues)
                {
                    if (enumValue == 0)
                        query.Where(() => alias.PolicyString == strValue);
                    else
                        query.Where(() => alias.PolicyEnum == enumValue);
                }
                // Whole entities are loaded just to test whether any exist; only the count is
                // used.
                IList<BravaTia.Server.DAL.Domain.OptPolicyValues> result = query.List();
                retVal = (result != null) && (result.Count > 0);
            }
            return retVal;
        }

        //______________________________________________________________________
        private int DeletePolicyString(string policyName, int iOptFileID)
        {
            int retVal = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Removes every row of the policy in this file, string rows and enum rows alike.
                // It returns the number of rows affected, which UpdatePolicies ignores.
                ISQLQuery delOptPolicyValues = session.CreateSQLQuery(@"DELETE FROM " + Tables.JALDEREN_OPTION_POLICY_VALUES +
                                                                                   @"
                                                            WHERE POLICY_NAME = :policyname AND OPT_FILE_ID = :optfileid");
                delOptPolicyValues.SetString("policyname", policyName);
                delOptPolicyValues.SetInt32("optfileid", iOptFileID);
                retVal = delOptPolicyValues.ExecuteUpdate();
            }
            return retVal;
        }

        //______________________________________________________________________
        private int UpdatePolicyString(string policyName, string strPolicyString, int iOptFileID)
        {
            int retVal = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Sets POLICY_STRING on every row of the policy in this file. POLICY_ENUM is left
                // as it is.
                ISQLQuery updOptPolicyValues = session.CreateSQLQuery(@"UPDATE " + Tables.JALDEREN_OPTION_POLICY_VALUES +
                                                                                  @"
                                                            SET POLICY_STRING = :policystring
                                                            WHERE POLICY_NAME = :policyname AND OPT_FILE_ID = :optfileid");
                updOptPolicyValues.SetString("policystring", strPolicyString);
                updOptPolicyValues.SetString("policyname", policyName);
                updOptPolicyValues.SetInt32("optfileid", iOptFileID);
                retVal = updOptPolicyValues.ExecuteUpdate();
            }
            return retVal;
        }

        //______________________________________________________________________
        private int UpdatePolicyValue(string policyName, int iPolicyEnum, int iOptFileID)
        {
            int retVal = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Sets POLICY_ENUM on every row of the policy in this file. POLICY_STRING is left
                // as it is.
                ISQLQuery updOptPolicyValues = session.CreateSQLQuery(@"UPDATE " + Tables.JALDEREN_OPTION_POLICY_VALUES +
                                                                                  @"
                                                            SET POLICY_ENUM = :policyenum
                                                            WHERE POLICY_NAME = :policyname AND OPT_FILE_ID = :optfileid");
                updOptPolicyValues.SetInt32("policyenum", iPolicyEnum);
                updOptPolicyValues.SetString("policyname", policyName);
                updOptPolicyValues.SetInt32("optfileid", iOptFileID);
                retVal = updOptPolicyValues.ExecuteUpdate();
            }
            return retVal;
        }

        //______________________________________________________________________
        private int InsertPolicyString(string policyName, string strValue, int iOptFileID)
        {
            int retVal = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // POLICY_ENUM is not listed in the insert, so the database column default applies
                // to it.
                ISQLQuery insOptPolicyValues = session.CreateSQLQuery(@"INSERT INTO " + Tables.JALDEREN_OPTION_POLICY_VALUES + @" (POLICY_NAME, POLICY_STRING, OPT_FILE_ID)
                                                                VALUES (
                                                                        :policyname, 
                                                                        :policystring, 
                                                                        :optfileid
                                                                                                )");
                insOptPolicyValues.SetString("policystring", strValue);
                insOptPolicyValues.SetString("policyname", policyName);
                insOptPolicyValues.SetInt32("optfileid", iOptFileID);
                retVal = insOptPolicyValues.ExecuteUpdate();
            }
            return retVal;
        }

        //______________________________________________________________________
        private int InsertPolicyValue(string policyName, int iPolicyEnum, int iOptFileID)
        {
            int retVal = 0;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // POLICY_STRING is not listed in the insert, so the database column default
                // applies to it.
                ISQLQuery insOptPolicyValues = session.CreateSQLQuery(@"INSERT INTO " + Tables.JALDEREN_OPTION_POLICY_VALUES + @" (POLICY_NAME, POLICY_ENUM, OPT_FILE_ID)
                                                            VALUES (
                                                                    :policyname, 
                                                                    :policyenum, 
                                                                    :optfileid
                                                                                            )");
                insOptPolicyValues.SetInt32("policyenum", iPolicyEnum);
                insOptPolicyValues.SetString("policyname", policyName);
                insOptPolicyValues.SetInt32("optfileid", iOptFileID);
                // Returns the affected row count from ExecuteUpdate, which UpdatePolicies does not
                // check.
                retVal = insOptPolicyValues.ExecuteUpdate();
            }
            return retVal;
        }
    }
}
