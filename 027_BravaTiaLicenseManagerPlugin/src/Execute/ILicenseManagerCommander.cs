/*
 * Contract for running license manager commands. Init takes a config, ExecuteLicenseOutput,
 * ExecuteStatus and ExecuteRemoveLicense return their outputs, and SetInteractiveExecution
 * supplies an interactive output control.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Execute
{
    public interface ILicenseManagerCommander
    {
        LicenseOutput ExecuteLicenseOutput();
        StatusCommandOutput ExecuteStatus();
        void Init(ILicenseManagerConfig iLicenseManagerConfig);
        LicenseRemovalResponse ExecuteRemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy checkoutPolicy, string additionalKey);
        void SetInteractiveExecution(IInteractiveControl interactiveOutputControl);
    }
}
