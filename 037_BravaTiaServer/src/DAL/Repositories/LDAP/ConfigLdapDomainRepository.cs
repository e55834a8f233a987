/*
 * Reads and rewrites one customer's LDAP domain configuration through NHibernate: domains, their
 * synchronization definitions and the days attached to each definition. Reading joins the
 * definitions eagerly, then attaches days to definitions in memory by Id. UpdateConfiguration
 * treats the edited list as the complete new state. It rejects duplicate definition names, deletes
 * vanished definitions and their days in one session, then updates, deletes or adds domains in a
 * second session. It saves days of new definitions only after that commit. Single-domain removal
 * and user anonymization act on individual rows, the latter inside a session the caller owns.
 */
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BravaTia.Server.DAL.Repositories.LDAP
{
    internal class ConfigLdapDomainRepository
    {
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to SessionProducer.OpenSession for every session this class opens itself, which
        /// selects the customer's database; AnonymizeUserDetails uses the session it is given
        /// instead.
        /// </summary>
        public string CustomerName;

        public ConfigLdapDomainRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// The caller supplies the session, so the returned objects stay attached to it; the public
        /// overload below disposes its session before returning them.
        /// </summary>
        private IList<ConfigLdapDomain> GetAllConfiguration(NHibernate.ISession session)
        {
            IList<ConfigLdapDomain> result = null;


            // The eager join yields one row per definition, so a domain with three definitions
            // comes back three times; Distinct collapses those repeats to one object each.
            var query = session.QueryOver<ConfigLdapDomain>()
                                .Fetch(x => x.LdapSyncDefs).Eager
                                .List();
            result = query.Distinct().ToList();

            // All days are loaded in a single query and matched to definitions in memory by
            // LdapSyncDef.Id, replacing whatever LdapSyncDays held; a definition without days gets
            // an empty list.
            var days = session.QueryOver<ConfigLdapSyncDays>().List();
            foreach (var domain in result)
            {
                foreach (var def in domain.LdapSyncDefs)
                {
                    def.LdapSyncDays = days.Where(x => x.LdapSyncDef.Id == def.Id).ToList();
                }
            }

            return result;
        }

        public IList<ConfigLdapDomain> GetAllConfiguration()
        {
            IList<ConfigLdapDomain> result = null;

            using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                result = GetAllConfiguration(session);
            }

            return result;
        }

        /// <summary>
        /// Deletes the given domain and flushes immediately, without an explicit transaction.
        /// </summary>
        internal void Remove(ConfigLdapDomain configLdapDomain)
        {
            using (var symSession = SessionProducer.Instance.OpenSession(CustomerName))
            {
                symSession.Delete(configLdapDomain);
                symSession.Flush();
            }
        }

        internal bool UpdateConfiguration(IList<ConfigLdapDomain> updatedConfigLdapDomainsList, out string errMsg)
        {
            bool res = true;
            errMsg = null;

            // Names are compared across all domains, not per domain. Skip(1).Take(1) yields one
            // entry for each name that occurs two or more times, so names A, A, A, B report A
            // once.
            var duplicatesDef = updatedConfigLdapDomainsList.SelectMany(d => d.LdapSyncDefs).GroupBy(def => def.Name)
                                .SelectMany(g => g.Skip(1).Take(1)).ToList();
            if (!duplicatesDef.IsNullOrEmpty())
            {
                errMsg = "The LDAP Synchronization Name should be unique." + Environment.NewLine +
                    "Please fix the following names and apply again:" + Environment.NewLine +
                    string.Join(Environment.NewLine, duplicatesDef.Select(d => d.Name));
                res = false;
            }
            else
            {
                // fix db instances in updatedConfigLdapDomainsList
                IList<ConfigLdapSyncDays> dbSyncDays;
                IList<ConfigLdapSyncDef> dbSyncDefsList;
                // First pass: every definition with a positive Id that is found in the edited list
                // is struck from both database lists, so whatever remains after the loop no longer
                // exists in the input and is deleted.
                using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (NHibernate.ITransaction transaction = session.BeginTransaction())
                    {
                        dbSyncDays = session.QueryOver<ConfigLdapSyncDays>().List();
                        dbSyncDefsList = session.QueryOver<ConfigLdapSyncDef>().List();

                        foreach (var gr in updatedConfigLdapDomainsList)
                        {
                            foreach (ConfigLdapSyncDef def in gr.LdapSyncDefs.Where(x => x.Id > 0))
                            {
                                var sync = dbSyncDefsList.Where(x => x.Id == def.Id);
                                if (sync.Any())
                                {
                                    // The ToList snapshot allows dbSyncDays to be replaced inside
                                    // the loop; each day of a kept definition is filtered out so
                                    // it survives the deletes below.
                                    foreach (var day in dbSyncDays.Where(x => (x.LdapSyncDef == sync.First())).ToList())
                                    {
                                        dbSyncDays = dbSyncDays.ToList().Where(x => x.Id != day.Id).ToList();
                                    }
                                    dbSyncDefsList.Remove(sync.First());
                                }
                            }
                        }

                        // Days are deleted ahead of the definitions they point to through
                        // LdapSyncDef.
                        foreach (var day in dbSyncDays)
                        {
                            session.Delete(day);
                        }
                        foreach (ConfigLdapSyncDef syncDef in dbSyncDefsList)
                        {
                            session.Delete(syncDef);
                        }

                        transaction.Commit();
                    }
                }


                // Second pass in a fresh session, so domains, definitions and days are reloaded as
                // they stand after the first commit.
                using (NHibernate.ISession session = SessionProducer.Instance.OpenSession(CustomerName))
                {
                    using (NHibernate.ITransaction transaction = session.BeginTransaction())
                    {
                        var dbDomainsList = GetAllConfiguration(session);
                        var _days = session.QueryOver<ConfigLdapSyncDays>().List();
                        IList<ConfigLdapSyncDays> updatedDays = new List<ConfigLdapSyncDays>();

                        //update existing domains
                        foreach (var dbDomain in dbDomainsList)
                        {
                            // SingleOrDefault throws if two edited domains share this Id; a loaded
                            // domain missing from the edited list is deleted in the else branch.
                            var ldapDomainForUpdate = updatedConfigLdapDomainsList.SingleOrDefault(dm => dm.Id == dbDomain.Id);
                            if (ldapDomainForUpdate != null)
                            {

                                foreach (var syncDef in ldapDomainForUpdate.LdapSyncDefs.Where(x => x.Id > 0))
                                {
                                    foreach (var syncDay in syncDef.LdapSyncDays)
                                    {
                                        // Existing days are kept by dropping them from _days,
                                        // which serves as the delete list. New days on existing
                                        // definitions are saved at once because their definition
                                        // already has an Id.
                                        if (syncDay.Id > 0)
                                        {
                                            _days = _days.ToList().Where(x => x.Id != syncDay.Id).ToList();
                                        }
                                        else
                                        {
                                            session.Save(syncDay);
                                        }
                                    }
                                }
                                // Days of new definitions are held back in updatedDays and saved
                                // only after the commit, once those definitions have been
                                // inserted.
                                foreach (var syncDef in ldapDomainForUpdate.LdapSyncDefs.Where(x => x.Id <= 0))
                                {
                                    updatedDays.AddRange(syncDef.LdapSyncDays);
                                }

                                // The loaded instance, not the edited one, is passed to Update, so
                                // the session keeps a single object for each row.
                                dbDomain.Init(ldapDomainForUpdate, true);
                                session.Update(dbDomain);
                            }
                            else
                            {
                                session.Delete(dbDomain);
                            }
                        }

                        //add new domains
                        var newDomains = updatedConfigLdapDomainsList.Where(dm => dm.Id == 0).ToList();
                        // Only domains with Id 0 count as new; each of their definitions is
                        // stamped with CreatedUtc before the domain is saved.
                        if (newDomains.Count > 0)
                        {
                            foreach (var domain in newDomains)
                            {
                                foreach (ConfigLdapSyncDef syncDef in domain.LdapSyncDefs)
                                {
                                    syncDef.CreatedUtc = DateTime.UtcNow;
                                    updatedDays.AddRange(syncDef.LdapSyncDays);
                                }
                                session.Save(domain);
                            }
                        }

                        // Days still listed here belong to no kept existing definition, including
                        // days of domains deleted above, and are removed.
                        foreach (var day in _days)
                        {
                            session.Delete(day);
                        }

                        transaction.Commit();
                        // The held-back days are saved in a second transaction on the same
                        // session, after the first commit has inserted their definitions.
                        if (updatedDays.Any())
                        {
                            using (var trans = session.BeginTransaction())
                            {
                                foreach (var day in updatedDays)
                                {
                                    session.Save(day);
                                }
                                trans.Commit();
                            }
                        }
                    }
                }
            }

            // False only when duplicate names were found; errors in the database passes are not
            // caught here and leave the method as exceptions.
            return res;
        }

        /// <summary>
        /// Changes are only recorded on the caller's session; nothing is flushed or committed here,
        /// so the caller has to do that.
        /// </summary>
        public void AnonymizeUserDetails(NHibernate.ISession session, UserHeader user, string anonymizedValue)
        {
            // The user name is trimmed and then matched by equality without regard to case, so
            // "Bob " matches a stored "bob" and '%' or '_' are taken literally. Every matching
            // domain gets the anonymized user name and an emptied password.
            var name = user.UserName.Trim();
            var configs = session.QueryOver<ConfigLdapDomain>()
                .Where(Restrictions.Eq(Projections.Property<ConfigLdapDomain>(c => c.Username), name).IgnoreCase()).List();
            foreach (ConfigLdapDomain item in configs)
            {
                item.Username = anonymizedValue;
                item.Password = string.Empty;
                session.Update(item);
            }
        }
    }
}
