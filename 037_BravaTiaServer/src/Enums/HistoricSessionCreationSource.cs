/*
 * Sources of historic sessions with explicit values; no member has 3, since UnmanagedProcess is 4.
 */
namespace BravaTia.Server.Enums
{
    public enum HistoricSessionCreationSource
    {
        Unknown = 0,
		LicenseOutput = 1,
        LogFile = 2,
        UnmanagedProcess = 4,
        API = 5,
        OldVersion = 6,
		LicenseOutputProjectSplit = 7,
	    LicenseOutputObsoleteLic = 8
	}
}
