/*
 * Reads and writes internet address records for one customer database. Each method opens a session
 * from SessionProducer with CustomerName, and each write opens its own transaction. Add, Update,
 * Remove and GetAll let exceptions reach the caller, while GetById and GetIDByIP log failures and
 * return null. DeleteIPsList removes many rows in one SQL statement and reports success as a bool.
 */
using NHibernate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BravaTia.Server.DAL.Domain;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    public class OptInternetRepository
    {
        /// <summary>
        /// Customer key passed to SessionProducer on every call, choosing which database each
        /// method uses.
        /// </summary>
        public string CustomerName;

        public OptInternetRepository(string custName)
        {
            CustomerName = custName;
        }

        public void Add(OptInternet optInternet)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // There is no catch here, so a save or commit error reaches the caller.
                    session.Save(optInternet);
                    transaction.Commit();
                }
            }
        }

        public void Update(OptInternet optInternet)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Update(optInternet);

                    transaction.Commit();
                }
            }
        }

        public void Remove(OptInternet optInternet)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Delete(optInternet);
                    transaction.Commit();
                }
            }
        }

        public OptInternet GetById(int internetID)
        {
            OptInternet optInternet = null;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    optInternet = session.Get<OptInternet>(internetID);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and null is returned, the same result as a missing id, so
                // callers cannot tell the two apart.
                _logger.Error(String.Format("Exception in GetById max ID = {0}", internetID), ex);
            }

            return optInternet;
        }

        public IList<OptInternet> GetAll()
        {
            IList<OptInternet> list = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                string szSQLCommand =
                    "from OptInternet o";

                // HQL against the mapped entity returns every row, and errors are not caught.
                list = session.CreateQuery(szSQLCommand).List<OptInternet>();
            }

            return list;
        }

        /// <summary>
        /// Raw SQL returns the ID of a row whose IP matches exactly; with several matches the first
        /// row the database yields is taken, since the query has no ordering. Returns null for no
        /// match or on error.
        /// </summary>
        public int? GetIDByIP(string strIP)
        {
            int? intRes = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {

                try
                {
                    string szSQLCommand = "select ID from " + Tables.JALDEREN_OPTION_INTERNET + " where IP = :ip";
                    var query = session.CreateSQLQuery(szSQLCommand);
                    query.SetString("ip", strIP);

                    IList list = query.List();
                    if (list == null)
                    {
                        return null;
                    }
                    if (list.Count == 0)
                    {
                        return null;
                    }

                    // Convert.ToInt32 accepts whatever numeric type the driver returns for the ID
                    // column.
                    intRes = Convert.ToInt32(list[0]);
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Error in reading table"), ex);
                }
            }
            return intRes;
        }

        /// <summary>
        /// Deletes all listed ids in one statement and one transaction. It returns false when
        /// anything throws, including a null IDs list, after logging the error and rolling back the
        /// transaction.
        /// </summary>
        public bool DeleteIPsList(List<int> IDs)
        {
            bool res = true;
            ITransaction transaction = null;
            ISession session = null;
            try 
            {
                using (session = SessionProducer.Instance.OpenSession(CustomerName, false))
                {
                    transaction = session.BeginTransaction();
                    string szSQLCommand = "Delete from " + Tables.JALDEREN_OPTION_INTERNET + " where ID in ( :IDs )";

                    var query = session.CreateSQLQuery(szSQLCommand);

                    //Convert the list to array, because of Firebird can't support convert
                    int[] IDList = new int[IDs.Count];
                    int i = 0;
                    foreach (var id in IDs)
                    {
                        IDList[i] = id;
                        i++;
                    }

                    // SetParameterList expands :IDs into one bound parameter per element of the
                    // array.
                    query.SetParameterList("IDs", IDList);
                    query.ExecuteUpdate();
                    transaction.Commit();
                    if (!transaction.WasCommitted)
                    {
                        transaction.Rollback();
                        res = false;
                    }
                }
            }
            catch(Exception ex)
            {
                res = false;
                _logger.Error("Failed to commit transaction in DeleteIPsList function", ex);
                if (transaction != null)
                    transaction.Rollback();
            }
            finally
            {
                if(session != null && session.IsOpen)
                {
                    session.Close();
                    session.Dispose();
                }
            }

            return res;
        }

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
