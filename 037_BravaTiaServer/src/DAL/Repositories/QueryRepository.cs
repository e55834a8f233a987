/*
 * Keeps users' saved queries (UserSaveQuery rows) in the customer database named by CustomerName,
 * and lists, fetches, stores, deletes and looks them up by tab and name. Every method except
 * AnonymizeUserDetails opens its own session through SessionProducer and closes it before
 * returning, committing writes in its own transaction. None catches exceptions, so database errors
 * reach the caller. AnonymizeUserDetails instead works in the caller's session and leaves flushing
 * and commit to the caller. Name lookups compare case-insensitively against trimmed input.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using log4net;

namespace BravaTia.Server.DAL.Repositories

{
    public class QueryRepository
    {
        public string CustomerName;
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(QueryRepository));
        public QueryRepository(string custName)
        {
            CustomerName = custName;
        }

        public IList<UserSaveQuery> GetAll()
        {
            IList<UserSaveQuery> list = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                string hql = "from UserSaveQuery q";
                list = session.CreateQuery(hql).List<UserSaveQuery>();
            }
            return list;
        }

        /// <summary>
        /// queryID must have a value: .Value throws InvalidOperationException on null before any
        /// lookup, and a missing row yields null.
        /// </summary>
        public UserSaveQuery GetByID(int? queryID)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                return session.Get<UserSaveQuery>(queryID.Value);
            }
        }

        public void AddOrUpdate(UserSaveQuery query)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Names are cut in place on the caller's object before saving, so the caller
                    // sees the shortened values afterwards: a 30-character tab name keeps its
                    // first 25 characters, a 60-character query name its first 50. Both names must
                    // be non-null.
                    if (query.TabName.Length > 25)
                    {
                        query.TabName = query.TabName.Substring(0, 25);
                    }

                    if (query.QueryName.Length > 50)
                    {
                        query.QueryName = query.QueryName.Substring(0, 50);
                    }
                    session.SaveOrUpdate(query);
                    transaction.Commit();
                }
            }
        }

        public void Remove(UserSaveQuery query)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    session.Delete(query);
                    transaction.Commit();
                }
            }
        }

        public IList<UserSaveQuery> QueryNames(string tabName)
        {
            IList<UserSaveQuery> list = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Only the argument is trimmed; the stored TabName is compared as is, so a stored
                // value with trailing spaces does not match. tabName must be non-null.
                string hql = "from UserSaveQuery where lower(TabName) = lower(:tabname) order by QueryName";
                IQuery query = session.CreateQuery(hql);
                query.SetString("tabname", tabName.Trim());
                list = query.List<UserSaveQuery>();
            }
            return list;
        }

        public UserSaveQuery GetQueryByQueryNameAndTabName(string queryName, string tabName)
        {
            UserSaveQuery query = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                string hql = "from UserSaveQuery where lower(QueryName) = lower(:queryname) and lower(TabName) = lower(:tabname)";
                IQuery q = session.CreateQuery(hql);
                q.SetString("queryname", queryName.Trim());
                q.SetString("tabname", tabName.Trim());
                // UniqueResult gives null when nothing matches and throws if more than one row
                // shares this name and tab, case ignored.
                query = q.UniqueResult<UserSaveQuery>();
            }
            return query;
        }

        public void AnonymizeUserDetails(ISession session, UserHeader user, string anonymizedValue)
        {
            string username = user.UserName?.Trim();
            string email = user.Email?.Trim();
            string phone = user.PhoneNumber?.Trim();
            // An empty value would become a match-anywhere pattern that fits every row, so empty
            // values are never added, and the method does nothing when all three are empty after
            // trimming.
            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(email) && string.IsNullOrEmpty(phone)) { return; }

            UserSaveQuery queryAlias = null;
            var queryOver = session.QueryOver(() => queryAlias)
                 .Where(() => queryAlias.XmlQueryData != null);

            // A row qualifies if its XML text contains any of the non-empty values anywhere,
            // ignoring case; rows with null XmlQueryData were already excluded by the first Where.
            var orConditions = new Disjunction();
            if (!string.IsNullOrEmpty(username))
            {
                orConditions.Add(Restrictions.On(() => queryAlias.XmlQueryData).IsInsensitiveLike(username, MatchMode.Anywhere));
            }
            if (!string.IsNullOrEmpty(email))
            {
                orConditions.Add(Restrictions.On(() => queryAlias.XmlQueryData).IsInsensitiveLike(email, MatchMode.Anywhere));
            }
            if (!string.IsNullOrEmpty(phone))
            {
                orConditions.Add(Restrictions.On(() => queryAlias.XmlQueryData).IsInsensitiveLike(phone, MatchMode.Anywhere));
            }

            queryOver.Where(orConditions);
            var list = queryOver.List();
            // The database match ignores case, and so does the replacement below, so a row
            // found through a differently cased value has that text replaced too.
            foreach (UserSaveQuery item in list)
            {
                if (!string.IsNullOrEmpty(username))
                {
                    // Regex.Escape makes the value match literally, so dots or plus signs in an
                    // email or phone are not pattern syntax. The match evaluator returns
                    // anonymizedValue verbatim, so a '$' in it is not read as a substitution.
                    item.XmlQueryData = Regex.Replace(item.XmlQueryData, Regex.Escape(username), m => anonymizedValue, RegexOptions.IgnoreCase);
                }
                if (!string.IsNullOrEmpty(email))
                {
                    item.XmlQueryData = Regex.Replace(item.XmlQueryData, Regex.Escape(email), m => anonymizedValue, RegexOptions.IgnoreCase);
                }
                if (!string.IsNullOrEmpty(phone))
                {
                    item.XmlQueryData = Regex.Replace(item.XmlQueryData, Regex.Escape(phone), m => anonymizedValue, RegexOptions.IgnoreCase);
                }

                // Update attaches the changed row to the caller's session; it is written when that
                // session flushes or its transaction commits.
                session.Update(item);
            }
        }
    }
}
