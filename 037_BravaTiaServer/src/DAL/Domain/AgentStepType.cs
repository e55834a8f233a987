namespace BravaTia.Server.DAL.Domain
{
	/// <summary>
	/// Different statuses for agent server steps.
	/// </summary>
	public enum AgentStepKind
	{
		LicenseManager,
		AgentKill,
		AgentSuspend,
		AgentScript,
		AgentRelease
	}

	/// <summary>
	/// Controls whether a step waits for the previous one to finish, or to succeed.
	/// </summary>
	public enum AgentStepPrereq
	{
		NoWait,
		WaitComplete,
		WaitSuccess
	}
}
