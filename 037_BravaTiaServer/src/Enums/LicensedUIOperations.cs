using Newtonsoft.Json;

namespace BravaTia.Server.Enums
{
	/// <summary>
	/// This enum represents the operations that a user can perform in the UI according to their license
	/// </summary>
	public enum LicensedUIOperations
	{
		/// <summary>
		/// None allows nothing; All allows everything.
		/// </summary>
		None,
		All,
		ConfigurationOnly,
		Expired,
		UsersOveruse,
		LiveMonitoringAbuse
	}
}
