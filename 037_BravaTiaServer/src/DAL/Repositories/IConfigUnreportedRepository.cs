using NHibernate;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
	/// <summary>
	/// Mirrors the ConfigDontSave repository. Overloads taking a session run inside the caller's
	/// session.
	/// </summary>
	public interface IConfigUnreportedRepository
	{
		#region Commands

		/// <summary>
		/// Save Domain ConfigUnreported entity
		/// </summary>
		/// <param name="configUnreported">The domain entity to save</param>
		void Add(ConfigUnreported configUnreported);

		/// <summary>
		/// Save Domain ConfigUnreported entity
		/// </summary>
		/// <param name="configUnreported">The domain entity to save</param>
		/// <param name="session">Database session</param>
		void Add(ConfigUnreported configUnreported, ISession session);

		/// <summary>
		/// Remove all ConfigUnreported records
		/// </summary>
		void RemoveAll();

		/// <summary>
		/// Same as RemoveAll, but runs in the caller's session.
		/// </summary>
		void RemoveAll(ISession session);

		/// <summary>
		/// Remove TransactionConfigUnreported object from DB
		/// </summary>
		/// <param name="configUnreported"></param>
		void Remove(ConfigUnreported configUnreported);

		/// <summary>
		/// Update TransactionConfigUnreported object in DB
		/// </summary>
		/// <param name="configUnreported"></param>
		void Update(ConfigUnreported configUnreported);

		#endregion

		#region Queries

		/// <summary>
		/// Get TransactionConfigUnreported object by its ID as it is in DB
		/// </summary>
		/// <returns></returns>
		ConfigUnreported GetById(int confID);

		/// <summary>
		/// Get all ConfigUnreported as List 
		/// </summary>
		IList<ConfigUnreported> GetAll();

		/// <summary>
		/// Same as GetAll, but reads through the caller's session.
		/// </summary>
		IList<ConfigUnreported> GetAll(ISession session);

		#endregion
	}
}
