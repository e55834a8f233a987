using System.Collections.Generic;
using NHibernate;
using BravaTia.Server.DAL.Domain.Router;

namespace BravaTia.Server.DAL.Repositories.Router
{
	/// <summary>
	/// Each query has an overload that takes a session, to share the caller's transaction.
	/// </summary>
	public interface IRouteInstructionRepository
	{
		/// <summary>
		/// Get's all route destinations.
		/// </summary>
		/// <returns>List of route destination</returns>
		IList<RouteInstruction> GetRouteDestinations(ISession session);

		/// <summary>
		/// Get's all route destinations.
		/// </summary>
		/// <returns>List of route destination</returns>
		IList<RouteInstruction> GetRouteDestinations();

		/// <summary>
		/// Get's count of unique RouteDestionations that exist.
		/// </summary>
		/// <returns>Count of CONFIG.Router_Port_Destination_Constraints records by Server & port number</returns>
		int GetUniqueNumberOfDestinations(ISession session);

		/// <summary>
		/// Get's count of unique RouteDestionations that exist.
		/// </summary>
		/// <returns>Count of CONFIG.Router_Port_Destination_Constraints records by Server & port number</returns>
		int GetUniqueNumberOfDestinations();
	}
}
