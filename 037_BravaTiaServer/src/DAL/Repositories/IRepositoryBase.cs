/*
 * Base repository contract exposing only a read-only customer name.
 */
using NHibernate;
using BravaTia.Server.DAL.ACL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
	public interface IRepositoryBase
	{
		string CustomerName { get; }
	}
}
