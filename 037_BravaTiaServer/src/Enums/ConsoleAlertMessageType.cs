
/*
 * Console alert message kinds with explicit values 0 to 8, so each number stays fixed even if
 * members are reordered.
 */
namespace BravaTia.Server.Enums
{
	public enum ConsoleAlertMessageType
	{
		Unknown = 0,
		NewServerVersionIsAvailable = 1,
		DBHasReachedCriticalSize = 2,		
		ActiveUsersExceededLicensedNumberOfUsers = 3,		
		OptionsFileUpdatedIllegally = 4,
		ActiveAgentsExceededLimitForFirebird = 5,
		ActiveAgentsExceededLicensedNumberOfUsers = 6,		
		ServerAndDBVersionsAreNotMatching = 7,
		ErrorReportDumpAvailable = 8
	}	
}
