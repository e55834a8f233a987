/*
 * Runs the registration step of an installer wizard, where the user either activates online with
 * contact details or picks a local license file. In offline mode, Next copies the chosen file into
 * the install folder's License directory. In online mode, Next sends the contact details to the
 * license service, and the reply decides what follows: the license is downloaded at once, a
 * background polling task waits for email confirmation, or the wizard moves to the redeemed or
 * error step. Both success paths restart a Windows service and move the wizard to the ThankYou
 * step. Shared state lives on Model and in sibling step view models found through
 * Parent.StepViewModels. The polling task is owned through a cancellation source, and
 * StopEmailValidationTask is called before StartEmailValidationTask replaces it.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using OnlineLicenseGeneratorConsumer.ResponseDataContexts;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.Enums;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.LicenseManagement;
using Server.Installer.Bootstrapper.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Server.Installer.Bootstrapper.ViewModels
{
    /// <summary>
    /// Bindable properties raise change notifications through OnPropertyChanged. The contact fields
    /// are stored on Model rather than in this class, so other code reading Model sees the same
    /// values.
    /// </summary>
    public class RegistrationViewModel : WizardStepViewModel
    {
        /// <summary>
        /// The online and offline choices are separate flags, and nothing here clears one when the
        /// other is set. CanPerformNextCommand tests the online flag first, while
        /// ExecuteNextCommand tests the offline flag first.
        /// </summary>
        private bool _isOnlineLicenseSelected;

        private bool _isOfflineLicenseSelected;

        /// <summary>
        /// Only SelectLicenseFile sets this, after reading the chosen file's status. It gates Next
        /// in offline mode.
        /// </summary>
        private bool _isUserLicenseFileValid;

        private bool _isInvalidLicensePopupOpen;
        private bool _isLedPopupOpen;

        private string _licGenStatusText;

        private SolidColorBrush _licGenStatusColor;

        /// <summary>
        /// Product code placed in ProductInfo for each customer request. The plan name paired with
        /// it comes from Model.InstallationPlan.
        /// </summary>
        private const string Product = "LM_SERVER";

        /// <summary>
        /// Passed unchanged as the flag argument of the analytics info attached to the customer
        /// request.
        /// </summary>
        private const bool GaPixel = true;

        /// <summary>
        /// The polling task created by StartEmailValidationTask. StopEmailValidationTask waits on
        /// it after cancelling.
        /// </summary>
        private Task _emailValidationTask;

        /// <summary>
        /// Full path of the file picked in the dialog. It is kept even when the file is judged
        /// invalid, so ExecuteNextCommand also checks IsUserLicenseFileValid before copying.
        /// </summary>
        private string _selectedLicenseFile;

        /// <summary>
        /// StopEmailValidationTask disposes this source and sets it to null. The token is held in
        /// its own field so that ValidationTask reads it without going through the source.
        /// </summary>
        private CancellationTokenSource _activationTaskCancellationTokenSource;

        private CancellationToken _activationTaskCancellationToken;

        private System.Windows.Media.Color _ledColor;

        /// <summary>
        /// Mirrors the last result CanPerformNextCommand produced for an online or offline choice,
        /// so the view can bind to it.
        /// </summary>
        private bool _isNextButtonEnabled;

        private bool _isOpen;

        /// <summary>
        /// Wires each command to a private handler. Only Next has a real can-execute check. Online
        /// mode starts selected, with no valid file yet.
        /// </summary>
        public RegistrationViewModel(RootViewModelBase root)
            : base(root)
        {
            this.ClosePopupCommand = (ICommand)new RelayCommand((Action<object>)(param => this.ExecuteClosePopup()), (Predicate<object>)(param => true));
            this.CancelCommand = (ICommand)new RelayCommand((Action<object>)(param => this.ExecuteOpenPopup()));
            // Exit calls straight into Model.Application.Exit with no confirmation here, whereas
            // CancelCommand only opens the confirmation popup through IsOpen.
            this.ExitCommand = (ICommand)new RelayCommand((Action<object>)(param => this.Model.Application.Exit()));
            this.NextCommand = (ICommand)new RelayCommand((Action<object>)(param => this.ExecuteNextCommand()), new Predicate<object>(this.CanPerformNextCommand));
            this.SelectFileCommand = (ICommand)new RelayCommand((Action<object>)(param => this.SelectLicenseFile()));
            this.InvalidLicensePopupCloseCommand = (ICommand)new RelayCommand((Action<object>)(param => this.CloseInvalidLicensePopup()));
            this.LedPopupCloseCommand = (ICommand)new RelayCommand((Action<object>)(param => this.CLoseLedPopup()));

            this.IsOnlineLicenseSelected = true;
            this.IsUserLicenseFileValid = false;
        }
        /// <summary>
        /// Acts as Next's can-execute predicate. Besides returning the answer, it stores it in
        /// IsNextButtonEnabled, so each evaluation also raises a property change. Online mode
        /// defers to Model.IsValidOnlineMode, and offline mode needs a file that passed
        /// SelectLicenseFile. With neither flag set, Next is disabled and IsNextButtonEnabled keeps
        /// its previous value.
        /// </summary>
        private bool CanPerformNextCommand(object obj)
        {
            if (IsOnlineLicenseSelected)
            {
                var result = Model.IsValidOnlineMode();
                IsNextButtonEnabled = result;
                return result;
            }
            else if (IsOfflineLicenseSelected)
            {
                var result = IsUserLicenseFileValid;
                IsNextButtonEnabled = result;
                return result;
            }
            return false;
        }
        public ICommand CancelCommand { get; private set; }

        public ICommand ExitCommand { get; private set; }

        public ICommand NextCommand { get; private set; }

        public ICommand SelectFileCommand { get; private set; }

        public ICommand InvalidLicensePopupCloseCommand { get; private set; }
        public ICommand LedPopupCloseCommand { get; private set; }

        public ICommand ClosePopupCommand { get; private set; }

        public bool IsNextButtonEnabled
        {
            get => _isNextButtonEnabled;
            set
            {
                _isNextButtonEnabled = value;
                OnPropertyChanged(nameof(IsNextButtonEnabled));
            }
        }

        /// <summary>
        /// Opened by SelectLicenseFile when a file is rejected. It is closed by a later accepted
        /// file or by InvalidLicensePopupCloseCommand.
        /// </summary>
        public bool IsInvalidLicensePopupOpen
        {
            get => _isInvalidLicensePopupOpen;
            set
            {
                _isInvalidLicensePopupOpen = value;
                OnPropertyChanged(nameof(IsInvalidLicensePopupOpen));
            }
        }

        /// <summary>
        /// Closed by LedPopupCloseCommand; nothing in this class opens it.
        /// </summary>
        public bool IsLedPopupOpen
        {
            get => _isLedPopupOpen;
            set
            {
                _isLedPopupOpen = value;
                OnPropertyChanged(nameof(IsLedPopupOpen));
            }
        }

        /// <summary>
        /// The contact properties read and write Model directly, so their values are what
        /// UpdateRelatedProperties copies and what the customer request sends.
        /// </summary>
        public string CompanyName
        {
            get
            {
                return this.Model.CompanyName;
            }
            set
            {
                this.Model.CompanyName = value;
                OnPropertyChanged(nameof(CompanyName));
            }
        }

        public string PhoneNumber
        {
            get
            {
                return this.Model.PhoneNumber;
            }
            set
            {
                this.Model.PhoneNumber = value;
                OnPropertyChanged(nameof(PhoneNumber));
            }
        }

        public string FirstName
        {
            get
            {
                return this.Model.FirstName;
            }
            set
            {
                this.Model.FirstName = value;
                OnPropertyChanged(nameof(FirstName));
            }
        }

        public string LastName
        {
            get
            {
                return this.Model.LastName;
            }
            set
            {
                this.Model.LastName = value;
                OnPropertyChanged(nameof(LastName));
            }
        }

        public string Email
        {
            get
            {
                return this.Model.Email;
            }
            set
            {
                this.Model.Email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        /// <summary>
        /// Fixed text that does not follow LedColor or LicGenStatusText.
        /// </summary>
        public string LedTooltipText
        {
            get
            {
                return "BravaTia license server is online";
            }
        }

        public bool IsOnlineLicenseSelected
        {
            get => _isOnlineLicenseSelected;
            set
            {
                _isOnlineLicenseSelected = value;
                OnPropertyChanged(nameof(IsOnlineLicenseSelected));
            }
        }

        public bool IsOfflineLicenseSelected
        {
            get => _isOfflineLicenseSelected;
            set
            {
                _isOfflineLicenseSelected = value;
                OnPropertyChanged(nameof(IsOfflineLicenseSelected));
            }
        }

        public bool IsUserLicenseFileValid
        {
            get => _isUserLicenseFileValid;
            set
            {
                _isUserLicenseFileValid = value;
                OnPropertyChanged(nameof(IsUserLicenseFileValid));
            }
        }

        public string LicGenStatusText
        {
            get => _licGenStatusText;
            set
            {
                _licGenStatusText = value;
                OnPropertyChanged(nameof(LicGenStatusText));
            }
        }

        public SolidColorBrush LicGenStatusForeground
        {
            get => _licGenStatusColor;
            set
            {
                _licGenStatusColor = value;
                OnPropertyChanged(nameof(LicGenStatusForeground));
            }
        }

        public System.Windows.Media.Color LedColor
        {
            get => _ledColor;
            set
            {
                _ledColor = value;
                OnPropertyChanged(nameof(LedColor));
            }
        }

        /// <summary>
        /// Backs the cancel confirmation popup: CancelCommand sets it and ClosePopupCommand clears
        /// it.
        /// </summary>
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                _isOpen = value;
                OnPropertyChanged(nameof(IsOpen));
            }
        }

        /// <summary>
        /// Lets the user pick a .lic file, reads its status through LicenseFilesManager with no
        /// customer id, and decides validity from Model.InstallationPlan. Cancelling the dialog
        /// changes nothing, so the previous selection and validity stay as they were.
        /// </summary>
        private void SelectLicenseFile()
        {
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                DefaultExt = ".lic",
                Filter = "License Files (.lic)|*.lic"
            };

            // ShowDialog returns a nullable bool, and comparing with true treats both null and
            // false as a cancel.
            if (dlg.ShowDialog() == true)
            {
                // The path is stored before validation, so a rejected file still replaces the
                // previous path.
                _selectedLicenseFile = dlg.FileName;
                LicenseManagement.LicenseFilesManager licenseFilesManager = new LicenseManagement.LicenseFilesManager(dlg.FileName, BravaTia.LicenseManager.LicenseFilesManager.NoneCustomerId);
                LicenseManagement.LicenseInfo licenseInfo = licenseFilesManager.GetLicenseInfo();
                // Light and Trial accept the same four statuses, Expired included. For example,
                // plan Light with status Expired counts as valid and closes the popup. Any plan
                // other than these two falls through to the invalid branch, whatever the status.
                if (Model.InstallationPlan == "Light")
                {
                    if ((licenseInfo.Status == LicenseStatus.Valid) ||
                        (licenseInfo.Status == LicenseStatus.ExpiresOnFirstUse) ||
                        (licenseInfo.Status == LicenseStatus.Expiring) ||
                        (licenseInfo.Status == LicenseStatus.Expired))
                    {
                        IsUserLicenseFileValid = true;
                        IsInvalidLicensePopupOpen = false;
                        return;
                    }
                }
                else if (Model.InstallationPlan == "Trial")
                {
                    if ((licenseInfo.Status == LicenseStatus.Valid) ||
                        (licenseInfo.Status == LicenseStatus.ExpiresOnFirstUse) ||
                        (licenseInfo.Status == LicenseStatus.Expiring) ||
                        (licenseInfo.Status == LicenseStatus.Expired))
                    {
                        IsUserLicenseFileValid = true;
                        IsInvalidLicensePopupOpen = false;
                        return;
                    }
                }

                // Reached for any other status or plan. The flag drops, which disables Next in
                // offline mode, and the invalid-license popup opens.
                IsUserLicenseFileValid = false;
                IsInvalidLicensePopupOpen = true;
            }
        }

        /// <summary>
        /// Runs when Next is pressed. IsBusy blocks re-entry while a request is under way. The wait
        /// cursor is stored and restored on every exit path, including the catch. Any exception is
        /// logged and leaves the wizard on this step.
        /// </summary>
        private void ExecuteNextCommand()
        {
            try
            {
                if (this.IsBusy)
                {
                    return;
                }

                this.IsBusy = true;
                // The cursor saved here is the one every branch below puts back.
                this.StoredCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                // If the file is invalid or none was chosen, this branch only restores the cursor,
                // and the wizard stays on this step.
                if (this.IsOfflineLicenseSelected)
                {
                    if (this.IsUserLicenseFileValid && !string.IsNullOrEmpty(this._selectedLicenseFile))
                    {
                        // For example, install directory C:\App and selected file D:\keys\a.lic
                        // give the destination C:\App\License\a.lic. The License folder is not
                        // created here; if it is missing, File.Copy throws and the catch logs it.
                        string destinationFolder = System.IO.Path.Combine(this.Model.InstallDirectory, @"License");
                        string sourceFile = System.IO.Path.GetFileName(this._selectedLicenseFile);
                        string sourcePath = this._selectedLicenseFile;
                        string destinationPath = System.IO.Path.Combine(destinationFolder, sourceFile);

                        // File.Copy onto the same path throws, so a file already sitting in the
                        // License folder is left as it is. Otherwise the copy overwrites any file
                        // of the same name.
                        if (!Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(destinationPath)))
                        {
                            File.Copy(this._selectedLicenseFile, destinationPath, true);
                        }

                        // The service is restarted only after the file is in place and before the
                        // wizard moves on. If the restart throws, the step does not change.
                        ServiceUtility.RestartService("SeltaNo");
                        Root.IsCloseButtonVisible = true;

                        this.Parent.CurrentStep = (int)WizardStepsEnum.ThankYou;
                    }

                    Mouse.OverrideCursor = this.StoredCursor;
                    this.IsBusy = false;

                }
                else if (this.IsOnlineLicenseSelected)
                {
                    // Copies the contact fields to the fallback steps first, so whichever of them
                    // is shown next already holds them.
                    this.UpdateRelatedProperties();

                    //Online generator is offline, go to offline activation step
                    if (!this.Model.IsLicGenOnline)
                    {
                        this.ActivateOfflineActivationStep();
                        Mouse.OverrideCursor = this.StoredCursor;
                        this.IsBusy = false;
                        return;
                    }

                    // Any plan other than Light is requested as Trial.
                    string Plan = string.Empty;
                    if (Model.InstallationPlan == "Light")
                    {
                        Plan = "Light";
                    }
                    else
                    {
                        Plan = "Trial";
                    }

                    ProductInfo productInfo = new ProductInfo(RegistrationViewModel.Product, Plan);
                    string productName = this.Model.ProductName;
                    string currentCultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
                    // Records an "Activation Click Next" click event with the product name from
                    // Model and the current culture name, for example en-US.
                    GoogleAnalyticsInfo googleAnalyticsInfo = new GoogleAnalyticsInfo(CategoryTypeEnum.GA_Pixel, GaPixel, "Activation Click Next", "Click", productName, currentCultureName);
                    // The customer request bundles the contact details, Model.IsMarketingEmail,
                    // the product and plan, and the analytics info.
                    CustomerRequestDataContext customerRequestDataContext = new CustomerRequestDataContext(new CustomerInfo(this.FirstName, this.LastName, this.Email, this.PhoneNumber, this.CompanyName, this.Model.IsMarketingEmail), productInfo, googleAnalyticsInfo);
                    string errorMessage;
                    // A null or empty errorMessage is the only success signal tested. On success
                    // the response may still be a type without a download path.
                    CustomerLicGenResponseDataContext customerLicGenResponseDataContext =
                        this.Model.LicenseConsumer.SendCustomerData(customerRequestDataContext, out errorMessage);
                    if (string.IsNullOrEmpty(errorMessage))
                    {
                        // The download path exists only on the license response subtype. Any other
                        // response type is handled like a missing path and goes to email
                        // validation.
                        LicenseLicGenResponseDataContext licenseLicGenResponseDataContext = customerLicGenResponseDataContext as LicenseLicGenResponseDataContext;
                        string downloadPath = (licenseLicGenResponseDataContext != null) ? licenseLicGenResponseDataContext.DownloadPath : null;
                        // With a path, the license is downloaded now. Without one, the code waits
                        // for email confirmation through the polling task.
                        if (!string.IsNullOrEmpty(downloadPath))
                        {
                            // The file is saved under InstallDirectory\License. The Uri
                            // constructor throws on a malformed path, which lands in the catch.
                            DownloadLicenseFileRequestDataContext downloadLicenseFileRequestDataContext = new DownloadLicenseFileRequestDataContext(new DownloadLicenseFileInfo(new Uri(downloadPath), new DirectoryInfo(System.IO.Path.Combine(Model.InstallDirectory, "License"))));
                            Model.LicenseConsumer.DownloadLicenseFile(downloadLicenseFileRequestDataContext, out errorMessage);
                            // A download failure shows the activation error step, and the service
                            // is not restarted.
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                this.Model.Engine.Log(LogLevel.Error, "RegistrationViewModel.ExecuteNextCommand: failed to download and save license file. Error: " + errorMessage);

                                // The close button is hidden on each error and validation path and
                                // shown only on the success paths.
                                Root.IsCloseButtonVisible = false;

                                ActivateActivationErrorStep();
                                Mouse.OverrideCursor = this.StoredCursor;
                                this.IsBusy = false;
                                return;
                            }

                            //Restart service
                            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: restarting BravaTia Server service.");
                            ServiceUtility.RestartService("SeltaNo");
                            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: BravaTia Server service restarted.");

                            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: activating Broker page.");
                            // Success mirrors the offline branch: the close button is shown, then
                            // the wizard moves to ThankYou.
                            Root.IsCloseButtonVisible = true;

                            this.Parent.CurrentStep = (int)WizardStepsEnum.ThankYou;
                            Mouse.OverrideCursor = this.StoredCursor;
                            this.IsBusy = false;
                            return;
                        }
                        else
                        {
                            // Stopping first cancels any earlier polling task before a new one
                            // starts. The stop can block this thread for up to 20 seconds while it
                            // waits.
                            StopEmailValidationTask();
                            StartEmailValidationTask();

                            Root.IsCloseButtonVisible = false;

                            // The Validation step is shown while ValidationTask polls. That task,
                            // not this method, later moves the wizard to ThankYou.
                            this.Parent.CurrentStep = (int)WizardStepsEnum.Validation;
                            Mouse.OverrideCursor = this.StoredCursor;
                            this.IsBusy = false;
                            return;
                        }
                    }
                    else
                    {
                        // Server field errors are appended under the transport message. For
                        // example, message "Bad request" with errors {customerEmail: "taken"}
                        // becomes "Bad request", a newline, "License server response:", a newline,
                        // then "Email : taken".
                        if (customerLicGenResponseDataContext != null)
                        {
                            errorMessage = $"{errorMessage}{Environment.NewLine}{CreateErrorText(customerLicGenResponseDataContext.Errors)}";
                        }

                        // This is logged at Standard level, while the download failure above uses
                        // Error.
                        this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ExecuteNextCommand: " + errorMessage);

                        // The redeemed step is chosen by a case-sensitive search for "redeem"
                        // anywhere in the combined text, so the match can come from the message or
                        // from a server field error. Every other error goes to the activation
                        // error step.
                        if (errorMessage.Contains("redeem"))
                        {
                            Root.IsCloseButtonVisible = false;

                            ActivateLicenseRedeemedStep();
                            Mouse.OverrideCursor = this.StoredCursor;
                            this.IsBusy = false;
                            
                        }
                        else
                        {
                            Root.IsCloseButtonVisible = false;

                            ActivateActivationErrorStep();
                            Mouse.OverrideCursor = this.StoredCursor;
                            this.IsBusy = false;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(LogLevel.Error, $"RegistrationViewModel.ExecuteNextCommand: {ex}");
                Mouse.OverrideCursor = this.StoredCursor;
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Pushes the current contact details into the first view model of each of four related
        /// step types in Parent.StepViewModels, skipping any type that is absent. The online
        /// activation step receives only the email. These are one-time assignments, so later edits
        /// here reach those steps only when this runs again.
        /// </summary>
        private void UpdateRelatedProperties()
        {
            ViewModelBase offlineActivationViewModel = Parent.StepViewModels.FirstOrDefault<ViewModelBase>((Func<ViewModelBase, bool>)(vm => vm is OfflineActivationViewModel));
            if (offlineActivationViewModel != null)
            {
                OfflineActivationViewModel offlineActivation = offlineActivationViewModel as OfflineActivationViewModel;
                if (offlineActivation != null)
                {
                    offlineActivation.CompanyNameText = this.CompanyName;
                    offlineActivation.FirstNameText = this.FirstName;
                    offlineActivation.LastNameText = this.LastName;
                    offlineActivation.EmailText = this.Email;
                    offlineActivation.PhoneNumberText = this.PhoneNumber;
                }
            }
            ViewModelBase vMOnlineActivation = Parent.StepViewModels.FirstOrDefault<ViewModelBase>((Func<ViewModelBase, bool>)(vm => vm is OnlineActivationViewModel));
            if (vMOnlineActivation != null)
            {
                OnlineActivationViewModel onlineActivation = vMOnlineActivation as OnlineActivationViewModel;
                if (onlineActivation != null)
                {
                    onlineActivation.EmailText = this.Email;
                }
            }
            ViewModelBase vMOnlineValidatePageModel = Parent.StepViewModels.FirstOrDefault<ViewModelBase>((Func<ViewModelBase, bool>)(vm => vm is ActivationErrorViewModel));
            if (vMOnlineValidatePageModel != null)
            {
                ActivationErrorViewModel activationError = vMOnlineValidatePageModel as ActivationErrorViewModel;
                if (activationError != null)
                {
                    activationError.CompanyNameText = this.CompanyName;
                    activationError.FirstNameText = this.FirstName;
                    activationError.LastNameText = this.LastName;
                    activationError.EmailText = this.Email;
                    activationError.PhoneNumberText = this.PhoneNumber;
                }
            }
            ViewModelBase vMLicenseRedeemedPageModel = Parent.StepViewModels.FirstOrDefault<ViewModelBase>((Func<ViewModelBase, bool>)(vm => vm is LicenseRedeemedViewModel));
            if (vMLicenseRedeemedPageModel != null)
            {
                LicenseRedeemedViewModel licenseRedeemed = vMLicenseRedeemedPageModel as LicenseRedeemedViewModel;
                if (licenseRedeemed != null)
                {
                    licenseRedeemed.CompanyNameText = this.CompanyName;
                    licenseRedeemed.FirstNameText = this.FirstName;
                    licenseRedeemed.LastNameText = this.LastName;
                    licenseRedeemed.EmailText = this.Email;
                    licenseRedeemed.PhoneNumberText = this.PhoneNumber;
                }
            }
        }
        /// <summary>
        /// Turns the server's error object into readable lines. Known field keys get a label, the
        /// "generic" key is added as bare text, and any other key is shown as "key : value". Null
        /// or empty input gives an empty string with no header. Each entry ends with a newline, and
        /// entries follow the object's order.
        /// </summary>
        private static string CreateErrorText(JObject errors)
        {
            string errorMessage = string.Empty;
            if (errors != null && errors.Count > 0)
            {
                errorMessage = "License server response:" + Environment.NewLine;
                foreach (KeyValuePair<string, JToken> error in errors)
                {
                    // For example, {customerFirstname: "required", generic: "Try later"} yields
                    // "License server response:", "First Name : required" and "Try later", each on
                    // its own line. Values are rendered in JToken's string form, which for a
                    // string value is the bare text.
                    if (error.Key == "customerFirstname")
                    {
                        errorMessage += $"First Name : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerLastname")
                    {
                        errorMessage += $"Last Name : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "companyAccountName")
                    {
                        errorMessage += $"Organization Name : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerEmail")
                    {
                        errorMessage += $"Email : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerPhone")
                    {
                        errorMessage += $"Phone : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "customerJobTitle")
                    {
                        errorMessage += $"Your Job Title : {error.Value}{Environment.NewLine}";
                    }
                    else if (error.Key == "companyAccountBusinessType")
                    {
                        errorMessage += $"Type of Business : {error.Value}{Environment.NewLine}";
                    }
                    else
                    {
                        var key = error.Key;
                        switch (key)
                        {
                            // The generic entry carries no field name, so only its value is added.
                            case "generic":
                                errorMessage += error.Value;
                                errorMessage += Environment.NewLine;
                                break;
                            default:
                                errorMessage += $"{error.Key} : {error.Value}{Environment.NewLine}";
                                break;
                        }
                    }
                }
            }

            return errorMessage;
        }

        private void OpenInvalidLicensePopup()
        {
            this.IsInvalidLicensePopupOpen = true;
        }

        private void CloseInvalidLicensePopup()
        {
            this.IsInvalidLicensePopupOpen = false;
        }
        private void CLoseLedPopup()
        {
            IsLedPopupOpen = false;
        }

        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Creates a fresh cancellation source and starts ValidationTask on the thread pool through
        /// Task.Factory.StartNew with its token. It does not stop an earlier task itself;
        /// ExecuteNextCommand calls StopEmailValidationTask first. The started line is logged even
        /// after the catch has run.
        /// </summary>
        public void StartEmailValidationTask()
        {
            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.StartEmailValidationTask: starting email validation task.");

            try
            {
                this._activationTaskCancellationTokenSource = new CancellationTokenSource();
                // The token field is set before StartNew, so the new task reads this source's
                // token.
                this._activationTaskCancellationToken = this._activationTaskCancellationTokenSource.Token;
                this._emailValidationTask = Task.Factory.StartNew(() => ValidationTask(), this._activationTaskCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(LogLevel.Error, $"RegistrationViewModel.StartEmailValidationTask: Error: {ex}");
            }

            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.StartEmailValidationTask: email validation task started.");
        }

        /// <summary>
        /// Signals cancellation, then blocks for up to 20000 ms while ValidationTask notices. The
        /// task checks the token every 500 ms during its wait, but not inside a network call or the
        /// service restart. The source is disposed and cleared whether or not the wait finished.
        /// With no task or no source, it does nothing.
        /// </summary>
        public void StopEmailValidationTask()
        {
            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.StopEmailValidationTask: stopping email validation task.");

            try
            {
                if (this._emailValidationTask != null && this._activationTaskCancellationTokenSource != null)
                {
                    this._activationTaskCancellationTokenSource.Cancel();
                    // Wait's timeout result is discarded, so a task still running after 20 seconds
                    // is not waited on further.
                    _ = this._emailValidationTask.Wait(20000);
                    this._activationTaskCancellationTokenSource.Dispose();
                    this._activationTaskCancellationTokenSource = null;
                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.StopEmailValidationTask: stop request sent.");

                }
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(LogLevel.Error, $"RegistrationViewModel.StopEmailValidationTask: Error: {ex}");
            }
        }


        /// <summary>
        /// Switches the wizard to the offline activation step. It then sets that step's status to
        /// "offline" with its popup open, using RGB 255,167,10 for both the text brush and the LED.
        /// If no such view model exists, only the step changes.
        /// </summary>
        private void ActivateOfflineActivationStep()
        {
            Parent.CurrentStep = (int)WizardStepsEnum.OfflineActivation;

            ViewModelBase offlineActivation = Parent.StepViewModels.FirstOrDefault(vm => vm is OfflineActivationViewModel);
            if (offlineActivation != null)
            {
                (offlineActivation as OfflineActivationViewModel).IsLedPopupOpen = true;
                (offlineActivation as OfflineActivationViewModel).LicGenStatusText = "offline";
                (offlineActivation as OfflineActivationViewModel).LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(255, 167, 10));
                (offlineActivation as OfflineActivationViewModel).LedColor = System.Windows.Media.Color.FromRgb(255, 167, 10);
            }
        }

        /// <summary>
        /// Switches to the redeemed step. That step's status reads "online" with its popup open,
        /// and both the text brush and the LED use RGB 0,200,83.
        /// </summary>
        private void ActivateLicenseRedeemedStep()
        {
            Parent.CurrentStep = (int)WizardStepsEnum.LicenceRedeemed;

            ViewModelBase licenseRedeemedViewModel = Parent.StepViewModels.FirstOrDefault(vm => vm is LicenseRedeemedViewModel);
            if (licenseRedeemedViewModel != null)
            {
                (licenseRedeemedViewModel as LicenseRedeemedViewModel).IsLedPopupOpen = true;
                (licenseRedeemedViewModel as LicenseRedeemedViewModel).LicGenStatusText = "online";
                (licenseRedeemedViewModel as LicenseRedeemedViewModel).LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(0, 200, 83));
                (licenseRedeemedViewModel as LicenseRedeemedViewModel).LedColor = System.Windows.Media.Color.FromRgb(0, 200, 83);
            }

        }

        /// <summary>
        /// PreviousStep is set to Registration so the error page can lead back to this step.
        /// </summary>
        private void ActivateActivationErrorStep()
        {
            // The error step shows "Can't Access" in RGB 255,0,0, with its popup open.
            Parent.CurrentStep = (int)WizardStepsEnum.ActivationError;

            ViewModelBase onlineValidatePageModel = Parent.StepViewModels.FirstOrDefault(vm => vm is ActivationErrorViewModel);
            if (onlineValidatePageModel != null)
            {
                (onlineValidatePageModel as ActivationErrorViewModel).IsLedPopupOpen = true;
                (onlineValidatePageModel as ActivationErrorViewModel).LicGenStatusText = "Can't Access";
                (onlineValidatePageModel as ActivationErrorViewModel).LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                (onlineValidatePageModel as ActivationErrorViewModel).LedColor = System.Windows.Media.Color.FromRgb(255, 0, 0);
                (onlineValidatePageModel as ActivationErrorViewModel).PreviousStep = WizardStepsEnum.Registration;
            }
        }

        /// <summary>
        /// Background loop that polls the license service until a license is downloaded or the task
        /// is cancelled. Each round waits 5 seconds in ten 500 ms steps, then sends an email
        /// validation request for the plan. Any error from the request or the download is logged
        /// and the loop goes round again, so retries continue every 5 seconds plus request time
        /// with no limit. On success it restarts the service and switches to ThankYou on the
        /// dispatcher thread. An exception ends the task after logging, leaving the wizard on the
        /// Validation step.
        /// </summary>
        private void ValidationTask()
        {
            string errorMessage = null;
            try
            {
                this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: is running.");

                // Same mapping as ExecuteNextCommand: any plan other than Light is sent as Trial.
                string plan = string.Empty;
                if (Model.InstallationPlan == "Light")
                {
                    plan = "Light";
                }
                else
                {
                    plan = "Trial";
                }

                while (true)
                {
                    // For example, a cancel 1.2 s into the wait is seen at the 1.5 s check.
                    for (int i = 0; i < 10; ++i)
                    {
                        Task.Delay(500).Wait();

                        if (this._activationTaskCancellationToken.IsCancellationRequested)
                        {
                            this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: recieved cancellation request.");
                            return;
                        }
                    }

                    // Cancellation is re-checked after the wait, after a successful request, after
                    // the download and after the restart. A stop therefore cuts the sequence off
                    // at the next of those points.
                    if (this._activationTaskCancellationToken.IsCancellationRequested)
                    {
                        this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: recieved cancellation request.");
                        break;
                    }

                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: sending email validation request.");

                    // The request carries only the plan name.
                    EmailValidationRequestDataContext emailValidationRequestDataContext = new EmailValidationRequestDataContext(plan);
                    LicenseLicGenResponseDataContext emailValidationResponseDataContext =
                        this.Model.LicenseConsumer.SendEmailValidationData(emailValidationRequestDataContext, out errorMessage);
                    // Server field errors are appended when a response came back, and the round
                    // repeats after the next 5-second wait.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        if (emailValidationResponseDataContext != null)
                        {
                            errorMessage += Environment.NewLine;
                            errorMessage += CreateErrorText(emailValidationResponseDataContext.Errors);
                        }

                        this.Model.Engine.Log(LogLevel.Error, "RegistrationViewModel.ValidationTask: email validation response error: " + errorMessage);

                        continue;
                    }

                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: sending email validation request.");

                    if (this._activationTaskCancellationToken.IsCancellationRequested)
                    {
                        this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: recieved calcellation request.");
                        break;
                    }

                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: downloadig license file. Downlaod url: " + emailValidationResponseDataContext?.DownloadPath);

                    // Saves into InstallDirectory\License, like the direct path in
                    // ExecuteNextCommand. A malformed download path makes the Uri constructor
                    // throw, which ends the task through the catch.
                    DownloadLicenseFileRequestDataContext downloadLicenseFileRequestDataContext = new DownloadLicenseFileRequestDataContext(new DownloadLicenseFileInfo(new Uri(emailValidationResponseDataContext.DownloadPath), new DirectoryInfo(System.IO.Path.Combine(Model.InstallDirectory, "License"))));
                    Model.LicenseConsumer.DownloadLicenseFile(downloadLicenseFileRequestDataContext, out errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        this.Model.Engine.Log(LogLevel.Error, "RegistrationViewModel.ValidationTask: failed to download and save license file. Error: " + errorMessage);

                        continue;
                    }

                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: license file successfully downloaded");

                    if (this._activationTaskCancellationToken.IsCancellationRequested)
                    {
                        this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: recieved cancellation request.");
                        break;
                    }

                    //Restart service
                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: restarting BravaTia Server service.");
                    ServiceUtility.RestartService("SeltaNo");
                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: BravaTia Server service restarted.");

                    if (this._activationTaskCancellationToken.IsCancellationRequested)
                    {
                        this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: recieved cancellation request.");
                        break;
                    }

                    this.Model.Engine.Log(LogLevel.Standard, "RegistrationViewModel.ValidationTask: activating Broker page.");
                    // Root and Parent are changed through Model.Application.Dispatcher.Invoke, so
                    // the step switch runs on the dispatcher thread rather than this pool thread.
                    // Invoke blocks until the switch has run.
                    this.Model.Application.Dispatcher.Invoke(new System.Action(() =>
                    {
                        Root.IsCloseButtonVisible = true;
                        this.Parent.CurrentStep = (int)WizardStepsEnum.ThankYou;
                    }));

                    // Leaves the loop after one successful activation, and the task then ends.
                    break;
                }
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(LogLevel.Error, $"RegistrationViewModel.ValidationTask: task failed with error: {ex}");
            }
        }

        /// <summary>
        /// Performs the same close-button and ThankYou switch that ValidationTask runs through the
        /// dispatcher.
        /// </summary>
        void HandleActivationApprovedOnUiThread()
        {
            Root.IsCloseButtonVisible = true;
            this.Parent.CurrentStep = (int)WizardStepsEnum.ThankYou;
        }
    }
}
