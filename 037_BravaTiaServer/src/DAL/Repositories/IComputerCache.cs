using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
	/// <summary>
	/// Lookups go through a cache keyed by host name.
	/// </summary>
	public interface IComputerCache
	{
		Computer GetByComputerNameCached(string hostname);

		/// <summary>
		/// Removes computer from cache if it exists
		/// </summary>
		/// <param name="hostname">The name of the host</param>
		/// <returns>true if the computer was removed successfully from cache, false if the computer doesn't exist in cache</returns>
		bool RemoveFromCache(string hostname);
	}
}
