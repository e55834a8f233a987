/*
 * Reads and replaces the ExcludeDenial rows of one customer's database, opening a new session from
 * SessionProducer for each call.
 */
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Repositories
{
    class ExcludeDenialRepository : IExcludeDenialRepository
    {
        public string CustomerName;
        public ExcludeDenialRepository(string custName)
        {
            CustomerName = custName;
        }

        public IList<ExcludeDenial> GetAll()
        {
            IList<ExcludeDenial> res = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                res = session.QueryOver<ExcludeDenial>().List();
            }

            return res;
        }

        /// <summary>
        /// Joins each exclusion to its license server and keeps only those whose Enabled column
        /// equals the character value of SwitchState.ON.
        /// </summary>
        public IList<ExcludeDenial> GetFromEnabledServers()
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                return session.CreateQuery("select ed from ExcludeDenial ed, LicenseServer ls where ls.ID = ed.LicenseServerID and ls.Enabled = :on")
                    .SetParameter("on", (char)SwitchState.ON)
                    .List<ExcludeDenial>();
            }
        }

        /// <summary>
        /// Replaces the whole table inside one transaction: every existing row is deleted, and the
        /// flush sends those deletes before the new rows are saved. A null list leaves the table
        /// empty.
        /// </summary>
        public void UpdateRange(IList<ExcludeDenial> denials)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var tran = session.BeginTransaction())
                {
                    session.Delete("from ExcludeDenial");
                    session.Flush();
                    if (denials != null)
                    {
                        foreach (var item in denials)
                        {
                            session.Save(item);
                        }
                    }
                    tran.Commit();
                }
            }
        }
    }
}
