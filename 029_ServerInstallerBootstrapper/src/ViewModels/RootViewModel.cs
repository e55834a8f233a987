/*
 * Drives the installer wizard's top-level flow from the bootstrapper engine's events. Initialize
 * builds the wizard from a fixed list of step view models and subscribes to package-detection
 * completion and apply completion. When detection finishes for the product package, the handler
 * picks maintenance, upgrade or fresh-install mode and opens the matching step. When apply
 * finishes, the handler routes to the error, finish or registration step. Step changes are queued
 * on the application Dispatcher, while license file copying runs on the thread that raised the
 * apply event. The handlers are attached only in Initialize, so it must run before detection
 * starts.
 */
using Newtonsoft.Json.Linq;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using OnlineLicenseGeneratorConsumer.ResponseDataContexts;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Enums;
using Server.Installer.Bootstrapper.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class RootViewModel : RootViewModelBase
    {
        /// <summary>
        /// Holds the step list built in Initialize. It stays null until Initialize runs, and every
        /// handler below dereferences it.
        /// </summary>
        public WizardViewModel WizardViewModel
        {
            get;
            private set;
        }
        public override void Initialize()
        {
            // Each step receives this root so it can reach the shared Model and the wizard. Steps
            // are later chosen by casting WizardStepsEnum members to int for CurrentStep, so any
            // change to this order must be checked against that enum.
            WizardViewModel = new WizardViewModel(this);
            WizardViewModel.AddStep(new InitializeViewModel(this));
            WizardViewModel.AddStep(new MaintenanceWelcomeViewModel(this));
            WizardViewModel.AddStep(new UpgradeWelcomeViewModel(this));
            WizardViewModel.AddStep(new TermsAndConditionsViewModel(this));
            WizardViewModel.AddStep(new WelcomeViewModel(this));
            WizardViewModel.AddStep(new InstallLocationViewModel(this));
            WizardViewModel.AddStep(new ProgressViewModel(this));
            WizardViewModel.AddStep(new RegistrationViewModel(this));
            WizardViewModel.AddStep(new OnlineActivationViewModel(this));
            WizardViewModel.AddStep(new OfflineActivationViewModel(this));
            WizardViewModel.AddStep(new ActivationErrorViewModel(this));
            WizardViewModel.AddStep(new LicenseRedeemedViewModel(this));
            WizardViewModel.AddStep(new BrokerViewModel(this));
            WizardViewModel.AddStep(new FinishViewModel(this));
            WizardViewModel.AddStep(new ErrorViewModel(this));
            // Subscribing last means the wizard and all of its steps exist before either handler
            // can run.
            Model.Application.DetectPackageComplete += OnDetectPackageCompleted;
            Model.Application.ApplyComplete += OnApplyCompleted;
        }

        /// <summary>
        /// Chooses the first visible step after detection. Passive display jumps straight to
        /// Progress. A present package means maintenance. Otherwise a non-empty
        /// ServerExecutablePath means upgrade, and an empty one means fresh install.
        /// </summary>
        private void OnDetectPackageCompleted(object sender, global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.DetectPackageCompleteEventArgs e)
        {
            // The whole decision is queued onto the application Dispatcher, so bindable properties
            // and CurrentStep are changed on its thread.
            Model.Application.Dispatcher.InvokeAsync(new Action(() =>
            {
                // Other packages reported by detection are ignored. The id must equal
                // Model.ProductId exactly, because the comparison is ordinal and case-sensitive.
                if (!e.PackageId.Equals(Model.ProductId, StringComparison.Ordinal))
                {
                    return;
                }
                var plan = Model.Command;
                // In passive mode no mode-specific screen is shown, and the close button is hidden
                // while progress runs.
                if (plan.Display == global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Display.Passive)
                {
                    IsCloseButtonVisible = false;
                    WizardViewModel.CurrentStep = (int)WizardStepsEnum.Progress;
                    return;
                }
                if (e.State == global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PackageState.Present)
                {
                    //Maintenance mode
                    if (!string.IsNullOrEmpty(Model.PreviousInstallDirectory))
                    {
                        // Reusing the earlier directory makes maintenance act on the existing
                        // installation. An empty previous directory leaves InstallDirectory
                        // untouched.
                        Model.InstallDirectory = Model.PreviousInstallDirectory;
                    }
                    IsCloseButtonVisible = false;
                    WizardViewModel.CurrentStep = (int)WizardStepsEnum.Maintenance;
                    // The maintenance title omits the word Installation, unlike the text set for
                    // install and upgrade below.
                    InstallationPlanText = $"BravaTia {Model.InstallationPlanByLicense} {Model.Version}";
                }
                else
                {
                    InstallationPlanText = $"BravaTia {Model.InstallationPlanByLicense} Installation {Model.Version}";
                    // Marketing consent defaults to false and is looked up only when a master id
                    // exists. A bad-request message or a null response leaves it false. The value
                    // is read only in the upgrade branch below.
                    var isMarketingEmail = false;
                    string masterId = Model.GetMasterId();
                    if (!string.IsNullOrEmpty(masterId))
                    {
                        var marketingEmailFlagRequestDataContext = new MarketingEmailFlagRequestDataContext(masterId);
                        string badRequestErrorMessage;
                        var marketingEmailFlagResponseDataContext = Model.LicenseConsumer.IsMarketingEmail(marketingEmailFlagRequestDataContext, out badRequestErrorMessage);
                        if (string.IsNullOrEmpty(badRequestErrorMessage)
                            && null != marketingEmailFlagResponseDataContext)
                        {
                            isMarketingEmail = marketingEmailFlagResponseDataContext.MarketingEmail;
                        }
                    }

                    // A recorded server executable path marks an existing server, so the upgrade
                    // flow is taken and Model.IsUpgrade is set. OnApplyCompleted later reads that
                    // flag to go straight to Finish.
                    if (!string.IsNullOrEmpty(Model.ServerExecutablePath))
                    {
                        IsCloseButtonVisible = false;
                        Model.IsUpgrade = true;
                        if (!string.IsNullOrEmpty(Model.PreviousInstallDirectory))
                        {
                            Model.InstallDirectory = Model.PreviousInstallDirectory;
                        }
                        //Upgrade mode
                        WizardViewModel.CurrentStep = (int)WizardStepsEnum.Upgrade;
                        // Steps are found by type rather than by index. If none matches, the
                        // downgrade check is skipped.
                        var upgradeWelcomeViewModel = WizardViewModel.StepViewModels.FirstOrDefault(vm => vm is UpgradeWelcomeViewModel) as UpgradeWelcomeViewModel;
                        if (null
                            != upgradeWelcomeViewModel)
                        {
                            // A related bundle newer than this one opens the downgrade popup; for
                            // example, related 5.2 against this 5.1 opens it. A null related
                            // version never does.
                            if (null
                                != Model.RelatedBundleVersion
                                && Model.RelatedBundleVersion > Model.Version)
                            {
                                upgradeWelcomeViewModel.IsDowngradePopupOpen = true;
                            }
                        }
                        // isEmailMarked holds the TermsAndConditionsViewModel instance, found by
                        // type. Its email and license flags may be preset here.
                        var isEmailMarked = WizardViewModel.StepViewModels.FirstOrDefault(vm => vm is TermsAndConditionsViewModel) as TermsAndConditionsViewModel;
                        if (null != isEmailMarked)
                        {
                            if (isMarketingEmail == true)
                            {
                                // The preset applies only when the plan and the active license
                                // agree: plan Light with status ValidLight, or plan Trial with
                                // status ValidTrial. In that case it ticks the email-consent box
                                // and clears IsLightUserLicenseFileValid on the terms step.
                                var license = Model.GetActiveLicenseFile();
                                var plants = Model.InstallationPlan;
                                if ((plants == "Light"
                                        && license.Value.Status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidLight)
                                    || (plants == "Trial"
                                        && license.Value.Status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidTrial))
                                {
                                    isEmailMarked.IsAllowSendEmailChecked = true;
                                    isEmailMarked.IsLightUserLicenseFileValid = false;
                                }
                            }
                        }    
                    }
                    else
                    {
                        // Fresh install starts at Welcome and runs the same RelatedBundleVersion
                        // downgrade check as the upgrade path.
                        IsCloseButtonVisible = false;
                        //Install mode
                        WizardViewModel.CurrentStep = (int)WizardStepsEnum.Welcome;
                        var welcome = WizardViewModel.StepViewModels.FirstOrDefault(vm => vm is WelcomeViewModel) as WelcomeViewModel;
                        if (null != welcome)
                        {
                            if (null != Model.RelatedBundleVersion && Model.RelatedBundleVersion > Model.Version)
                            {
                                welcome.IsDowngradePopupOpen = true;
                            }
                        }
                    }
                }
            }));
        }
        /// <summary>
        /// Routes the wizard after the engine finishes applying. Failed goes to the error step, and
        /// Applied is split by launch action. Any other InstallState leaves the wizard where it is.
        /// </summary>
        private void OnApplyCompleted(object sender, global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ApplyCompleteEventArgs e)
        {
            if (InstallState == InstallState.Failed)
            {
                Model.Application.Dispatcher.InvokeAsync(new Action(ActivateErrorStep));
                return;
            }
            if (InstallState == InstallState.Applied)
            {
                //Install mode
                if (Model.LaunchAction == global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Install
                    || Model.LaunchAction == global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Repair)
                {
                    // Upgrades and repairs go straight to Finish, without copying license files or
                    // checking license status.
                    if (Model.IsUpgrade || Model.LaunchAction == global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Repair)
                    {
                        Model.Application.Dispatcher.InvokeAsync(new Action(ActivateFinishStep));
                        return;
                    }
                    //Copy license files in new location
                    CopyLicenseFilesToNewLocation();
                    //If there is a valid license file in new location move to Finish
                    var activeLicense = Model.GetActiveLicenseFile();
                    // Only the four Valid statuses count. Any other status, or an empty key
                    // meaning no active license file, leaves the status Undefined and leads to
                    // registration.
                    var licenseStatus = BravaTia.LicenseManager.Enums.LicenseStatus.Undefined;
                    if (!string.IsNullOrEmpty(activeLicense.Key))
                    {
                        var status = activeLicense.Value.Status;
                        if (status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidTrial
                            || status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidEnterprise
                            || status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidCompliance
                            || status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidLight
                            )
                        {
                            licenseStatus = status;
                        }
                    }

                    if (licenseStatus != BravaTia.LicenseManager.Enums.LicenseStatus.Undefined)
                    {
                        Model.Application.Dispatcher.InvokeAsync(new Action(ActivateFinishStep));
                    }
                    else
                    {
                        Model.Application.Dispatcher.InvokeAsync(new Action(ActivateRegistrationStep));
                    }
                }
                //Uninstall mode
                if (Model.LaunchAction == global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LaunchAction.Uninstall)
                {
                    // After uninstall, the Finish step is shown with its close button visible and
                    // its EasyAdmin button hidden.
                    Model.Application.Dispatcher.InvokeAsync(new Action(() =>
                    {
                        IsCloseButtonVisible = true;
                        WizardViewModel.CurrentStep = (int)WizardStepsEnum.Finish;

                        var finishViewMode = WizardViewModel.StepViewModels.FirstOrDefault(vm => vm is FinishViewModel);

                        if (null != finishViewMode)
                        {
                            (finishViewMode as FinishViewModel).IsEasyAdminButtonVisible = false;
                            (finishViewMode as FinishViewModel).IsCloseButtonVisible = true;
                        }
                    }));
                }
            }
        }


        /// <summary>
        /// Turns the license service's error object into display text, one line per property. Known
        /// customer and company keys get a readable label, the key generic prints only its value,
        /// and any other key prints as key : value. For {customerEmail: invalid} the result is the
        /// header line followed by Email : invalid. A null or empty object gives an empty string.
        /// </summary>
        private static string CreateErrorText(JObject errors)
        {
            string errortText = string.Empty;
            if (null != errors
                && errors.Count > 0)
            {
                errortText = @"License server response:" + Environment.NewLine;

                foreach (var error in errors)
                {
                    if (error.Key == "customerFirstname")
                    {
                        errortText += $"First Name : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerLastname")
                    {
                        errortText += $"Last Name : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "companyAccountName")
                    {
                        errortText += $"Organization Name : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerEmail")
                    {
                        errortText += $"Email : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerPhone")
                    {
                        errortText += $"Phone : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerJobTitle")
                    {
                        errortText += $"Your Job Title : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "companyAccountBusinessType")
                    {
                        errortText += $"Type of Business : {error.Value}{Environment.NewLine}";
                    }
                    else if (!String.IsNullOrEmpty(error.Key) && error.Key == "generic")
                    {
                        errortText += $"{error.Value}{Environment.NewLine}";
                    }
                    else
                    {
                        errortText += $"{error.Key} : {error.Value}{Environment.NewLine}";
                    }
                }
            }
            return errortText;
        }

        /// <summary>
        /// Copies top-level .lic files from the previous install's License folder into the new one,
        /// overwriting files with the same name, then restarts the SeltaNo service. Nothing happens
        /// when there is no previous directory, when both locations match, or when the old License
        /// folder is absent.
        /// </summary>
        private void CopyLicenseFilesToNewLocation()
        {
            // Any exception from file access or the service restart is swallowed, so apply
            // completion continues on to the license check.
            try
            {
                var newLocation = Model.InstallDirectory;
                var previousLocation = Model.PreviousInstallDirectory;
                if (string.IsNullOrEmpty(previousLocation))
                {
                    return;
                }
                // Trailing separators are trimmed before comparing, so C:\App\ and C:\App count as
                // the same place. The string comparison is case-sensitive.
                if (Equals(previousLocation.TrimEnd(Path.DirectorySeparatorChar), newLocation.TrimEnd(Path.DirectorySeparatorChar)))
                {
                    return;
                }
                var oldFolder = System.IO.Path.Combine(previousLocation, "License");
                if (!Directory.Exists(oldFolder))
                {
                    return;
                }
                var newLicenseFolder = System.IO.Path.Combine(Model.InstallDirectory, "License");
                if (!Directory.Exists(newLicenseFolder))
                {
                    Directory.CreateDirectory(newLicenseFolder);
                }
                var licFiles = Directory.GetFiles(oldFolder, "*.lic", SearchOption.TopDirectoryOnly);
                foreach (var lic in licFiles)
                {
                    var licFileName = Path.GetFileName(lic);
                    var newFile = Path.Combine(newLicenseFolder, licFileName);
                    // Full paths are compared so a file is never copied onto itself.
                    if (!Path.GetFullPath(lic).Equals(Path.GetFullPath(newFile)))
                    {
                        File.Copy(lic, newFile, true);
                    }
                }
                // The restart happens only when the old License folder existed, even if that
                // folder held no .lic files.
                ServiceUtility.RestartService("SeltaNo");
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// The error step and the Finish step both show the close button. Registration, by
        /// contrast, hides it.
        /// </summary>
        private void ActivateErrorStep()
        {
            IsCloseButtonVisible = true;
            WizardViewModel.CurrentStep = (int)WizardStepsEnum.InstallationError;
        }

        private void ActivateFinishStep()
        {
            IsCloseButtonVisible = true;
            WizardViewModel.CurrentStep = (int)WizardStepsEnum.Finish;
        }

        /// <summary>
        /// Probes the license service by sending an analytics view event before showing
        /// registration. An empty bad-request message means online, and anything else means
        /// offline. The result is stored in Model.IsLicGenOnline and shown on the registration
        /// step's status popup. Then the close button is hidden and the step is opened.
        /// </summary>
        private void ActivateRegistrationStep()
        {
            string productName = Model.ProductName;
            string languageId = System.Globalization.CultureInfo.CurrentCulture.Name;
            var additionalInfo = new OnlineLicenseGeneratorConsumer.DataParameters.GoogleAnalyticsInfo(
                OnlineLicenseGeneratorConsumer.DataParameters.CategoryTypeEnum.Free,
                true,
                "Activation Check online status",
                "View",
                productName,
                languageId);

            var googleAnalyticsItem = new GoogleAnalyticsRequestDataContext(additionalInfo);
            string badRequestErrorMessage;
            var googleAnalyticsResponseDataContext = Model.LicenseConsumer.SendGoogleAnalyticsData(googleAnalyticsItem, out badRequestErrorMessage);
            bool isLicGenOnline = true;
            Model.IsLicGenOnline = true;
            if (!string.IsNullOrEmpty(badRequestErrorMessage))
            {
                // When the service returned a body along with the error, its field errors are
                // appended to the logged message.
                if (null != googleAnalyticsResponseDataContext)
                {
                    badRequestErrorMessage += Environment.NewLine + CreateErrorText(googleAnalyticsResponseDataContext.Errors);
                }
                Model.Engine.Log(global::Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Standard, $"RootViewModel.OnApplyCompleted: {badRequestErrorMessage}");
                isLicGenOnline = false;
                Model.IsLicGenOnline = false;
            }
            var registrationViewModel = WizardViewModel.StepViewModels.FirstOrDefault(vm => vm is RegistrationViewModel);
            if (null != registrationViewModel)
            {
                var registrationModel = registrationViewModel as RegistrationViewModel;
                // Both branches open the status popup. They differ only in the status text and in
                // the color used for the label brush and the LED.
                if (isLicGenOnline)
                {
                    registrationModel.IsLedPopupOpen = true;
                    registrationModel.LicGenStatusText = "online";
                    registrationModel.LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53));
                    registrationModel.LedColor = Color.FromRgb(0x00, 0xC8, 0x53);
                }
                else
                {
                    registrationModel.IsLedPopupOpen = true;
                    registrationModel.LicGenStatusText = "offline";
                    registrationModel.LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x0A));
                    registrationModel.LedColor = Color.FromRgb(0xFF, 0xA7, 0x0A);
                }
            }
            IsCloseButtonVisible = false;
            WizardViewModel.CurrentStep = (int)WizardStepsEnum.Registration;
        }
    }
}
