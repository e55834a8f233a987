/*
 * Carries the LoggerConfigFile value as one string.
 */
namespace BravaTia.Server.Services.DataContracts
{
	public class SetLoggerConfigFileRequest : BaseRequest
	{
		public SetLoggerConfigFileRequest()
		{
		}

		#region Properties

		public string LoggerConfigFile { get; set; }

		#endregion

	}
}
