/*
 * Stores and checks a user's previous passwords in one customer's database. Add and Update each
 * run in a committed transaction of their own. IsPasswordUsed compares a given value with the
 * stored Password of the user's most recent entries.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
   internal class UserPasswordHistoryRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UserPasswordHistoryRepository));

        public string CustomerName;

        public UserPasswordHistoryRepository(string custName)
        {
            this.CustomerName = custName;
        }

        public void Add(UserPasswordHistory userPasswordHistory)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (ITransaction tx = session.BeginTransaction())
            {
                session.Save(userPasswordHistory);
                tx.Commit();
            }
        }

        internal void Update(UserPasswordHistory userPasswordHistory)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (ITransaction tx = session.BeginTransaction())
            {
                session.Update(userPasswordHistory);
                tx.Commit();
            }
        }

        /// <summary>
        /// Takes the newest historyLength entries by PasswordUpdateTime and checks them in memory
        /// with exact, case-sensitive string equality; e.g. with historyLength 3 and five stored
        /// entries, only the three latest count. The argument is compared as given, so it must be
        /// in the same form as the stored values.
        /// </summary>
        public bool IsPasswordUsed(int userID, int historyLength, string password)
        {
            bool bIsPasswordUsed = false;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                IList<UserPasswordHistory> listAlreadyUsed = session.QueryOver<UserPasswordHistory>()
                    .Where(h => h.UserId == userID).OrderBy(h => h.PasswordUpdateTime).Desc.Take(historyLength).List();

                if (listAlreadyUsed.Any(x => x.Password == password))
                {
                    bIsPasswordUsed = true;
                }
            }

            return bIsPasswordUsed;
        }
    }
}
