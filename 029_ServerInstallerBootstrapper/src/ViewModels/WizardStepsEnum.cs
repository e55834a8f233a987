using System;

namespace Server.Installer.Bootstrapper.ViewModels
{
    // Decide on InstallWizard Step to Show
    public enum WizardStepsEnum
    {
        /// <summary>
        /// Order here follows the usual flow of the wizard; keep it in step with any code that
        /// compares or casts these values.
        /// </summary>
        Initialize,
        Maintenance,
        Upgrade,
        TermsAndConditions,
        Welcome,
        InstallDir,
        Progress,
        Registration,
        OnlineActivation,
        OfflineActivation,
        ActivationError,
        LicenseRedeemed,
        Broker,
        Finish,
        InstallationError,
        // Other names the pages use for the same steps
        InstallationWelcome = Progress,
        RegistrationRequest = Registration,
        Validation = OnlineActivation,
        LicenceRedeemed = LicenseRedeemed,
        ThankYou = Broker,
        Completion = Broker
    }
}
