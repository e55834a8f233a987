/*
 * Reads and writes alert rules, their conditions and their destinations in one customer's
 * database, chosen by the name given at construction. Methods without a session parameter open
 * their own session through SessionProducer.Instance, and write methods wrap their work in a
 * transaction that they commit before the session closes. Overloads that take an ISession leave
 * session and transaction handling to the caller. Several loaders reload an entity and initialize
 * lazy collections while the session is open, so callers can read those collections after it is
 * disposed. AnonymizeUserDetails rewrites destination addresses that contain a user's email or
 * phone number.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
namespace BravaTia.Server.DAL.Repositories
{
    public class AlertRuleRepository
    {
        #region private fields
        /// <summary>
        /// Passed to every OpenSession call to select the customer's database.
        /// </summary>
        public string CustomerName;
        #endregion

        #region ctor
        public AlertRuleRepository(string custName)
        {
            this.CustomerName = custName;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Returns the identifier that Save assigned, cast to int; the insert itself is committed
        /// right after.
        /// </summary>
        public int Add(AlertRule rule)
        {
            int res;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (ITransaction tx = session.BeginTransaction())
            {
                res = (int)session.Save(rule);
                tx.Commit();
            }
            return res;
        }

        /// <summary>
        /// Only attaches the rule for update; nothing is written until the caller's session flushes
        /// or its transaction commits.
        /// </summary>
        public void Update(ISession session, AlertRule rule)
        {
            session.Update(rule);
        }

        public void Update(AlertRule rule)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (ITransaction tx = session.BeginTransaction())
            {
                this.Update(session, rule);
                tx.Commit();
            }
        }

        public void Remove(AlertRule rule)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            using (ITransaction tx = session.BeginTransaction())
            {
                session.Delete(rule);
                tx.Commit();
            }
        }

        /// <summary>
        /// A null or empty list returns without opening a session. IDs that no longer exist are
        /// skipped, and all deletes are committed together in one transaction.
        /// </summary>
        public void RemoveDestinations(IList<int> ids)
        {
            if (ids != null && ids.Count > 0)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
                using (ITransaction tx = session.BeginTransaction())
                {
                    AlertRuleDestination destination;
                    foreach (int id in ids)
                    {
                        destination = session.Get<AlertRuleDestination>(id);
                        if (destination != null)
                            session.Delete(destination);
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as RemoveDestinations: missing IDs are skipped and all deletes
        /// commit at once.
        /// </summary>
        public void RemoveConditions(IList<int> ids)
        {
            if (ids != null && ids.Count > 0)
            {
                using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
                using (ITransaction tx = session.BeginTransaction())
                {
                    AlertRuleCondition condition;
                    foreach (int id in ids)
                    {
                        condition = session.Get<AlertRuleCondition>(id);
                        if (condition != null)
                            session.Delete(condition);
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Returns null when no rule has this ID. With initProxies, Conditions and Destinations are
        /// loaded before the session closes so they can be read afterwards; without it, reading
        /// them later may fail because the session is gone.
        /// </summary>
        public AlertRule GetByID(int id, bool initProxies)
        {
            AlertRule rule = null;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                rule = session.Get<AlertRule>(id);
                if (rule != null && initProxies)
                {
                    NHibernate.NHibernateUtil.Initialize(rule.Conditions);
                    NHibernate.NHibernateUtil.Initialize(rule.Destinations);
                }
            }
            return rule;
        }

        /// <summary>
        /// True when a rule with a different ID already uses this name; for a rule being edited,
        /// passing its own ID keeps it from matching itself.
        /// </summary>
        public bool DoesSameNameExist(string name, int id)
        {
            bool exists = false;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                exists = session.QueryOver<AlertRule>().Where(a => a.Name == name && a.ID != id).RowCount() > 0;
            }
            return exists;
        }

        public IList<AlertRule> GetRules(bool includeDisabled)
        {
            IList<AlertRule> rules = null;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                rules = GetRules(session, includeDisabled);
            }
            return rules;
        }

        /// <summary>
        /// With includeDisabled false, only rules whose Enabled value equals 49 are returned.
        /// </summary>
        public IList<AlertRule> GetRules(ISession session, bool includeDisabled)
        {
            IQueryOver<AlertRule, AlertRule> query = session.QueryOver<AlertRule>();
            if (!includeDisabled)
                query.Where(a => a.Enabled == 49);

            return query.List();
        }

        /// <summary>
        /// Replaces the caller's reference with the instance loaded in this session, so unsaved
        /// changes on the passed object are dropped. If the rule no longer exists, Get returns null
        /// and the Initialize line throws.
        /// </summary>
        public void LoadRuleConditions(ISession session, ref AlertRule rule)
        {
            rule = session.Get<AlertRule>(rule.ID);
            NHibernate.NHibernateUtil.Initialize(rule.Conditions);
        }

        public void LoadRuleConditions(ref AlertRule rule)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName, true))
            {
                this.LoadRuleConditions(session, ref rule);
            }
        }

        /// <summary>
        /// Conditions come back sorted by Order, ascending, and the list is empty when the rule has
        /// none.
        /// </summary>
        public IList<AlertRuleCondition> GetRuleConditions(int ruleID)
        {
            IList<AlertRuleCondition> conditions;
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                conditions = GetRuleConditions(session, ruleID);
            }
            return conditions;
        }

        public IList<AlertRuleCondition> GetRuleConditions(ISession session, int ruleID)
        {
            return session.QueryOver<AlertRuleCondition>().Where(c => c.Rule.ID == ruleID).OrderBy(c => c.Order).Asc.List();
        }

        /// <summary>
        /// Works like LoadRuleConditions, but for Destinations and in a session of its own.
        /// </summary>
        public void LoadRuleDestinations(ref AlertRule rule)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                rule = session.Get<AlertRule>(rule.ID);
                NHibernate.NHibernateUtil.Initialize(rule.Destinations);
            }
        }

        /// <summary>
        /// Besides sorting by Order, it initializes each destination's Users and Servers while the
        /// session is open, so the returned objects can be read after the session closes.
        /// </summary>
        public IList<AlertRuleDestination> GetRuleDestinations(int ruleID)
        {
            AlertRuleDestination destinationAlias = null;
            IList<AlertRuleDestination> destinations;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                destinations = session.QueryOver<AlertRuleDestination>(() => destinationAlias)
                    .Where(() => destinationAlias.Rule.ID == ruleID)
                    .OrderBy(c => c.Order)
                    .Asc.List();

                foreach (AlertRuleDestination destination in destinations)
                {
                    NHibernate.NHibernateUtil.Initialize(destination.Users);
                    NHibernate.NHibernateUtil.Initialize(destination.Servers);
                }
            }
            return destinations;
        }

        /// <summary>
        /// The passed destination's rule is saved first and put back on the reloaded instance, so a
        /// rule object the caller already holds replaces the one loaded here; if it was null, the
        /// loaded one stays.
        /// </summary>
        public void LoadRuleDestinationUsers(ref AlertRuleDestination destination)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                AlertRule rule = destination.Rule;
                destination = session.Get<AlertRuleDestination>(destination.ID);
                NHibernate.NHibernateUtil.Initialize(destination.Users);
                
                if (rule != null)
                    destination.Rule = rule;
            }
        }

        /// <summary>
        /// Same as LoadRuleDestinationUsers, but initializes Servers.
        /// </summary>
        public void LoadRuleDestinationServers(ref AlertRuleDestination destination)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                AlertRule rule = destination.Rule;
                destination = session.Get<AlertRuleDestination>(destination.ID);
                NHibernate.NHibernateUtil.Initialize(destination.Servers);
                if (rule != null)
                    destination.Rule = rule;
            }
        }
        
        /// <summary>
        /// Does nothing when email and phone are both null or blank after trimming. Otherwise it
        /// finds destinations whose Address contains either value anywhere, ignoring case, and
        /// replaces each occurrence with anonymizedValue. Changes are only attached with Update, so
        /// the caller's session must flush or commit them.
        /// </summary>
        public void AnonymizeUserDetails(ISession session, UserHeader user, string anonymizedValue)
        {
            string email = user.Email?.Trim();
            string phoneNumber = user.PhoneNumber?.Trim();
            if (!string.IsNullOrEmpty(email) || !string.IsNullOrEmpty(phoneNumber))
            {
                AlertRuleDestination destAlias = null;
                var query = session
                    .QueryOver<AlertRuleDestination>(() => destAlias)
                    .Where(() => destAlias.Address != null);

                // The values are ORed, so an address containing only the email or only the phone
                // is still found.
                var throng = new Disjunction();
                if (!string.IsNullOrEmpty(email))
                    throng.Add(Restrictions.On(() => destAlias.Address).IsInsensitiveLike(email, MatchMode.Anywhere));

                if (!string.IsNullOrEmpty(phoneNumber))
                    throng.Add(Restrictions.On(() => destAlias.Address).IsInsensitiveLike(phoneNumber, MatchMode.Anywhere));

                query.Where(throng);

                var result = query.List();
                foreach (AlertRuleDestination dest in result)
                {
                    // The database match ignores case, and so does the replacement, so an address
                    // with different casing is replaced too.
                    if (!string.IsNullOrEmpty(email))
                        dest.Address = Regex.Replace(dest.Address, Regex.Escape(email), m => anonymizedValue, RegexOptions.IgnoreCase);

                    // Both replacements run in turn, so an address holding both the email and the
                    // phone loses both. A match evaluator is used so that a '$' in anonymizedValue
                    // is inserted literally rather than read as a group reference.
                    if (!string.IsNullOrEmpty(phoneNumber))
                        dest.Address = Regex.Replace(dest.Address, Regex.Escape(phoneNumber), m => anonymizedValue, RegexOptions.IgnoreCase);

                    session.Update(dest);
                }
            }
        }

        #endregion
    }
}
