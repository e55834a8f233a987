/*
 * Opens NHibernate sessions per customer key, by default for the none-customer key, not read-only,
 * with timeout 120 and an optional interceptor. Stateless sessions need an explicit key, and
 * factories can be reloaded for new customer names or closed.
 */
using NHibernate;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Utils;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Repositories
{
	public interface ISessionProducer
	{
		void ReloadSessions(List<string> newCustomerNames, bool removeExtraSessions);

		string GetDBString();

		ISession OpenSession(string currKey = Logic.CustomerMapper.noneCustomerId, bool readOnly = false, int defaultTimeout = 120, IInterceptor sessionLocalInterceptor = null);

		IStatelessSession OpenStatelessSession(string currKey);

		void CloseAllFactories();

		string ParameterChar { get; }

		string DBType { get; }
	}
}
