/*
 * Runs the configured Green Hills command lines and hands their combined output back as one
 * rewound stream. Each command's output is copied in order into a single MemoryStream, so the
 * parser sees it as one continuous text. The status query reuses the same run and returns only its
 * reader, and license removal is always refused.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;
using System.IO;
using System.Diagnostics;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    internal sealed class GreenHillsCommander : LicenseManagerCommander
    {
        private readonly ILog Logger = PluginLogger.Instance();

        protected override LicenseRemovalResponse RemoveLicense(Common.ILicenseInUse licenseInUse, string featureName,
            CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }

        protected override StreamReader ExecuteStatusCommand()
        {
            return ExecuteLicenseCommand().OutputStream;
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            var commandSw = Stopwatch.StartNew();

            var memoryStream = new MemoryStream();
            foreach (var command in _config.FeaturesCommandLines.Commands)
            {
                // Each command's reader is disposed right after its bytes are copied; the returned
                // StreamReader wraps the memory stream instead.
                using (var sr = command.Execute(Logger, _interactiveExecutionControl))
                {
                    sr.BaseStream.CopyTo(memoryStream);
                }
            }

            Logger.InfoFormat("Execution time: {0}", commandSw.Elapsed);
            // Rewinds so the parser reads from the first copied byte rather than from the end.
            memoryStream.Position = 0;
            var result = new LicenseOutput
            {
                OutputStream = new StreamReader(memoryStream),
                Result = new OutputState
                {
                    Key = OutputStateKey.FeaturesQueryFailed,
                    Message = string.Empty
                }
            };

            // Single throws unless exactly one host is configured, even though the configured
            // command line can list several hosts.
            var host = _config.BaseServer.LMHosts.Single();
            SetOutputHost(ref result, host);

            return result;
        }
    }
}
