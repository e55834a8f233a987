/*
 * Stores, changes and looks up BorrowDetails records through NHibernate, with every session opened
 * from SessionProducer for the customer named at construction. Each method opens and disposes its
 * own session, and the writing methods commit a transaction only at the end. Workstation names are
 * lowercased when saved by Add and when matched by the attribute lookups, so those lookups find
 * rows saved by Add. DeleteBorrowsNotInUse runs raw SQL, in a MySQL form or a general form, to
 * remove borrow rows that have no matching used-license row.
 */
using System;
using System.Collections.Generic;
using NHibernate;

using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    internal class LogAuditActionRepository
    {
        /// <summary>
        /// Passed to OpenSession on every call, so it decides which customer's database each
        /// operation uses.
        /// </summary>
        public string CustomerName;
        public LogAuditActionRepository(string custName)
        {
            CustomerName = custName;
        }

        public void Add(BorrowDetails borrowDetails)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                // Lowercased so that RemoveByAttributes and GetByAttributes, which compare against
                // the lowercased workstation, match this row; a null Workstation throws here
                // before anything is saved.
                borrowDetails.Workstation = borrowDetails.Workstation.ToLower();
                session.Save(borrowDetails);
                transaction.Commit();
            }
        }
 
        public void Update(BorrowDetails borrowDetails)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Update(borrowDetails);
                transaction.Commit();
            }
        }

        public void Remove(BorrowDetails borrowDetails)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Delete(borrowDetails);
                transaction.Commit();
            }
        }
        /// <summary>
        /// Deletes every row whose license, acting user and lowercased workstation all match; when
        /// none match, the transaction is disposed without a commit and nothing changes.
        /// </summary>
        public void RemoveByAttributes(License license, User user, string workstation)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                BorrowDetails borrowDetailsAlias = null;
                var borrowDetailss = session.QueryOver<BorrowDetails>(() => borrowDetailsAlias)
                    .Where(() => borrowDetailsAlias.ParentLicense == license)
                    .And(() => borrowDetailsAlias.ActingUser == user)
                    .And(() => borrowDetailsAlias.Workstation == workstation.ToLower()).List();
                if (borrowDetailss != null && borrowDetailss.Count > 0)
                {
                    foreach (var borrowDetails in borrowDetailss)
                    {
                        session.Delete(borrowDetails);
                    }
                    transaction.Commit();
                }
            }
        }
        /// <summary>
        /// Looks up by primary key; NHibernate's Get returns null when no row has that ID.
        /// </summary>
        public BorrowDetails GetById(int borrowDetailsID)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                return session.Get<BorrowDetails>(borrowDetailsID);
            }
        }
        /// <summary>
        /// JoinAlias is an inner join by default, so rows without an ActingUser are never returned;
        /// the start time must equal ActionDateUTC exactly, and null comes back when nothing
        /// matches.
        /// </summary>
        public BorrowDetails GetByAttributes(License license, string workstation, DateTime startTime)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                BorrowDetails borrowDetailsAlias = null;
                User userAlias = null;
                var borrowDetailss = session.QueryOver<BorrowDetails>(() => borrowDetailsAlias)
                    .JoinAlias(() => borrowDetailsAlias.ActingUser, () => userAlias)                    
                    .Where(() => borrowDetailsAlias.ParentLicense == license)
                    .And(() => borrowDetailsAlias.ActionDateUTC == startTime)
                    .And(() => borrowDetailsAlias.Workstation == workstation.ToLower()).SingleOrDefault<BorrowDetails>();
                return borrowDetailss;
            }
        }
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(LogAuditActionRepository));
        /// <summary>
        /// A borrow row is removed when the LEFT JOIN finds no used-license row with the same
        /// license, user, hostname-to-workstation and start time, which leaves u.ID null.
        /// </summary>
        public void DeleteBorrowsNotInUse()
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                string query = null;

                // MySQL rejects a subquery that reads the table being deleted from, so this form
                // wraps that table in a derived table, a.
                if(SessionProducer.Instance.DBType == "MySql")
                {
                    query =
                        @"DELETE FROM jalderen_log_borrow_actions
                            WHERE jalderen_log_borrow_actions.ID in
                                (SELECT a.ID FROM (select * from jalderen_log_borrow_actions) as a  
                                LEFT JOIN jalderen_used_licenses u ON a.LICENSE_ID = u.LICENSE_ID AND a.USER_ID = u.USER_ID AND a.WORKSTATION = u.HOSTNAME AND a.DATE_UTC = u.START_TIME_UTC
                                WHERE u.ID IS NULL AND u.END_TIME_UTC IS NULL)";
                }
                else
                {
                    query =
                        @"DELETE FROM jalderen_log_borrow_actions
                            WHERE jalderen_log_borrow_actions.ID in
                                (SELECT a.ID FROM jalderen_log_borrow_actions a  
                                LEFT JOIN jalderen_used_licenses u ON a.LICENSE_ID = u.LICENSE_ID AND a.USER_ID = u.USER_ID AND a.WORKSTATION = u.HOSTNAME AND a.DATE_UTC = u.START_TIME_UTC
                                WHERE u.ID IS NULL AND u.END_TIME_UTC IS NULL)";
                }


                // Pairs each table name written in the SQL with the matching Tables constant, and
                // CreateSQLQueryFormat receives these pairs along with the query text.
                NameValue map = new NameValue
                {
                    { "jalderen_log_borrow_actions", Tables.JALDEREN_LOG_BORROW_ACTIONS },
                    { "jalderen_used_licenses", Tables.JALDEREN_USED_LICENSES_HS }
                };
                int numOfDeletedRows = session.CreateSQLQueryFormat(query, map).ExecuteUpdate();
                // The delete is committed and logged only when at least one row was affected; with
                // zero rows the transaction is disposed uncommitted.
                if (numOfDeletedRows > 0)
                {
                    transaction.Commit();
                    _logger.Debug(string.Format("{0} records were deleted from jalderen_log_borrow_actions", numOfDeletedRows));
                }
            }
        }
    }
}
