/*
 * Drives the first wizard step of a fresh installation. It loads the license agreement from an
 * embedded RTF resource and tracks the license and marketing-email checkboxes that decide whether
 * Next is enabled. On Next it can ask the license consumer whether a newer version exists. Next
 * then either moves to the install-directory step, or opens a popup offering to download the newer
 * version or continue, and continuing moves to the same step. Cancel opens a confirmation popup
 * whose Exit command ends the application. Errors from the version check are turned into readable
 * text by CreateErrorText and are only logged through the engine.
 */
using System;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.LicenseManagement;
using Server.Installer.Bootstrapper.Views.Controls;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class WelcomeViewModel : WizardStepViewModel
    {
        #region Members
        /// <summary>
        /// Holds the license text shown to the user. The constructor fills it, and replacing it
        /// through the property raises a change only for a different instance.
        /// </summary>
        private FlowDocument _licenseDocument;
        private bool _isAllowSendEmailChecked;
        private bool _isLicenseChecked;
        private bool _isCheckLatestVersionChecked;
        private bool _isNextButtonEnabled;
        private bool _isNewerVersionPopupOpen;
        private bool _isOpen;
        private bool _isDowngradePopupOpen;
        private bool _isLightUserLicenseFileValid;
        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="WelcomeViewModel"/> class.</summary>
        public WelcomeViewModel(RootViewModelBase root)
            : base(root)
        {
            CancelCommand = new RelayCommand(param => this.ExecuteOpenPopup());
            ExitCommand = new RelayCommand(param => this.Model.Application.Exit());
            ClosePopupCommand = new RelayCommand(param => this.ExecuteClosePopup());
            NextCommand = new RelayCommand(param => this.ExecuteNextCommand(), param => true);
            DownlaodAndInstallNewerVersionCommand = new RelayCommand(param => this.ExecuteDownlaodAndInstallNewerVersionCommand());
            ContinueInstallationCommand = new RelayCommand(param => this.ExecuteContinueInstallationCommand());
            CloseNewerVersionPopupCommand = new RelayCommand(param => this.ExecuteCloseNewerVersionPopupCommand());
            _licenseDocument = new FlowDocument();
            var assembly = Assembly.GetExecutingAssembly();
            // Takes the name at index 1 of the assembly's manifest resources, so an assembly with
            // fewer than two resources throws here. Which resource is read depends on the order in
            // which the assembly lists its resources.
            var resourceName = assembly.GetManifestResourceNames()[1];

            using (var rtfStream = assembly.GetManifestResourceStream(resourceName))
            {
                // A null stream leaves the license document empty instead of failing.
                if (rtfStream != null)
                {
                    var range = new TextRange(_licenseDocument.ContentStart, _licenseDocument.ContentEnd);
                    var licenseString = new System.IO.StreamReader(rtfStream).ReadToEnd();
                    // The first 261 characters of the resource text are dropped before loading, so
                    // the resource must carry at least that many characters ahead of the RTF; a
                    // shorter text throws ArgumentOutOfRangeException.
                    licenseString = licenseString.Substring(261);
                    // The trimmed text is re-encoded as UTF-8 so TextRange.Load can read it as RTF
                    // from a stream.
                    using (var memStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(licenseString)))
                    {
                        range.Load(memStream, DataFormats.Rtf);
                    }

                    rtfStream.Close();
                }
            }

            // Set through the property setters, so the version check starts ticked and the
            // light-user license file starts marked valid, each raising its change notification.
            IsCheckLatestVersionChecked = true;
	        IsLightUserLicenseFileValid = true;
        }

        #region Properties
        public FlowDocument LicenseDocument
        {
            get
            {
                return _licenseDocument;
            }

            set
            {
                if (_licenseDocument != value)
                {
                    _licenseDocument = value;
                    OnPropertyChanged("LicenseDocument");
                }
            }
        }
        public ICommand CancelCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand NextCommand { get; private set; }
        public ICommand DownlaodAndInstallNewerVersionCommand { get; private set; }
        public ICommand ContinueInstallationCommand { get; private set; }
        public ICommand CloseNewerVersionPopupCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }
        public string WelcomeHeaderText
        {
            get
            {
                return "Welcome to Fabrikam " + this.Model.InstallationPlanByLicense + " Setup"; ;
            }
        }

        public string DescriptionText
        {
            get
            {
                return "This setup will guide you step by step on how to install Fabrikam" + Environment.NewLine + this.Model.InstallationPlanByLicense + " on your computer.";
            }
        }

        public bool IsNextButtonEnabled
        {
            get
            {
                return _isNextButtonEnabled;
            }

            set
            {
                // The assigned value is ignored and the flag is recomputed from the checkboxes.
                // For the "Light" plan both the marketing-email and the license boxes must be
                // ticked; for any other plan only the license box counts. For example, Light with
                // the license ticked and the email unticked gives false.
                _isNextButtonEnabled = false;
                if (this.Model.InstallationPlanByLicense == "Light")
                {
                    if (IsAllowSendEmailChecked && IsLicenseChecked)
                    {
                        _isNextButtonEnabled = true;
                    }
                }
                else
                {
                    if (IsLicenseChecked)
                    {
                        _isNextButtonEnabled = true;
                    }
                }

                OnPropertyChanged("IsNextButtonEnabled");
            }

        }

        public bool IsAllowSendEmailChecked
        {
            get
            {
                return _isAllowSendEmailChecked;
            }

            set
            {
                // The choice is copied to the model before the flag changes, and then Next is
                // re-evaluated; the value passed to IsNextButtonEnabled only triggers the
                // recomputation.
                this.Model.IsMarketingEmail = value;
                _isAllowSendEmailChecked = value;
                OnPropertyChanged("IsAllowSendEmailChecked");
                IsNextButtonEnabled = value;
            }
        }

        public bool IsLicenseChecked
        {
            get
            {
                return _isLicenseChecked;
            }

            set
            {
                _isLicenseChecked = value;
                OnPropertyChanged("IsLicenseChecked");
                // Re-evaluates Next; the passed value does not decide the result.
                IsNextButtonEnabled = value;
            }
        }

        public bool IsCheckLatestVersionChecked
        {
            get
            {
                return _isCheckLatestVersionChecked;
            }

            set
            {
                _isCheckLatestVersionChecked = value;
                OnPropertyChanged("IsCheckLatestVersionChecked");
            }
        }

        public bool IsNewerVersionPopupOpen
        {
            get
            {
                return _isNewerVersionPopupOpen;
            }

            set
            {
                _isNewerVersionPopupOpen = value;
                OnPropertyChanged("IsNewerVersionPopupOpen");
            }
        }
        public string NewerVersionPopupDescriptionText
        {
            get
            {
                return "Would you like to download the latest version and install it or continue with the current setup installation ?";
            }
        }

        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }

            set
            {
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        public bool IsDowngradePopupOpen
        {
            get
            {
                return _isDowngradePopupOpen;
            }

            set
            {
                _isDowngradePopupOpen = value;
                OnPropertyChanged("IsDowngradePopupOpen");
            }
        }

        public bool IsLightUserLicenseFileValid
        {
            get
            {
                return _isLightUserLicenseFileValid;
            }

            set
            {
                _isLightUserLicenseFileValid = value;
                OnPropertyChanged("IsLightUserLicenseFileValid");
            }
        }

        public InstallationSession InstallerSessionMode
        {
            get
            {
                // Treats a license as already present when the active license file has a non-empty
                // key and its status is active, initial, in the expiry grace period or expired.
                // Any other status, or an empty key, gives Initial.
                var licenseInfo = Model.GetActiveLicenseFile();
                if (!string.IsNullOrEmpty(licenseInfo.Key))
                {
                    var license = licenseInfo.Value;
                    if (license.Status == BravaTia.LicenseManager.Enums.LicenseStatus.ACTIVE ||
                        license.Status == BravaTia.LicenseManager.Enums.LicenseStatus.INITIAL ||
                        license.Status == BravaTia.LicenseManager.Enums.LicenseStatus.EXPIRED_GRACE_PERIOD ||
                        license.Status == BravaTia.LicenseManager.Enums.LicenseStatus.EXPIRED)
                        return InstallationSession.InitialActiveLicense;
                }
                return InstallationSession.Initial;
            }
        }
        #endregion

        #endregion

        #region Members

        private void ExecuteNextCommand()
        {
	        // IsBusy rejects a second Next while the first is still running, since the version
	        // check below runs synchronously on this thread.
	        if (IsBusy)
		        return;
	        IsBusy = true;
	        try
	        {
		        // The current cursor is saved so the early-return and normal paths can restore it
		        // after the wait cursor has been shown.
		        StoredCursor = Mouse.OverrideCursor;
		        Mouse.OverrideCursor = Cursors.Wait;
		        // With the version check unticked, the step moves straight to the install
		        // directory without contacting the license consumer.
		        if (!IsCheckLatestVersionChecked)
		        {
			        this.Parent.CurrentStep = (int)WizardStepsEnum.InstallDir;
			        Mouse.OverrideCursor = StoredCursor;
			        IsBusy = false;
			        return;
		        }

		        // strVersion holds the product name and strInstanceId the current culture name
		        // (e.g. "en-US"); both go into the analytics record sent with the request.
		        var strVersion = this.Model.ProductName;
		        var strInstanceId = System.Globalization.CultureInfo.CurrentCulture.Name;

		        var googleAnalyticsInfo = new OnlineLicenseGeneratorConsumer.DataParameters.GoogleAnalyticsInfo(
			        OnlineLicenseGeneratorConsumer.DataParameters.CategoryTypeEnum.InstallerAppBootstrapperRegistration, true,
			        "Next1", "Click", strVersion, strInstanceId);
		        // The request carries the model's version as a string together with the analytics
		        // record.
		        var requestDataContext = new OnlineLicenseGeneratorConsumer.RequestDataContexts.CheckNewerVersionRequestDataContext(
			        this.Model.Version.ToString(), googleAnalyticsInfo);
		        string errorText;
		        var checkNewerVersionResponseDataContext = this.Model.LicenseConsumer.IsServerNewerVersionExist(requestDataContext, out errorText);
		        // An error does not stop the step. It is logged, with the response's error details
		        // appended when a response came back, and the response is still checked below.
		        if (!string.IsNullOrEmpty(errorText))
		        {
			        if (null != checkNewerVersionResponseDataContext)
			        {
				        errorText = errorText + Environment.NewLine +
				                    CreateErrorText(checkNewerVersionResponseDataContext.Errors);
			        }

			        Model.Engine.Log(LogLevel.Standard, "WelcomeViewModel.ExecuteNextCommand: " + errorText);
		        }

		        // A null response is treated like no update, so a failed check still lets the
		        // installation move on to the install-directory step.
		        if (null != checkNewerVersionResponseDataContext)
		        {
			        this.Model.Engine.Log(LogLevel.Standard, string.Format("WelcomeViewModel.ExecuteNextCommand: UpdateExists = {0}",
				        checkNewerVersionResponseDataContext.UpdateExists));
			        if (checkNewerVersionResponseDataContext.UpdateExists)
			        {
				        // When an update exists, the step stays here and the popup decides what
				        // happens: download exits the application, and continue moves on.
				        this.IsNewerVersionPopupOpen = true;
				        Mouse.OverrideCursor = StoredCursor;
				        IsBusy = false;
				        return;

			        }
		        }

		        // The root window's close button is hidden only on this path, not on the earlier
		        // path that skips the check.
		        this.Root.IsCloseButtonVisible = false;
		        this.Parent.CurrentStep = (int)WizardStepsEnum.InstallDir;
		        Mouse.OverrideCursor = StoredCursor;
		        IsBusy = false;
	        }
	        catch (Exception e)
	        {
		        // Any exception is only logged; IsBusy is then cleared below so Next can be tried
		        // again.
		        Model.Engine.Log(LogLevel.Error, string.Format("WelcomeViewModel.ExecuteNextCommand: Error: {0}", e));
	        }
	        IsBusy = false;
        }

        private void ExecuteDownlaodAndInstallNewerVersionCommand()
        {
            var strUrl = @"https://www.fabrikam.example/download/";

            try
            {
                // Process.Start hands the address to the shell's default handler; any failure to
                // start it is swallowed, and the application exits either way.
                System.Diagnostics.Process.Start(strUrl);
            }
            catch { }

            this.Model.Application.Exit();
        }

        private void ExecuteContinueInstallationCommand()
        {
            this.Parent.CurrentStep = (int)WizardStepsEnum.InstallDir;
            IsNewerVersionPopupOpen = false;
        }

        private void ExecuteCloseNewerVersionPopupCommand()
        {
            // Closes the popup without moving, which leaves the user on this step.
            IsNewerVersionPopupOpen = false;
        }

        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            IsOpen = false;
        }

        private static string CreateErrorText(Newtonsoft.Json.Linq.JObject errors)
        {
            // Returns an empty string for a null or empty error object; otherwise it returns a
            // header line followed by one line per key.
            var errorText = string.Empty;
            if (null != errors && errors.Count > 0)
            {
                errorText = "License server response:" + Environment.NewLine;
                foreach (var e in errors)
                {
                    // Known form-field keys get readable labels, "generic" is written without a
                    // label, and any other key is written as "key : value". For example,
                    // {"customerEmail":"invalid"} yields the header and then "Email : invalid".
                    if (e.Key == "customerFirstname")
                    {
                        errorText += string.Format("First Name : {0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    if (e.Key == "customerLastname")
                    {
                        errorText += string.Format("Last Name : {0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    if (e.Key == "companyAccountName")
                    {
                        errorText += string.Format("Organization Name : {0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    if (e.Key == "customerEmail")
                    {
                        errorText += string.Format("Email : {0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    if (e.Key == "customerPhone")
                    {
                        errorText += string.Format("Phone : {0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    if (e.Key == "customerJobTitle")
                    {
                        errorText = errorText + "Your Job Title : " + e.Value + Environment.NewLine;
                        continue;
                    }

                    if (e.Key == "companyAccountBusinessType")
                    {
                        errorText += string.Format("Type of Business : {0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    if (e.Key == "generic")
                    {
                        errorText += string.Format("{0}{1}", e.Value, Environment.NewLine);
                        continue;
                    }

                    errorText += string.Format("{0} : {1}{2}", e.Key, e.Value, Environment.NewLine);
                }
            }


            return errorText;
        }
        #endregion
    }
}
