using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using log4net;
using System.Linq;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.FNE
{
    internal class LicenseServerTypeFNE : LicenseServerType
    {
        public override string Type
        {
            get
            {
                return "FNE";
            }
        }

        public override bool SupportsAdministration
        {
            get
            {
                return false;
            }
        }

        public override void InitDefaultConfigItems()
        {
        }
    }

    class FNEPluginInitiator : PluginInitiator
    {
        protected override LicenseServerType CreateLicenseServerTypeImpl()
        {
            return new LicenseServerTypeFNE();
        }

        protected override ILicenseManagerPlugin CreatePluginImpl()
        {
            // The cast assumes the type created by CreateLicenseServerTypeImpl, which always
            // returns LicenseServerTypeFNE.
            return new FNEPlugin((LicenseServerTypeFNE)this._type);
        }

        protected override LicenseServerTypeConfigControl CreateTypeConfigControlImpl()
        {
            // Null means this server type offers no type-specific configuration control.
            return null;
        }
    }

    class FNEPlugin : LicenseManagerPlugin
    {
        /// <summary>
        /// Feature usage statistics are keyed by pool only.
        /// </summary>
        private FeatureStatisticSupport _featureStatisticSupport = new FeatureStatisticSupport(BravaTia.LicenseManager.Plugin.Common.Enums.FeatureLevelKeyType.PoolOnly, false);
        public FNEPlugin(LicenseServerTypeFNE fneType) : base(fneType)
        {

        }

        public override FeatureStatisticSupport FeatureUsageStatisticsSupport => _featureStatisticSupport;

        protected override LicenseManagerAnalyzer CreateLicenseManagerAnalyzer()
        {
            return new FNELicenseManagerAnalyzer();
        }

        protected override LicenseManagerCommander CreateLicenseManagerCommander()
        {
            return new FNELicenseManagerCommander();
        }

        protected override Config.LicenseManagerConfig CreateLicenseManagerConfig()
        {
            return new FNELicenseManagerConfig();
        }
    }

    public class FNELicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Regular expression for reporting the Flexera FNE server status in its response.
        /// </summary>
        private Regex STATUS_REG = new Regex(@"server_status\s+status=""(?<status>[^""]*)""");

        /// <summary>
        /// In this method the implementation provides an analysis of the already captured output and returns objects 
        /// implementing the ILicenseManagerAnalysis interface.
        /// </summary>
        /// <param name="licenseOutput">
        /// Complete FNE server output. Is provided by LicenseManagerCommander class.
        /// </param>
        /// <param name="readingLicenseFile">
        /// When set to true, the output waiting to be analyzed by the licenseOutput parameter has been aquired through direct
        /// access to the license files.
        /// </param>
        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // A new analyzer is built on each call, so it always takes the current timezone and
            // vendor name from the configuration.
            OutputAnalyzer outputAnalyzer = new OutputAnalyzer(this._config.Timezone, this._config.BaseServer.VendorName);
            return outputAnalyzer.Analyze(licenseOutput);
        }

        /// <summary>
		/// In this method the implementation reads the header of the given output, up to the section separator.
		/// </summary>
		/// <param name="licenseOutput">Output from the FNE server.</param>
		/// <param name="header">
		/// Instances of ILicenseManagerHeader describe the state of the already analyzed output.
		/// </param>
		/// <param name="usageBytePosition">
		/// The output analysis starts with understanding where the header information ends, this is indiacted to the method "AnalyzeOutput"
		/// through this variable.
		/// The implementation replaces the numerical value with the actual byte position in the output where the header information ends.
		/// </param>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            return this.FNEPreAnalyze(licenseOutput, ref header, ref usageBytePosition);
        }

        public bool FNEPreAnalyze(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // We don't want to record a request time other than the one returned in the XML, if present
            header.RequestTimeUtc = null;

            bool headerPresent = false;

            string outputLine = null;
            // Stops at the first line holding the section separator, so status lines that follow
            // it are never read here; a later status line before the separator overwrites an
            // earlier one.
            while((outputLine = licenseOutput.OutputStream.ReadLine()) != null)
            {
                // Process the line as a line that comes before the FNE response
                (bool isOutputHeader, string statusDescription) = AnalyzeOutputHeaderLine(outputLine);
                if (isOutputHeader)
                {
                    // A status description is only set when a server_status line matches, so
                    // output without one keeps whatever status the header already had.
                    header.StatusDescription = new OutputState
                    {
                        Key = BravaTia.LicenseManager.Plugin.Common.Enums.OutputStateKey.OK,
                        Message = statusDescription
                    };

                    // If there's an empty message or a message of OK then we're okay
                    header.Status = statusDescription.Trim() == "" || statusDescription.Equals("OK", StringComparison.OrdinalIgnoreCase) ? LicenseManagerStatus.RUNNING : LicenseManagerStatus.NOT_RUNNING;
                }

                if (outputLine.Contains(XML.LicenseOutputResponse.SectionSeparator))
                {
                    // The stream position is captured after the separator line has been read, so
                    // the usage analysis resumes just past the header; if no separator is found,
                    // the position is left unchanged and false is returned.
                    usageBytePosition = licenseOutput.OutputStream.GetPosition();
                    headerPresent = true;
                    break;
                }
            }

            return headerPresent;
        }

        /// <summary>
        /// Returns (false, null) when the line holds no server_status element; callers must check
        /// the flag before using the message.
        /// </summary>
        public (bool, string) AnalyzeOutputHeaderLine(string line)
        {
            bool statusFound = false;
            string statusMessage = null;
            var match = STATUS_REG.Match(line);
            if (match.Success)
            {
                statusFound = true;
                statusMessage = match.Groups["status"].Value;
            }

            return (statusFound, statusMessage);
        }
    }
    internal class FNELicenseManagerCommander : LicenseManagerCommander
    {
        /// <summary>
        /// The three requests run one after another, and the first one that fails ends the call;
        /// the returned output then carries HttpRequestFailed with the request's message and no
        /// stream.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            // Prepare the strings we need
            string fneLicenseStr = "", fneFeatureStr = "", fneDevicesStr = "";
            // The stream stays null until all three requests succeed, so on failure upstream code
            // sees a result state but no output.
            LicenseOutput licenseOutput = new LicenseOutput()
            {
                OutputStream = null
            };

            // We just need to grab this host since we don't have any data
            SetOutputHost(ref licenseOutput, this._config.BaseServer.LMHosts[0]);

            // The URLs we need to request
            string fneLicensesURL = $"http://{this._config.BaseServer.LMHosts[0].Hostname}:{this._config.BaseServer.LMHosts[0].Port}/fne/xml/diagnostics";
            string fneFeaturesURL = $"http://{this._config.BaseServer.LMHosts[0].Hostname}:{this._config.BaseServer.LMHosts[0].Port}/fne/xml/features";
            string fneDevicesURL = $"http://{this._config.BaseServer.LMHosts[0].Hostname}:{this._config.BaseServer.LMHosts[0].Port}/fne/xml/devices";

            // Make the request
            (bool isSuccessful, StreamReader output, string message) = new LicenseManagerHttpRequest { Url = fneLicensesURL }.ExecuteGetAsync(PluginLogger.Instance(), this._interactiveExecutionControl).Result;
            if (isSuccessful)
            {
                using (StreamReader sr = output)
                {
                    fneLicenseStr = sr.ReadToEnd();
                    sr.Close();
                }
            }
            else
            {
                licenseOutput.Result = new OutputState
                {
                    Key = BravaTia.LicenseManager.Plugin.Common.Enums.OutputStateKey.HttpRequestFailed,
                    Message = message
                };

                return licenseOutput;
            }

            // Make the request
            (isSuccessful, output, message) = new LicenseManagerHttpRequest { Url = fneFeaturesURL }.ExecuteGetAsync(PluginLogger.Instance(), this._interactiveExecutionControl).Result;
            if (isSuccessful)
            {
                using (StreamReader sr = output)
                {
                    fneFeatureStr = sr.ReadToEnd();
                    sr.Close();
                }
            }
            else
            {
                licenseOutput.Result = new OutputState
                {
                    Key = BravaTia.LicenseManager.Plugin.Common.Enums.OutputStateKey.HttpRequestFailed,
                    Message = message
                };

                return licenseOutput;
            }

            // Make the request
            (isSuccessful, output, message) = new LicenseManagerHttpRequest { Url = fneDevicesURL }.ExecuteGetAsync(PluginLogger.Instance(), this._interactiveExecutionControl).Result;
            if (isSuccessful)
            {
                using (StreamReader sr = output)
                {
                    fneDevicesStr = sr.ReadToEnd();
                    sr.Close();
                }
            }
            else
            {
                licenseOutput.Result = new OutputState
                {
                    Key = BravaTia.LicenseManager.Plugin.Common.Enums.OutputStateKey.HttpRequestFailed,
                    Message = message
                };

                return licenseOutput;
            }

            // The three bodies are always joined in the order diagnostics, features, devices,
            // separated by the response separator, so parsing upstream can rely on position; any
            // body may be empty.
            string fneData = fneLicenseStr + XML.LicenseOutputResponse.ResponseSeparator + fneFeatureStr + XML.LicenseOutputResponse.ResponseSeparator + fneDevicesStr;
            // The joined text is re-encoded as UTF-8 into memory so upstream code can read it as a
            // single stream, as with process output.
            StreamReader fneStreamReader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(fneData)));
            
            // Set the output for processing upstream
            licenseOutput.OutputStream = fneStreamReader;

            // The request went well
            licenseOutput.Result = new OutputState
            {
                Key = BravaTia.LicenseManager.Plugin.Common.Enums.OutputStateKey.OK,
                Message = ""
            };

            return licenseOutput;
        }
    }

    public class FNELicenseManagerConfig : LicenseManagerConfig
    {
        public override bool SupportsLicenseRemoval => false;

        public override bool SupportInsertNewSessionInCompletion(String vendor)
        {
            return true;
        }

        /// <summary>
        /// No commands are built, since the commander fetches the data over HTTP rather than
        /// running a tool.
        /// </summary>
        protected override void BuildCommands(ILicenseServerBase baseServer)
        {
        }
    }
}
