using System;
using log4net;
using NHibernate;

namespace BravaTia.Server.Enums
{
	/// <summary>
	/// Type of Cleanup, a Cleanup could be of some type or for all
	/// </summary>
	public enum CleanupType
	{
		History,
		Groups,
		Users
	};
}
