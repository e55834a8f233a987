/*
 * Builds the ElmMonitor report command from the configured monitor path and the first license
 * host, and adds it to both the status command list and the license output command list. If the
 * exe is not found or the host name fails the pattern check, an error is logged and that list gets
 * no command. License removal is reported as unsupported, and inserting a new session on
 * completion is accepted for every vendor.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    public class EplanLMConfig : LicenseManagerConfig
    {
        const string _elmMonitorNameStr = "ElmMonitor.exe";
         protected override void BuildCommands(ILicenseServerBase baseServer)
        {
            BuildStatusCommands();
            BuildLicenseOutputCommand();
        }
        private void BuildLicenseOutputCommand()
        {   
            // GetEplanLMCommand runs again here, so the output list gets its own command object,
            // identical to the status one, and the path check and any error logging happen a
            // second time.
            LicenseManagerCommandInfo info = GetEplanLMCommand();
            if (info != null)
            {
                _outputCommands.Commands.Add(info);
            }
        }
        private void BuildStatusCommands()
        {
            LicenseManagerCommandInfo info = GetEplanLMCommand();
            if (info != null)
            {
                _statusCommands.Commands.Add(info);
            }
        }

        private LicenseManagerCommandInfo GetEplanLMCommand()
        {
            //ElmMonitor /?
            //ElmMonitor V5.1
            //
            //Usage:
            //ElmMonitor.exe[options]
            //
            //Options:
            //
            //	/VERBOSE	activate debugging messages
            //
            //	/SSL		use SSL communication with license server

            //	/GUI		start ELM Monitor in graphical user interface mode

            //	/Servername : | DNS-Name | IP-address	define server you want to monitor
            //	/Createreport		create report

            LicenseManagerCommandInfo retval = null;

            //check if monitor exists
            var fullMonitorPath = _config["eplanlm_monitor_path"];
            // The configured value may be the exe itself or its folder, for example "C:\Tools" or
            // "C:\Tools\" both become "C:\Tools\ElmMonitor.exe", while "c:\tools\elmmonitor.exe"
            // is kept as typed because the suffix test ignores case.
            var fileFullName = fullMonitorPath.EndsWith(_elmMonitorNameStr, StringComparison.OrdinalIgnoreCase) ? fullMonitorPath :
                                        fullMonitorPath.EndsWith("\\", StringComparison.OrdinalIgnoreCase) ? fullMonitorPath + _elmMonitorNameStr : fullMonitorPath + "\\" + _elmMonitorNameStr;
            if (String.IsNullOrEmpty(fileFullName) || fileFullName.Trim() == "" || !File.Exists(fileFullName))
            {
                PluginLogger.Instance().ErrorFormat("EplanLM command line tool (eplanlm_monitor_path) does not exist in path: [{0}]", fileFullName);
            }
            else if (!IsValidHostName(_baseServer.LMHosts[0].Hostname))
            {
                PluginLogger.Instance().ErrorFormat("EplanLM server host name is not valid: [{0}]", _baseServer.LMHosts[0].Hostname);
            }
            else
            {
                FileInfo licenseMonitorFileInfo = new FileInfo(fileFullName);

                //add arguments to launch the tool
                //ElmMonitor.exe /Servername:host.example /Createreport
                string args = fileFullName + " /Createreport  /Servername:" + _baseServer.LMHosts[0].Hostname;


                // FilePath gets only the folder and FileName only the exe name, while Arguments
                // begins with the full exe path followed by the switches, e.g.
                // "C:\Tools\ElmMonitor.exe /Createreport  /Servername:lm01".
                retval = new LicenseManagerCommandInfo() { FilePath = licenseMonitorFileInfo.DirectoryName, Arguments = args, FileName = licenseMonitorFileInfo.Name };
            }

            return retval;
        }

        private static bool IsValidHostName(string hostName)
        {
            // Accepts letters, digits and the characters . - _ : [ ] %, which covers plain names,
            // IPv4 and bracketed IPv6 with a zone such as "[fe80::1%3]". A space or slash fails
            // the check. Null and the empty string both pass, because the pattern allows zero
            // characters.
            return hostName == null || Regex.IsMatch(hostName, @"^[A-Za-z0-9.\-_:\[\]%]*$");
        }

        //end user Remove
        public override bool SupportsLicenseRemoval { get { return false; } }

        //end user modify
        public override bool SupportInsertNewSessionInCompletion(string vendor)
        {
            // Returns true for whatever vendor is passed.
            return true;
        }
    }
}
