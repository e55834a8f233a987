/*
 * Reads and writes Config rows for one customer by delegating to the generic RepositoryBase.
 * Lookups filter by name, id, a list of names or category. Update can either join a caller's open
 * NHibernate session or let the base class handle persistence on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;

using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class ConfigRepository : RepositoryBase<Config, int?>, IConfigRepository
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(ConfigRepository));

        /// <summary>
        /// The customer name and the ID key selector both go to RepositoryBase, which uses them for
        /// every lookup and write.
        /// </summary>
        public ConfigRepository(string customerName)
            : base(customerName, (item) => item.ID)
        {
        }

        public IList<Config> GetAll()
        {
			return GetAllInternal();
        }

        public Config GetByName(string configName)
        {
			return Get(item => item.ConfigName == configName);
        }

        public Config GetByID(int configID)
        {
			return GetByIdInternal(configID);
        }

        public IList<Config> GetByCategory(ConfigurationCategory cat)
        {
			return GetAllInternal(item => item.ConfigCategory == cat);
        }

        /// <summary>
        /// A null list fails fast with ArgumentNullException rather than producing an invalid
        /// filter. An empty list matches no names.
        /// </summary>
        public IList<Config> GetByNames(List<string> configNames)
        {
            if (configNames == null)
            {
                throw new ArgumentNullException("configNames");
            }
			
            return GetAllInternal(item => configNames.Contains(item.ConfigName));
        }

        public void Add(Config config)
        {
			AddInternal(config);
        }

        /// <summary>
        /// When a session is passed, only session.Update is called, so flushing and committing are
        /// left to whoever owns that session's transaction.
        /// </summary>
        public void Update(Config config, ISession session = null)
        {
            if (session != null)
            {
                session.Update(config);
            }
            else
            {
                UpdateInternal(config);
            }
        }
    }
}
