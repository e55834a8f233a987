/*
 * Supplies command output for the unlicensed type without running any external command. The output
 * is a fixed in-memory text with a Normal result, which then gets its host filled in by
 * SetOutputHost. License removal is refused on every request.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.IO;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.Unlicensed
{
    class UnlicensedCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            // False with a message, rather than an exception, so callers get a normal refusal.
            return new LicenseRemovalResponse(false, "Not supported");
        }

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            // The fixed text is wrapped in a MemoryStream, so readers get an ordinary
            // StreamReader.
            byte[] data = Encoding.UTF8.GetBytes("no status");
            var licenseOutput = new LicenseOutput
            {
                OutputStream = new StreamReader(new MemoryStream(data)),
                Result = new OutputState { Key = OutputStateKey.Normal, Message = "" }
            };
            // Passed by ref, so SetOutputHost may modify or replace the output before it is
            // returned.
            SetOutputHost(ref licenseOutput);

            return licenseOutput;
        }
    }
}
