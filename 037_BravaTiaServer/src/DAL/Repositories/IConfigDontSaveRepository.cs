using NHibernate;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Repositories
{
	/// <summary>
	/// Each command that has a session overload can run inside the caller's session and
	/// transaction.
	/// </summary>
	public interface IConfigDontSaveRepository
	{
		#region Commands

		/// <summary>
		/// Save Domain ConfigDontSave entity
		/// </summary>
		/// <param name="configDontSave">The domain entity to save</param>
		void Add(ConfigDontSave configDontSave);

		/// <summary>
		/// Save Domain ConfigDontSave entity
		/// </summary>
		/// <param name="configDontSave">The domain entity to save</param>
		/// <param name="session">Database session</param>
		void Add(ConfigDontSave configDontSave, ISession session);

		/// <summary>
		/// Remove all ConfigDontSave records
		/// </summary>
		void RemoveAll();

		/// <summary>
		/// Same as RemoveAll, but runs in the caller's session.
		/// </summary>
		void RemoveAll(ISession session);

		/// <summary>
		/// Remove TransactionConfigDontSave object from DB
		/// </summary>
		/// <param name="configDontSave"></param>
		void Remove(ConfigDontSave configDontSave);

		/// <summary>
		/// Update TransactionConfigDontSave object in DB
		/// </summary>
		/// <param name="configDontSave"></param>
		void Update(ConfigDontSave configDontSave);

		#endregion

		#region Queries

		/// <summary>
		/// Get TransactionConfigDontSave object by its ID as it is in DB
		/// </summary>
		/// <returns></returns>
		ConfigDontSave GetById(int? confDontSaveID);

		/// <summary>
		/// Get all ConfigDontSave as List 
		/// </summary>
		IList<ConfigDontSave> GetAll();

		/// <summary>
		/// Same as GetAll, but reads through the caller's session.
		/// </summary>
		IList<ConfigDontSave> GetAll(ISession session);

		#endregion
	}
}
