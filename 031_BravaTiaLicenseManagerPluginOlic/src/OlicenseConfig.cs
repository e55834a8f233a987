/*
 * Registers a single command that runs the configured OLicense command-line tool with the "-le"
 * argument, as both the status command and the license-output command. The tool path comes from
 * the "olicense_monitorlm_path" config item. When that path is blank or the file does not exist,
 * an error is logged and neither list gets a command. The class also formats the user@workstation
 * tail of a removal command, reports that license removal is supported, and never asks for a new
 * session to be inserted during completion.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using System;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
	/// <summary>
	/// Supports license removal (currently not supported by the commander)
	/// </summary>
	internal sealed class OlicenseConfig : LicenseManagerConfig
	{
		/// <summary>
		/// Status commands are built first, then output commands. Each call reads the config again
		/// and creates its own LicenseManagerCommandInfo, so the two lists never share one
		/// instance.
		/// </summary>
		protected override void BuildCommands(ILicenseServerBase baseServer)
		{
			BuildStatusCommands();
			BuildLicenseOutputCommand();
		}

		private void BuildLicenseOutputCommand()
		{
			LicenseManagerCommandInfo licenseManagerCommand = GetOlicenseLMCommand();
			if (licenseManagerCommand != null)
			   _outputCommands.Commands.Add(licenseManagerCommand);
		}

		private void BuildStatusCommands()
		{
			LicenseManagerCommandInfo licenseManagerCommand = GetOlicenseLMCommand();
			if (licenseManagerCommand != null)
			   _statusCommands.Commands.Add(licenseManagerCommand);
		}

		/// <summary>
		/// Returns null when the path is unusable. Otherwise the path is split for the runner:
		/// "C:\tools\olixtool.exe" gives FilePath "C:\tools", FileName "olixtool.exe" and Arguments
		/// "-le".
		/// </summary>
		private LicenseManagerCommandInfo GetOlicenseLMCommand()
		{
			LicenseManagerCommandInfo licenseManagerCommand = null;

			string olixtoolFullPath = _config["olicense_monitorlm_path"];
			// Trim rejects whitespace-only values, and File.Exists is false for a directory path,
			// so only an existing file gets past this check.
			if ((olixtoolFullPath == null) || (olixtoolFullPath.Trim() == "") || (!File.Exists(olixtoolFullPath)))
			{
				PluginLogger.Instance().ErrorFormat("Olicense command line tool (monitorlm) does not exist in path: [{0}]", olixtoolFullPath);
			}
			else
			{
				FileInfo fileInfo = new FileInfo(olixtoolFullPath);

				string args = "-le";

				licenseManagerCommand = new LicenseManagerCommandInfo
				{
					FilePath = fileInfo.DirectoryName,
					Arguments = args,
					FileName = fileInfo.Name
				};
			}

			return licenseManagerCommand;
		}

		protected override string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName)
		{
			if (licenseInUse == null) throw new ArgumentNullException("licenseInUse");
			// The result keeps its leading space so it can be appended after other arguments, e.g.
			// user "user1" on workstation "ws01" gives " user1@ws01".
			return string.Format(" {0}@{1}",licenseInUse.LicenseUser, licenseInUse.WorkstationName);
		}

		/// <summary>
		/// By default auto completion sends command without additional parameters
		/// Features that require additional parameters which must be added to the command line can override this function
		/// </summary>
		public override bool SupportInsertNewSessionInCompletion(string vendor)
		{
			return false;
		}

		/// <summary>
		/// Supports license removal
		/// </summary>
		public override bool SupportsLicenseRemoval
		{
			get { return true; }
		}
	}
}
