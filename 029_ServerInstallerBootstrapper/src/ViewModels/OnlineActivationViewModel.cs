/*
 * Runs the online activation step: the user types the activation code received by email, and
 * Finish sends it to the license server through the model's license consumer. On success it
 * downloads the license file into the install directory, asks ServiceUtility to restart a named
 * service and moves to the completion step. On failure it branches three ways: a wrong code opens
 * an activation code popup, other errors the server reports show a short-lived error popup, and a
 * failure with no response or a failed download switches to the activation error step. The
 * registration step's email validation task is stopped while the server call runs and restarted on
 * the popup paths. The long handlers share an IsBusy guard and a stored cursor, which they restore
 * on every path they return by.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Newtonsoft.Json.Linq;
using OnlineLicenseGeneratorConsumer;
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using OnlineLicenseGeneratorConsumer.ResponseDataContexts;
using Server.Installer.Bootstrapper.Utilities;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class OnlineActivationViewModel : WizardStepViewModel
    {
        #region Ctors

        public OnlineActivationViewModel(RootViewModelBase root)
            : base(root)
        {
            CancelCommand = new RelayCommand(param => ExecuteOpenPopup());
            ExitCommand = new RelayCommand(param => Model.Application.Exit());
            ClosePopupCommand = new RelayCommand(param => ExecuteClosePopup());
            BackCommand = new RelayCommand(param => ExecuteBackCommand());
            // Finish runs DownlaodLicense synchronously on the calling thread; its can-execute
            // predicate always returns true, so enabling is left to IsNextButtonEnabled.
            FinishCommand = new RelayCommand(param => DownlaodLicense(), param => true);
            ResendEmailCommand = new RelayCommand(param => ExecuteResedEmailCommand(), param => true);

            // Finish stays disabled until the ActivationCode setter accepts a code.
            IsNextButtonEnabled = false;
        }

        #endregion

        #region Proprties

        /// <summary>
        /// Gets the back command.
        /// </summary>
        public ICommand BackCommand { get; private set; }

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Gets the exit command.
        /// </summary>
        public ICommand ExitCommand { get; private set; }

        /// <summary>
        /// Gets the close popup command.
        /// </summary>
        public ICommand ClosePopupCommand { get; private set; }

        /// <summary>
        /// Gets the finish command.
        /// </summary>
        public ICommand FinishCommand { get; private set; }

        /// <summary>
        /// Gets the resend email command.
        /// </summary>
        public ICommand ResendEmailCommand { get; private set; }

        public string ActivationCode
        {
            get
            {
                return _activationCode;
            }

            set
            {
                // The raw value is stored before validation. When an entry is rejected, the field
                // keeps the invalid text, no change notification is raised, and an
                // ApplicationException carries the message to the caller.
                _activationCode = value;

                if (string.IsNullOrEmpty(_activationCode) ||
                    string.IsNullOrWhiteSpace(_activationCode))
                {
                    IsNextButtonEnabled = false;
                    throw new ApplicationException("Please, enter validation code");
                }

                // Trimming happens before the length check: " 123456 " becomes "123456" and
                // passes, while "12345" fails with length 5.
                _activationCode = _activationCode.Trim();
                if (_activationCode.Length != 6)
                {
                    IsNextButtonEnabled = false;
                    throw new ApplicationException("Validation code should be 6 symbols");
                }

                // Only a non-blank code of exactly six characters after trimming enables Finish;
                // the trimmed value is what later goes to the server.
                IsNextButtonEnabled = true;
                OnPropertyChanged("ActivationCode");
            }
        }

        public bool IsResendPopupOpen
        {
            get
            {
                return _isResendPopupOpen;
            }

            set
            {
                _isResendPopupOpen = value;
                OnPropertyChanged("IsResendPopupOpen");
            }
        }

        /// <summary>
        /// Opened by DownlaodLicense when the server's error text marks the code as wrong.
        /// </summary>
        public bool IsActivationCodePopupOpen
        {
            get
            {
                return _isActivationCodePopupOpen;
            }

            set
            {
                _isActivationCodePopupOpen = value;
                OnPropertyChanged("IsActivationCodePopupOpen");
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
                _isNextButtonEnabled = value;
                OnPropertyChanged("IsNextButtonEnabled");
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

        /// <summary>
        /// Toggled by StartLicgenErrorPopupTask from a background task through the dispatcher.
        /// </summary>
        public bool IsLicgenErrorPopupOpen
        {
            get
            {
                return _isLicgenErrorPopupOpen;
            }

            set
            {
                _isLicgenErrorPopupOpen = value;
                OnPropertyChanged("IsLicgenErrorPopupOpen");
            }
        }

        public string EmailText
        {
            get
            {
                return _email;
            }

            set
            {
                _email = value;
                OnPropertyChanged("EmailText");
            }
        }
        #endregion

        #region Methods

        private string ValidateActivationCode(string validationCode)
        {
            return string.Empty;
        }

        /// <summary>
        /// Turns the server's error object into display text, one line per entry. Known field keys
        /// map to readable labels, and unknown keys are shown as "key : value". For example,
        /// {"customerEmail":"invalid"} gives the header line followed by "Email : invalid". A null
        /// or empty object gives an empty string, so no header is added.
        /// </summary>
        private static string CreateErrorText(JObject errors)
        {
            var result = string.Empty;

            if (errors != null && errors.Count > 0)
            {
                result = "License server response:" + Environment.NewLine;

                foreach (var error in errors)
                {
                    if (error.Key == "customerFirstname")
                    {
                        result += string.Format("First Name : {0}{1}", error.Value, Environment.NewLine);
                    }
                    else if (error.Key == "customerLastname")
                    {
                        result += string.Format("Last Name : {0}{1}", error.Value, Environment.NewLine);
                    }
                    else if (error.Key == "companyAccountName")
                    {
                        result += string.Format("Organization Name : {0}{1}", error.Value, Environment.NewLine);
                    }
                    else if (error.Key == "customerEmail")
                    {
                        result += string.Format("Email : {0}{1}", error.Value, Environment.NewLine);
                    }
                    else if (error.Key == "customerPhone")
                    {
                        result += string.Format("Phone : {0}{1}", error.Value, Environment.NewLine);
                    }
                    else if (error.Key == "customerJobTitle")
                    {
                        result += "Your Job Title : " + error.Value + Environment.NewLine;
                    }
                    else if (error.Key == "companyAccountBusinessType")
                    {
                        result += string.Format("Type of Business : {0}{1}", error.Value, Environment.NewLine);
                    }
                    else
                    {
                        var key = error.Key;

                        // The "generic" key carries a message that belongs to no field, so only
                        // its value is appended.
                        if (!string.IsNullOrEmpty(key) && key.Equals("generic"))
                        {
                            result += error.Value + Environment.NewLine;
                        }
                        else
                        {
                            result += string.Format("{0} : {1}{2}", error.Key, error.Value, Environment.NewLine);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Performs the Finish action: it validates the code with the server, then downloads the
        /// license. Each return path restores the stored cursor and clears IsBusy.
        /// </summary>
        private void DownlaodLicense()
        {
            // Ignores repeated clicks while an earlier request is still marked busy.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            StoredCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            var productName = Model.ProductName;
            var cultureName = CultureInfo.CurrentCulture.Name;
            // Analytics event for the Finish click, tagged with the product name and the current
            // culture name; it travels with the validation request.
            var googleAnalyticsInfo = new GoogleAnalyticsInfo(
                                            CategoryTypeEnum.Installer,
                                            true,
                                            "Finish",
                                            "Click",
                                            productName,
                                            cultureName);

            // Any plan other than "Light", including null, is sent as "Trial".
            var productType = string.Empty;

            if (Model.InstallationPlan == "Light")
            {
                productType = "Light";
            }
            else
            {
                productType = "Trial";
            }

            var validationRequestDataContext = new ValidationRequestDataContext(
                                                new ValidationInfo(ActivationCode, productType),
                                                googleAnalyticsInfo);

            // The registration step is found by type among the parent's step view models. Its
            // email validation task is stopped so it does not run alongside this server call.
            var registrationViewModel = Parent.StepViewModels.FirstOrDefault(vm => vm is RegistrationViewModel);

            if (registrationViewModel != null)
            {
                var regViewModel = registrationViewModel as RegistrationViewModel;
                if (regViewModel != null)
                {
                    regViewModel.StopEmailValidationTask();
                }
            }

            string errorMessage;

            // A non-empty errorMessage is what marks failure; responseContext may still carry
            // field errors from the server.
            var responseContext = Model.LicenseConsumer.SendValidationData(validationRequestDataContext, out errorMessage);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                if (responseContext != null)
                {
                    errorMessage += Environment.NewLine + CreateErrorText(responseContext.Errors);

                    // The wrong-code case is recognised by text in the combined message, either
                    // the server's code or its readable wording. It keeps the user on this step so
                    // the code can be entered again.
                    if (errorMessage.Contains(@"WRONG_CODE") || errorMessage.Contains(@"Wrong code"))
                    {
                        IsActivationCodePopupOpen = true;

                        if (registrationViewModel != null)
                        {
                            var regViewModel = registrationViewModel as RegistrationViewModel;
                            if (regViewModel != null)
                            {
                                regViewModel.StartEmailValidationTask();
                            }
                        }

                        Mouse.OverrideCursor = StoredCursor;

                        IsBusy = false;

                        return;
                    }

                    Model.Engine.Log(LogLevel.Error, "OnlineActivationViewModel.DownlaodLicense: error: " + errorMessage);
                    // Other errors the server reports also keep the user on this step, with an
                    // error popup that closes itself after three seconds.
                    StartLicgenErrorPopupTask();

                    if (registrationViewModel != null)
                    {
                        var regViewModel = registrationViewModel as RegistrationViewModel;
                        if (regViewModel != null)
                        {
                            regViewModel.StartEmailValidationTask();
                        }
                    }

                    Mouse.OverrideCursor = StoredCursor;

                    IsBusy = false;

                    return;
                }
                
                // With no response context, the wizard leaves for the activation error step and
                // hides the close button.
                Model.Engine.Log(LogLevel.Error, "OnlineActivationViewModel.DownlaodLicense: error: " + errorMessage);
                Root.IsCloseButtonVisible = false;
                ActivateActivationErrorStep();
                Mouse.OverrideCursor = StoredCursor;
                IsBusy = false;

                return;
            }

            // The license goes to a "License" folder inside Model.InstallDirectory, fetched from
            // the download path the validation call returned.
            var requestContext = 
                new DownloadLicenseFileRequestDataContext(
                        new DownloadLicenseFileInfo(
                            new Uri(responseContext.DownloadPath), 
                            new DirectoryInfo(Path.Combine(Model.InstallDirectory, "License"))));

            // The same errorMessage variable is passed as out and set again by this call.
            Model.LicenseConsumer.DownloadLicenseFile(requestContext, out errorMessage);

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Model.Engine.Log(LogLevel.Error, "OnlineActivationViewModel.DownlaodLicense: error: " + errorMessage);
                Root.IsCloseButtonVisible = false;
                ActivateActivationErrorStep();
                Mouse.OverrideCursor = StoredCursor;
                IsBusy = false;

                return;
            }

            // Reached only when the license download reported no error; only then does the wizard
            // reach the completion step, with the close button shown again.
            ServiceUtility.RestartService("SeltaNo");

            Root.IsCloseButtonVisible = true;
            Parent.CurrentStep = (int)WizardStepsEnum.Completion;
            Mouse.OverrideCursor = StoredCursor;
            IsBusy = false;
        }

        /// <summary>
        /// Sends the customer details held in the model again, with the product constant and the
        /// Light or Trial type, to ask for a new activation email. The returned error message is
        /// not checked, so the resend popup opens however the call ends.
        /// </summary>
        private void ExecuteResedEmailCommand()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            StoredCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            var productType = string.Empty;

            if (Model.InstallationPlan == "Light")
            {
                productType = "Light";
            }
            else
            {
                productType = "Trial";
            }

            var productInfo = new ProductInfo(Product, productType);

            var productName = Model.ProductName;
            var cultureName = CultureInfo.CurrentCulture.Name;
            var googleAnalyticsInfo = new GoogleAnalyticsInfo(
                CategoryTypeEnum.Installer,
                true,
                "Resend activation email",
                "Click",
                productName,
                cultureName);

            var googleAnalyticsRequestDataContext = new GoogleAnalyticsRequestDataContext(googleAnalyticsInfo);

            var customerRequestDataContext = new CustomerRequestDataContext(new CustomerInfo(Model.FirstName, Model.LastName, Model.Email, Model.PhoneNumber, Model.CompanyName, false), productInfo, googleAnalyticsInfo);

            string errorMessage;

            Model.LicenseConsumer.SendCustomerData(customerRequestDataContext, out errorMessage);

            IsResendPopupOpen = true;
            Mouse.OverrideCursor = StoredCursor;
            IsBusy = false;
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
        /// Shows the license generator error popup for about three seconds. The work runs on a
        /// thread-pool task, so each property change is passed back through the application's
        /// dispatcher, and the delay blocks only the background thread.
        /// </summary>
        private void StartLicgenErrorPopupTask()
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    // ReSharper disable once ImplicitlyCapturedClosure
                    Model.Application.Dispatcher.Invoke(() =>
                    {
                        IsLicgenErrorPopupOpen = true;
                    });

                    Task.Delay(3000).Wait();

                    // ReSharper disable once ImplicitlyCapturedClosure
                    Model.Application.Dispatcher.Invoke(() =>
                    {
                        IsLicgenErrorPopupOpen = false;
                    });
                });
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Goes back to the registration step after checking whether the license generator is
        /// online. It sets that step's status indicator to green (0, 200, 83) with "online", or to
        /// orange (255, 167, 10) with "offline".
        /// </summary>
        private void ExecuteBackCommand()
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            StoredCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                // This network check runs before the step change. Any exception from it or from
                // the updates below is swallowed, so the cursor and IsBusy are still restored at
                // the end.
                var isOnline = Model.LicenseConsumer.IsLicenseGeneratorOnline();
                Model.IsLicGenOnline = isOnline;

                Root.IsCloseButtonVisible = false;
                Parent.CurrentStep = (int)WizardStepsEnum.Registration;

                var registrationViewModel = Parent.StepViewModels.FirstOrDefault(vm => vm is RegistrationViewModel);

                if (registrationViewModel != null)
                {
                    var regViewModel = registrationViewModel as RegistrationViewModel;
                    // Email validation on the registration step is stopped here, as on the Finish
                    // path, and this method does not restart it.
                    regViewModel.StopEmailValidationTask();

                    if (isOnline)
                    {
                        regViewModel.IsLedPopupOpen = true;
                        regViewModel.LicGenStatusText = "online";
                        regViewModel.LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(0, 200, 83));
                        regViewModel.LedColor = Color.FromRgb(0, 200, 83);
                    }
                    else
                    {
                        regViewModel.IsLedPopupOpen = true;
                        regViewModel.LicGenStatusText = "offline";
                        regViewModel.LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(255, 167, 10));
                        regViewModel.LedColor = Color.FromRgb(255, 167, 10);
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            Mouse.OverrideCursor = StoredCursor;
            IsBusy = false;
        }

        /// <summary>
        /// Switches to the activation error step and marks it red "Can't Access". PreviousStep
        /// tells that step to return here.
        /// </summary>
        private void ActivateActivationErrorStep()
        {
            // The step changes first; the view model is then looked up by type, and if none is
            // registered the step still changes but no status is set.
            Parent.CurrentStep = (int)WizardStepsEnum.ActivationError;
            var completionViewModel = Parent.StepViewModels.FirstOrDefault(vm => vm is ActivationErrorViewModel);

            if (completionViewModel != null)
            {
                (completionViewModel as ActivationErrorViewModel).IsLedPopupOpen = true;
                (completionViewModel as ActivationErrorViewModel).LicGenStatusText = "Can't Access";
                (completionViewModel as ActivationErrorViewModel).LicGenStatusForeground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                (completionViewModel as ActivationErrorViewModel).LedColor = Color.FromRgb(255, 0, 0);
                (completionViewModel as ActivationErrorViewModel).PreviousStep = WizardStepsEnum.OnlineActivation;
            }
        }

        #endregion

        #region Fileds

        /// <summary>
        /// Product identifier sent in the resend request's product info.
        /// </summary>
        private const string Product = @"LM_SERVER";

        private const bool GaPixel = true;
        
        private bool _isNextButtonEnabled;

        private bool _isOpen;

        private bool _isResendPopupOpen;

        private bool _isActivationCodePopupOpen;
        
        private string _activationCode;

        private bool _isLicgenErrorPopupOpen;

        private string _email;
        #endregion
    }
}
