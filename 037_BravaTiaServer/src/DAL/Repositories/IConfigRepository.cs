using NHibernate;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Enums;
using System.Collections;
using System.Collections.Generic;

namespace BravaTia.Server.DAL.Repositories
{
	/// <summary>
	/// Settings are looked up by ID, by name, by category, or by a list of names.
	/// </summary>
	public interface IConfigRepository
	{
		#region Commands

		/// <summary>
		/// Saves the configuration setting to database
		/// </summary>
		/// <param name="config">The setting's domain object</param>
		void Add(Config config);

		#endregion

		#region Queries

		/// <summary>
		/// Gets a setting by its ID
		/// </summary>
		/// <param name="configID">The ID of the setting</param>
		/// <returns>The setting's domain object</returns>
		Config GetByID(int configID);

		/// <summary>
		/// Gets a setting by its name
		/// </summary>
		/// <param name="configName">The name of the setting</param>
		/// <returns>The setting's domain object</returns>
		Config GetByName(string configName);

		/// <summary>
		/// Gets all settings
		/// </summary>
		/// <returns>The list of settings</returns>
		IList<Config> GetAll();

		/// <summary>
		/// Updates a setting 
		/// </summary>
		/// <param name="config">config</param>
		/// <param name="session">Session to DB</param>
		void Update(Config config, ISession session);

		/// <summary>
		/// Gets configs by specific category
		/// </summary>
		/// <param name="cat">The requested config category</param>
		/// <returns>The requested configs</returns>
		IList<Config> GetByCategory(ConfigurationCategory cat);

		/// <summary>
		/// Gets configs by specific names
		/// </summary>
		/// <param name="configNames">The requested configs names</param>
		/// <returns>The requested configs</returns>
		IList<Config> GetByNames(List<string> configNames);

		#endregion
	}
}
