/*
 * Saves, updates, deletes and reads AgentProcedureTemplate rows in the database named by
 * CustomerName. Each public method opens its own session from SessionProducer and disposes it
 * before returning. Writes run in a transaction that is committed after the single operation.
 * Templates returned by the read methods outlive the session that loaded them.
 */
using System.Collections.Generic;
using log4net;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
   internal class AgentProcedureTemplateRepository
    {
        /// <summary>
        /// This is a public, writable field. Changing it after construction sends every later call
        /// to the database of another customer name.
        /// </summary>
        public string CustomerName;
        
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AgentProcedureTemplateRepository));


        public AgentProcedureTemplateRepository(string custName) {
            this.CustomerName = custName;
        }

        public void Add(AgentProcedureTemplate template) {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(template);
                    // If Save throws, Commit is skipped, and disposing the uncommitted transaction
                    // rolls it back. Update and Remove follow the same pattern.
                    transaction.Commit();
                }
            }
        }
        public void Update(AgentProcedureTemplate template)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Update(template);
                    transaction.Commit();
                }
            }
        }

        public void Remove(AgentProcedureTemplate template)
        {
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    this.Remove(template, session);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Only schedules the delete in the caller's session. Nothing reaches the database until
        /// the caller flushes or commits, as the one-argument Remove does.
        /// </summary>
        public void Remove(AgentProcedureTemplate template, NHibernate.ISession session)
        {
            session.Delete(template);
        }

      
        

        public IList<AgentProcedureTemplate> GetAll()
        {
            IList<AgentProcedureTemplate> templates = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                templates = session.QueryOver<AgentProcedureTemplate>().List();
            }

            return templates;
        }

        public IList<AgentProcedureTemplate> GetAllEnabled()
        {
            IList<AgentProcedureTemplate> templates = null;

            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                templates = session.QueryOver<AgentProcedureTemplate>().Where(tmpl => tmpl.Enabled == 49).List();
            }

            return templates;
        }

        public AgentProcedureTemplate GetById(int templateID)
        {
            AgentProcedureTemplate template = null;
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // Get returns null when no row has this ID.
                template = session.Get<AgentProcedureTemplate>(templateID);
            }
            return template;
        }

        /*
         * Return true if the template name already exists
         * Return false if not
         */
        internal bool TemplateNameExists(string templateName)
        {
            int existingCount = 0;
            using (var session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                // The name is trimmed and compared case-insensitively with an exact match, so "
                // Report " finds an existing "report". A null templateName throws on Trim.
                existingCount = session.QueryOver<AgentProcedureTemplate>()
                    .Where(at => at.Name.IsInsensitiveLike(templateName.Trim(), MatchMode.Exact)).RowCount();
            }
            return existingCount > 0;
        }

    }
}
