using System.ComponentModel;
using System.Linq;
using log4net;
using NHibernate;

namespace BravaTia.Server.Enums
{
	/// <summary>
	/// The Description text is the display version. Order follows release order.
	/// </summary>
	enum AgentVersions
	{
		[Description("3.0")]
		Ver_3000, // insert into agents
		[Description("3.1")]
		Ver_3100, // insert into agents
		[Description("3.2")]
		Ver_3200, // insert into agents
		[Description("3.3")] // in agents table: agent.ver - nvarchar(16), the last property is: agents.AgentBuildNumber - int
		Ver_3300, // agent.ver (increased to 32 chars), agents.AgentBuildNumber (nvarchar(32) now)
		[Description("4.0")]
		Ver_4000, // On Line Inventory if takes Max(LastModified) rather than Last Session's modified date
		[Description("4.1")]
		Ver_4100, // file delete & file move
		[Description("4.2")]
		Ver_4200, // In some versions there was a bug in calculation of UpTime & DownTime for servers. The flag: agentsV42 separates New from old results to avoid the collision
		[Description("4.3")]
		Ver_4300, // Geograph Views (Sessions, Current)
		[Description("4.4")]
		Ver_4400, // Security Audit
	};
}
