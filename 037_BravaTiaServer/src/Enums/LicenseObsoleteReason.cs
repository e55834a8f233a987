namespace BravaTia.Server.Enums
{
	// Numbers in comments are based on DB - Sep. 2020=1536
	public enum LicenseObsoleteReason
	{
		/// <summary>
		/// Values are stored as numbers; the comments give display labels.
		/// </summary>
		DisableServer           = 0, // "Non-Relevant LM"  
		NotInSampling           = 1, // "Non-Sampling LM"
		FailedSamplingServer    = 2, // "Failed Sampling LM"
		MissingInLicenseFile    = 3, // "Downsized"
		LicenseFileComputation  = 4, // "Sampling Calculation"
		RemoveUnmanaged         = 5, // "Removed From Recording"
		Expiration              = 6, // "Expiration"
		SwitchLicenseFileReading= 7, // "New LIC File"
	}
}
