/*
 * Overrides how FLEXlm license data is fetched and how a checked-out license is released. For
 * triad servers it runs the status command against each configured host and takes the first one
 * that reports UP, or the first host if none does. It then runs the features command against that
 * host; other servers use the base behaviour. Removal runs lmremove, then lists the feature's
 * usage and repeats with a newly parsed handle while a matching session is still listed. The
 * commands held in _config are shared, so each placeholder replacement is undone right after the
 * command runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.LicenseManager.Plugin.Flexlm.Flexlm;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    class FlexlmCommander : LicenseManagerCommander
    {
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            StreamReader output = null;
            LicenseOutput result = null;
            ILicenseServerBase licenseServer = _config.BaseServer;
            // IsTriad is stored as a char and compared with the enum value converted to char; any
            // other value goes to the base implementation at the else branch.
            if (licenseServer.IsTriad == Convert.ToChar(IsTriad.True))
            {
                if (licenseServer.LMHosts != null && licenseServer.LMHosts.Count > 0)
                {
                    LMHostBase port_host_with_status_up = null;
                    foreach (LMHostBase port_host in licenseServer.LMHosts)
                    {                        
                        // The shared status command is edited in place. For port 27000 on host
                        // alpha, "-1@<host>" becomes "27000@alpha" and is put back after
                        // execution, so the next host and later calls find the placeholder again.
                        LicenseManagerCommandInfo lmCommand = (LicenseManagerCommandInfo)_config.StatusCommandLine.Commands[0];
                        lmCommand.Arguments = lmCommand.Arguments.Replace("-1@<host>", string.Format("{0}@{1}",port_host.Port, port_host.Hostname));
                        StreamReader statusOutput = lmCommand.Execute(PluginLogger.Instance());                        
                        lmCommand.Arguments = lmCommand.Arguments.Replace(string.Format("{0}@{1}", port_host.Port, port_host.Hostname), "-1@<host>");
                        if (statusOutput != null)
                        {
                            // ReadToEnd consumes the reader, so the text is wrapped in a new UTF-8
                            // memory stream to give the analyzer an unread stream.
                            if (PluginLogger.Instance().IsDebugEnabled)
                            {
                                string statusHeader = statusOutput.ReadToEnd();
                                PluginLogger.Instance().DebugFormat("Status output for [{0}@{1}]:\r\n{2}", port_host.Port, port_host.Hostname, statusHeader);
                                statusOutput = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(statusHeader)));
                            }
                            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
                            FLEXlmHeaderAnalyzer analyzer = new FLEXlmHeaderAnalyzer();
                            analyzer.Analyze(statusOutput, analysis);
                            PluginLogger.Instance().Debug(string.Format("Server status: {0}", analysis.Header.StatusDescription.Message));
                            // Only an UP header selects the host, and the loop stops at the first
                            // such host, so later hosts are not queried.
                            if (analysis != null && analysis.Header != null && analysis.Header.Status == LicenseManagerStatus.UP)
                            {
                                port_host_with_status_up = port_host;
                                break;
                            }
                        }
                        else
                        {
                            PluginLogger.Instance().ErrorFormat("Error executing status command for {0}@{1}", port_host.Port, port_host.Hostname);
                        }
                    }
                    // The fallback applies both when every status command returned null and when
                    // no host reported UP.
                    if (port_host_with_status_up == null)
                    {
                        port_host_with_status_up = licenseServer.LMHosts[0];
                    }
                    LicenseManagerCommandInfo featuresCommand = (LicenseManagerCommandInfo)_config.FeaturesCommandLines.Commands[0];
                    featuresCommand.Arguments = featuresCommand.Arguments.Replace("-1@<host>", string.Format("{0}@{1}", port_host_with_status_up.Port, port_host_with_status_up.Hostname));
                    // Unlike the status probe, the features command runs with
                    // _interactiveExecutionControl.
                    output = featuresCommand.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
                    featuresCommand.Arguments = featuresCommand.Arguments.Replace(string.Format("{0}@{1}", port_host_with_status_up.Port, port_host_with_status_up.Hostname), "-1@<host>");
                    result = new LicenseOutput();
                    result.OutputStream = output;
                    
                    // The chosen host is recorded on the output, and the result is marked SUCCESS
                    // whatever the stream holds.
                    SetOutputHost(ref result, port_host_with_status_up);
                    result.Result = new OutputState() { Key = Common.Enums.OutputStateKey.SUCCESS, Message = "" };
                }
                else
                {
                    // With no hosts, result stays null and null is returned.
                    PluginLogger.Instance().ErrorFormat("License manager: {0} does not have any hosts",licenseServer.Description);
                }


            }
            else
            {
                result = base.ExecuteLicenseCommand();
            }
            return result;
        }



        /// <summary>
        /// Kills the session by handle, then checks the feature listing to see whether it is gone,
        /// looping while a policy-based pattern still matches a line.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            PluginLogger.Instance().InfoFormat("Start remove license licenseInUse:[{0}]", licenseInUse);

            // Starts as success with an empty message. Each KillLicense call replaces it, so only
            // the last kill's outcome is carried forward.
            LicenseRemovalResponse result = new LicenseRemovalResponse(true, "");
            try
            {
                string line = null;
                string search = "";
                bool last = true;
                bool result_found = false;

                // The handle can change between iterations when a remaining session is found under
                // the same user and workstation.
                int hndl = licenseInUse.Handle;
                while (last)
                {
                    result = KillLicense(licenseInUse.ServerName, featureName, licenseInUse.ServerPort.Value, hndl, licenseInUse.WorkstationName);
                    // A new command is built from the configured features command, and the -f
                    // filter is appended to this instance's arguments rather than to the
                    // configured one.
                    LicenseManagerCommandInfo command = new LicenseManagerCommandInfo((LicenseManagerCommandInfo)_config.FeaturesCommandLines.Commands[0]);
                    command.Arguments = string.Format("{0} -f {1}", command.Arguments, featureName);
                    PluginLogger.Instance().InfoFormat("Executing output command to check if license was removed. command arguments:[{1}]", licenseInUse, command.Arguments);
                    StreamReader output = command.Execute(PluginLogger.Instance());
                    // For server alpha, port 27000 and handle 105 this gives "alpha/27000 105",
                    // the text expected in a listing line while that exact session exists.
                    search = string.Format("{0}/{1} {2}", licenseInUse.ServerName, licenseInUse.ServerPort, hndl);
                    // The pattern is null for policies other than REGULAR and EXCLUDE, which turns
                    // off the retry branch below.
                    string searchPattern = SearchPattern(policy, licenseInUse.LicenseUser.UserName, licenseInUse.WorkstationName, licenseInUse.Password);


                    last = false;
                    PluginLogger.Instance().Info("Analyzing output to check if session was removed");
                    // Each line is tested first for the exact handle and then for the pattern. A
                    // handle match ends checking with failure, and a pattern match triggers
                    // another kill round.
                    while ((line = output.ReadLine()) != null)
                    {
                        if (line.Contains(search))
                        {
                            PluginLogger.Instance().ErrorFormat("Session was not removed. line from output: [{0}] ", line);
                            result_found = true;
                            break;
                        }
                        else if (searchPattern != null && line.Trim().StartsWith(searchPattern))
                        {
                            
                            FLEXlmLicenseAnalyzer analyzer = new FLEXlmLicenseAnalyzer();
                            // The matching line is parsed as UNIX output, using the server's time
                            // zone and the year of the license manager start, and only the handle
                            // is kept.
                            hndl = analyzer.AnalyzeProductInUse(line, CommandExecutionEnvironment.UNIX, TimeZoneInfo.FindSystemTimeZoneById(_config.BaseServer.TimeZone), licenseInUse.LmStartTime.Year, string.Empty).Handle;
                            PluginLogger.Instance().InfoFormat("Found that feature usage still exists in line: {0}. Policy: {1}. License removal action will continue. Search pattern: [{2}], new handle: {3}", line, policy, searchPattern, hndl);

                            last = true;
                            break;
                            
                        }
                    }

                    if (!last)
                    {
                        PluginLogger.Instance().Info("No more (remove) actions are required");
                    }
                    
                }
                
                // result_found is only set by a handle match, and line still holds that matching
                // line for the message.
                if (result_found)
                {
                    PluginLogger.Instance().ErrorFormat("Session was not removed. {0} found in output", search);
                    result.Message += Environment.NewLine;
                    result.Message += String.Format("remove failed. session still exists. line:{0}", line);
                    result.Succeded = false;
                }
                else
                {
                    PluginLogger.Instance().InfoFormat("Session is not in output. remove succedded. session:{0}", search);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including from the kill or the listing, is appended to the
                // message and marks the removal failed.
                PluginLogger.Instance().Error("flex remove license failed. ", ex);
                result.Message += Environment.NewLine;
                result.Message += string.Format("Exception on remove license:{0}, handle:{1}. remove license failed. ",featureName, licenseInUse.Handle);
                result.Succeded = false;
            }

            PluginLogger.Instance().InfoFormat("Finished remove license licenseInUse:[{0}]. Success: {1}, Result Message: {2}", licenseInUse, result.Succeded, result.Message);
            return result;
        }

        /// <summary>
        /// For REGULAR, user "bob" on "ws1" gives "bob ws1". EXCLUDE appends the third value, which
        /// RemoveLicense passes as the license's Password. Other policies return null.
        /// </summary>
        private string SearchPattern(CheckoutPolicy policy,string userName,string workstation,string display)
        {
            string result = null;
            switch (policy)
            {
                case CheckoutPolicy.REGULAR:
                    result = userName + " " + workstation;
                    break;
                case CheckoutPolicy.EXCLUDE:
                    result = userName + " " + workstation + " " + display;
                    break;
            }
            return result; 
        }

        /// <summary>
        /// Runs lmutil lmremove for one handle. It reports failure only when building or running
        /// the command throws, not based on the command's text output.
        /// </summary>
        private LicenseRemovalResponse KillLicense(string licenseServerName, string featureName, int port, int handle, string workstation)
        {
            LicenseRemovalResponse result = new LicenseRemovalResponse(true, "");

            LicenseManagerCommandInfo lmCommand = new LicenseManagerCommandInfo();
			try
			{
            
                lmCommand.FileName = ((FlexlmLicenseManagerConfig)_config).LmutilName;
                lmCommand.FilePath = ((FlexlmLicenseManagerConfig)_config).LmutilFolder;
                // For port 27000, server alpha, feature F and handle 105 this gives "lmremove -c
                // 27000@alpha -h F alpha 27000 105".
                lmCommand.Arguments = String.Format("lmremove -c {0}@{1} -h {2} {3} {4} {5}", port, licenseServerName, featureName, licenseServerName, port, handle);

                // The whole output is read only to log it next to the command.
                string commandOutput = new CommandLineExec(lmCommand, _interactiveExecutionControl).ExecuteCommand().ReadToEnd();

                PluginLogger.Instance().InfoFormat("Killed flexlm license manager process. Command: {0} " + "\r\n" + "Response: {1}", lmCommand, commandOutput);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("ERROR killing license manager process. Command: {0} ", lmCommand), ex);
                result.Succeded = false;
                result.Message = String.Format("Failed to kill session. command: {0}", lmCommand.ToString());
            }
            return result;
        }
    }
}
