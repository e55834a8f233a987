using System.ComponentModel;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.Olicense
{
	/// <summary>
	/// OLicense license server
	/// Supports Statistics (license usages) monitoring
	/// Does not support Administration
	/// </summary>
	internal sealed class OlicenseLicenseServerType : LicenseServerType
	{
		/// <summary>
		/// Initialize all configurations used in this license server type
		/// </summary>
		public override void InitDefaultConfigItems()
		{
			// The key must match the one read by OlicenseConfig and the settings panel. An empty
			// default means no command is built until the path is set.
			this._configNames.Add("olicense_monitorlm_path");
			this._configValues.Add("olicense_monitorlm_path", "");
		}

        /// <summary>
        /// License server name
        /// </summary>
		public override string Type
		{
			get { return "OLicense"; }
		}

		/// <summary>
		/// Not supported
		/// </summary>
		public override bool SupportsAdministration
		{
			get { return false; }
		}
	}
}
