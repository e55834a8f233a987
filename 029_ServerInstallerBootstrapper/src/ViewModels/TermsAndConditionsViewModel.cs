/*
 * Backs the terms-and-conditions wizard step. It loads the license agreement into a FlowDocument,
 * tracks the consent checkboxes that gate Next, and starts the install. Next runs a disk-space
 * check, then optionally asks the license service whether a newer server version exists. If one
 * does, a popup offers to open the download page and exit, continue the install, or just close the
 * popup; otherwise the install is planned and the wizard moves to Progress. The email-consent box
 * is mirrored into Model.IsMarketingEmail, and RootViewModel may preset it during upgrades.
 */
using Newtonsoft.Json.Linq;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using OnlineLicenseGeneratorConsumer.ResponseDataContexts;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.Enums;
using Server.Installer.Bootstrapper.Utilities;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using PROC = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using DUO = OnlineLicenseGeneratorConsumer.DataParameters;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class TermsAndConditionsViewModel : WizardStepViewModel
    {
        private FlowDocument _licenseDocument;
        private bool _isAllowSendEmailChecked;
        private bool _isLicenseChecked;
        private bool _isCheckLatestVersionChecked;
        private bool _isNextButtonEnabled;
        /// <summary>
        /// Backs IsNewerVersionPopupOpen.
        /// </summary>
        private bool _ssNewerVersionPopupOpen;
        private bool _isOpen;
        private bool _isLightUserLicenseFileValid;
        private string _notEnoughtDiskSpaceMessageText;
        private bool _isNotEnoughtDiskSpace;

        /// <summary>
        /// This is the space needed in megabytes. InstallExecute adds a 100 MB margin, so 450 MB or
        /// less of free space blocks the install.
        /// </summary>
        private const int _applicationRequiredDiskSpaceMegabytes = 350;

        public TermsAndConditionsViewModel(RootViewModelBase root)
            : base(root)
        {
            // Cancel only opens the popup through IsOpen; ExitCommand is the command that ends the
            // application.
            this.CancelCommand = new RelayCommand(
                param =>
                {
                    this.ExecuteOpenPopup();
                }
                );
            this.ExitCommand = new RelayCommand(
                param =>
                {
                    this.Model.Application.Exit();
                }
                );
            this.ClosePopupCommand = new RelayCommand(
                param =>
                {
                    this.ExecuteClosePopup();
                }
                );
            // The can-execute predicate always returns true, so the command never reports itself
            // disabled. Whether Next is allowed is tracked separately in IsNextButtonEnabled.
            this.NextCommand = new RelayCommand(
                param =>
                {
                    this.InstallExecute();
                },
                param =>
                {
                    return true;
                }
                );

            this.DownlaodAndInstallNewerVersionCommand = new RelayCommand(
                param =>
                {
                    this.ExecuteDownloadAndInstallNewerVersionCommand();
                }
                );
            this.ContinueInstallationCommand = new RelayCommand(
                param =>
                {
                    this.ExecuteContinueInstallationCommand();
                }
                );
            this.CloseNewerVersionPopupCommand = new RelayCommand(
                param =>
                {
                    this.ExecuteCloseNewerVersionPopupCommand();
                }
                );


            this.CloseNotEnoughDiskSpacePopupCommand = new RelayCommand(
                param =>
                {
                    this.ExecuteCloseNotEnoughDiskSpacePopupCommand();
                }
                );

            this._licenseDocument = new FlowDocument();
            // The agreement comes from the second name returned by GetManifestResourceNames, so at
            // least two manifest resources are required. The first 261 characters are dropped
            // before the rest is loaded as RTF, and shorter text makes Substring throw.
            Assembly asmb = Assembly.GetExecutingAssembly();
            string[] resource = asmb.GetManifestResourceNames();
            using (Stream resourceStream = asmb.GetManifestResourceStream(resource[1]))
            {
                if (null != resourceStream)
                {
                    TextRange range = new TextRange(this._licenseDocument.ContentStart, this._licenseDocument.ContentEnd);
                    // The text is read as a string and then re-encoded as UTF-8 bytes, because
                    // TextRange.Load takes a stream.
                    var allText = new StreamReader(resourceStream).ReadToEnd();
                    allText = allText.Substring(261);
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(allText)))
                    {
                        range.Load(ms, DataFormats.Rtf);
                    }
                    resourceStream.Close();
                }
            }
            // By default the newer-version check is on and the light-license flag is true.
            // RootViewModel clears that flag for a matching upgrade.
            this.IsCheckLatestVersionChecked = true;
            this.IsLightUserLicenseFileValid = true;
        }
        public FlowDocument LicenseDocument
        {
            get
            {
                return this._licenseDocument;
            }
            set
            {
                if (this._licenseDocument != value)
                {
                    this._licenseDocument = value;
                    this.OnPropertyChanged("LicenseDocument");
                }
            }
        }
        public ICommand CancelCommand
        {
            get;
            private set;
        }
        public ICommand ExitCommand
        {
            get;
            private set;
        }
        public ICommand NextCommand
        {
            get;
            private set;
        }

        public ICommand DownlaodAndInstallNewerVersionCommand
        {
            get;
            private set;
        }

        public ICommand ContinueInstallationCommand
        {
            get;
            private set;
        }
        public ICommand CloseNewerVersionPopupCommand
        {
            get;
            private set;
        }

        public ICommand CloseNotEnoughDiskSpacePopupCommand
        {
            get;
            private set;
        }

        public ICommand ClosePopupCommand
        {
            get;
            private set;
        }

        public string WelcomeHeaderText
        {
            get
            {
                return $"Welcome to BravaTia {Model.InstallationPlanByLicense} Setup";
            }
        }

        public string DescriptionText
        {
            get
            {
                return "This setup will guide you step by step on how to install BravaTia" + Environment.NewLine + (Model.InstallationPlanByLicense) + " on your computer.";
            }
        }
        public bool IsNextButtonEnabled
        {
            get
            {
                return this._isNextButtonEnabled;
            }
            set
            {
                // The setter ignores the assigned value and recomputes. Plan Light needs both the
                // email-consent box and the license box checked; any other plan needs only the
                // license box. For example, on Light with only the license box checked, Next stays
                // disabled.
                this._isNextButtonEnabled = false;
                if (Model.InstallationPlanByLicense == "Light")
                {
                    if (this.IsAllowSendEmailChecked && this.IsLicenseChecked)
                    {
                        this._isNextButtonEnabled = true;
                    }
                }
                else
                {
                    if (this.IsLicenseChecked)
                    {
                        this._isNextButtonEnabled = true;
                    }
                }

                this.OnPropertyChanged("IsNextButtonEnabled");
            }
        }
        public bool IsAllowSendEmailChecked
        {
            get
            {
                return this._isAllowSendEmailChecked;
            }
            set
            {
                // Writing the checkbox also records consent in Model.IsMarketingEmail, then
                // re-evaluates Next through the IsNextButtonEnabled setter.
                this.Model.IsMarketingEmail = value;
                this._isAllowSendEmailChecked = value;
                this.OnPropertyChanged("IsAllowSendEmailChecked");
                this.IsNextButtonEnabled = value;
            }
        }
        public bool IsLicenseChecked
        {
            get
            {
                return this._isLicenseChecked;
            }
            set
            {
                this._isLicenseChecked = value;
                this.OnPropertyChanged("IsLicenseChecked");
                // The assignment only triggers the recomputation; the value passed is not used.
                this.IsNextButtonEnabled = value;
            }
        }
        public bool IsCheckLatestVersionChecked
        {
            get
            {
                return this._isCheckLatestVersionChecked;
            }
            set
            {
                this._isCheckLatestVersionChecked = value;
                this.OnPropertyChanged("IsCheckLatestVersionChecked");
            }
        }
        public bool IsNewerVersionPopupOpen
        {
            get
            {
                return this._ssNewerVersionPopupOpen;
            }
            set
            {
                this._ssNewerVersionPopupOpen = value;
                this.OnPropertyChanged("IsNewerVersionPopupOpen");
            }
        }
        public string NewerVersionPopupDescriptionText
        {
            get
            {
                return $"Would you like to download the latest version and install it or continue with the current setup installation ?";
            }
        }
        public bool IsOpen
        {
            get { return this._isOpen; }
            set
            {
                this._isOpen = value;
                this.OnPropertyChanged("IsOpen");
            }
        }

        /// <summary>
        /// RootViewModel sets this false when an upgrade finds a light or trial license that
        /// matches the plan.
        /// </summary>
        public bool IsLightUserLicenseFileValid
        {
            get
            {
                return this._isLightUserLicenseFileValid;
            }
            set
            {
                this._isLightUserLicenseFileValid = value;
                this.OnPropertyChanged("IsLightUserLicenseFileValid");
            }
        }

        public bool IsNotEnoughtDiskSpace
        {
            get
            {
                return this._isNotEnoughtDiskSpace;
            }
            set
            {
                this._isNotEnoughtDiskSpace = value;
                this.OnPropertyChanged("IsNotEnoughtDiskSpace");
            }
        }

        public string NotEnoughtDiskSpaceMessageText
        {
            get
            {
                return this._notEnoughtDiskSpaceMessageText;
            }
            set
            {
                this._notEnoughtDiskSpaceMessageText = value;
                this.OnPropertyChanged("NotEnoughtDiskSpaceMessageText");
            }
        }

        private void ExecuteDownloadAndInstallNewerVersionCommand()
        {
            string uri = @"https://www.bravatia.com/download/";
            // If opening the download page fails, the error is ignored. The application exits
            // either way.
            try
            {
                Process.Start(uri);
            }
            catch { }
            this.Model.Application.Exit();
        }
        /// <summary>
        /// Repeats the normal install path of InstallExecute: switch to Progress, hide the close
        /// button and plan Install. The newer-version popup is closed afterwards.
        /// </summary>
        private void ExecuteContinueInstallationCommand()
        {
            Parent.CurrentStep = (int)WizardStepsEnum.Progress;
            this.Root.IsCloseButtonVisible = false;
            this.Model.PlanAction(PROC.LaunchAction.Install);
            IsNewerVersionPopupOpen = false;
        }
        private void ExecuteCloseNewerVersionPopupCommand()
        {
            IsNewerVersionPopupOpen = false;
        }

        private void ExecuteCloseNotEnoughDiskSpacePopupCommand()
        {
            IsNotEnoughtDiskSpace = false;
        }

        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            IsOpen = false;
        }

        private void InstallExecute()
        {
            //dobule click prevent
            if (IsBusy)
            {
                return;
            }
            // Every return below restores the stored cursor and clears IsBusy. A new exit path
            // must do the same, or the wait cursor and the guard stay set.
            IsBusy = true;
            StoredCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            this.IsNotEnoughtDiskSpace = false;

            // Requires Model.InstallDirectory to be a rooted path. Its root, such as C:\, names
            // the drive to check.
            var installationDrive = new System.IO.DriveInfo(Path.GetPathRoot(Model.InstallDirectory));
            // Free space is compared in megabytes against 350 plus 100, so 450 MB free blocks the
            // install and 451 MB passes.
            if (Server.Installer.Bootstrapper.Model.AvailableFreeSpaceFormatted(installationDrive, DiskSizeUnit.MegaBytes) <= _applicationRequiredDiskSpaceMegabytes + 100)
            {
                this.NotEnoughtDiskSpaceMessageText = $"There is not enough disk space on drive {installationDrive.Name}";
                this.IsNotEnoughtDiskSpace = true;
                Mouse.OverrideCursor = StoredCursor;
                IsBusy = false;
                return;
            }

            // With the update check unticked, the service is not contacted and the install is
            // planned at once.
            if (!this.IsCheckLatestVersionChecked)
            {
                Parent.CurrentStep = (int)WizardStepsEnum.Progress;
                this.Root.IsCloseButtonVisible = false;
                Model.PlanAction(PROC.LaunchAction.Install);
                Mouse.OverrideCursor = StoredCursor;
                IsBusy = false;
                return;
            }

            string productName = Model.ProductName;
            string languageId = System.Globalization.CultureInfo.CurrentCulture.Name;
            // The analytics info travels with the version request, labelled as an upgrade-check
            // click.
            DUO.GoogleAnalyticsInfo analyticsInfo = new DUO.GoogleAnalyticsInfo(
                OnlineLicenseGeneratorConsumer.DataParameters.CategoryTypeEnum.Free,
                true,
                "Upgrade-Check Latest version",
                "Click",
                productName,
                languageId);

            var checkNewerVersionRequestDataContext = new CheckNewerVersionRequestDataContext(Model.Version.ToString(), analyticsInfo);
            string badRequestErrorMessage;
            // The current bundle version is sent, and the service answers whether a newer server
            // version exists. A bad-request message is logged, with any field errors from the
            // response appended.
            var isNewerVersion = Model.LicenseConsumer.IsServerNewerVersionExist(checkNewerVersionRequestDataContext, out badRequestErrorMessage);
            if (!string.IsNullOrEmpty(badRequestErrorMessage))
            {
                if (null != isNewerVersion)
                {
                    badRequestErrorMessage += Environment.NewLine + CreateErrorText(isNewerVersion.Errors);
                }
                Model.Engine.Log(PROC.LogLevel.Standard, $"TermsAndConditionsViewModel.InstallExecute: {badRequestErrorMessage}");
            }
            // Only a non-null response can stop the install. With no response, or with
            // UpdateExists false, the install proceeds as if no update existed.
            if (null != isNewerVersion)
            {
                Model.Engine.Log(PROC.LogLevel.Standard, $@"TermsAndConditionsViewModel.InstallExecute: UpdateExists = {isNewerVersion.UpdateExists}");
                if (isNewerVersion.UpdateExists)
                {
                    // The install is not planned here. It goes ahead only if the user picks
                    // ContinueInstallationCommand from the popup.
                    IsNewerVersionPopupOpen = true;
                    Mouse.OverrideCursor = StoredCursor;
                    IsBusy = false;
                    return;
                }
            }
            Parent.CurrentStep = (int)WizardStepsEnum.Progress;
            this.Root.IsCloseButtonVisible = false;
            Model.PlanAction(PROC.LaunchAction.Install);
            Mouse.OverrideCursor = StoredCursor;
            IsBusy = false;
        }

        /// <summary>
        /// Produces the same text as RootViewModel.CreateErrorText. It writes a header, then one
        /// line per error: a readable label for known customer and company fields, the bare value
        /// for generic, and key : value otherwise. Null or empty input gives an empty string.
        /// </summary>
        private static string CreateErrorText(JObject errors)
        {
            string errortText = string.Empty;
            if (null != errors
                && errors.Count > 0)
            {
                errortText = "License server response:" + Environment.NewLine;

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
    }
}
