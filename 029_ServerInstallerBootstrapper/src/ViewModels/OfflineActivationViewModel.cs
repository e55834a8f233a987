/*
 * Backs the wizard's offline-activation step. It shows registration details and host identity,
 * lets the user copy an activation link or the registration details to the clipboard through the
 * Model, start a license-request mail, and return to registration. Popup visibility lives in bool
 * properties whose setters raise PropertyChanged with their own names. The clipboard and mail
 * actions catch and log failures through the engine. The back command also reaches into another
 * step. It asks the license generator whether it is online, stores the answer on the Model,
 * switches to the registration step and pushes the matching status text, colours and popup flag
 * onto the RegistrationViewModel found among the parent's steps.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OnlineLicenseGeneratorConsumer.Utilities;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.Utilities;
using BravaTiaWizardSteps = Server.Installer.Bootstrapper.ViewModels.WizardStepsEnum;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class OfflineActivationViewModel : WizardStepViewModel
    {
        public ICommand LedPopupCloseCommand { get; private set; }
        /// <summary>
        /// Popup flags for the copied-link notice, the registration-details popup and the LED
        /// popup. Each has a public property that raises PropertyChanged when set.
        /// </summary>
        private bool _isLinkPopupOpen;
        private bool _isRegistrationDetailsPopupOpen;
        private bool _isLedPopupOpen;
        private string _licGenStatusText;
        private SolidColorBrush _licGenStatusColor;
        private Color _ledColor;

        public ICommand BackCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }
        public ICommand SendEmailCommand { get; private set; }
        public ICommand CopyRegistrationLinkCommand { get; private set; }
        public ICommand OpenRegistrationDetailsPopup { get; private set; }
        public ICommand CopyRegistrationDetailsCommand { get; private set; }
        public ICommand CloseRegistrationDetailsPopup { get; private set; }

        /// <summary>
        /// Each command is created once here. Exit goes straight to the Model's application, while
        /// Cancel only raises the confirmation popup.
        /// </summary>
        public OfflineActivationViewModel(RootViewModelBase root)
            : base(root)
        {
            CancelCommand = new RelayCommand(param => this.ExecuteOpenPopup());
            ExitCommand = new RelayCommand(param => this.Model.Application.Exit());
            ClosePopupCommand = new RelayCommand(param => this.ExecuteClosePopup());
            // Back goes through ExecuteBackCommand, which runs a license-generator online check
            // before navigating.
            BackCommand = new RelayCommand(param => ExecuteBackCommand());
            SendEmailCommand = new RelayCommand(param => SendEmail());
            CopyRegistrationLinkCommand = new RelayCommand(param => ExecuteCopyLink());
            OpenRegistrationDetailsPopup = new RelayCommand(param => ExecuteOpenRegistrationDetailsPopup());
            CopyRegistrationDetailsCommand = new RelayCommand(param => ExecuteCopyRegistrationDetails());
            CloseRegistrationDetailsPopup = new RelayCommand(param => ExecuteCloseRegistrationDetailsPopup());
            LedPopupCloseCommand = new RelayCommand(param => this.CLoseLedPopup());
        }

        public bool IsLedPopupOpen
        {
            get { return _isLedPopupOpen; }
            set
            {
                _isLedPopupOpen = value;
                OnPropertyChanged("IsLedPopupOpen");
            }
        }

        /// <summary>
        /// Fixed text that does not follow the result of the online check.
        /// </summary>
        public string LedTooltipText { get { return "BravaTia license server is online"; } }

        public string LicGenStatusText
        {
            get { return _licGenStatusText; }
            set
            {
                _licGenStatusText = value;
                OnPropertyChanged("LicGenStatusText");
            }
        }
        /// <summary>
        /// Holds null until a caller assigns a brush.
        /// </summary>
        public SolidColorBrush LicGenStatusForeground
        {
            get { return _licGenStatusColor; }
            set
            {
                _licGenStatusColor = value;
                OnPropertyChanged("LicGenStatusForeground");
            }
        }

        public Color LedColor
        {
            get { return _ledColor; }
            set
            {
                _ledColor = value;
                OnPropertyChanged("LedColor");
            }
        }

        private string _companyName;
        public string CompanyNameText
        {
            // The getter adds the caption to the stored raw value, so setting "abc" reads "Company
            // name: abc", and an unset value reads just the caption.
            get { return "Company name: " + _companyName; }
            set
            {
                _companyName = value;
                OnPropertyChanged("CompanyNameText");
            }
        }

        private string _firstName;
        public string FirstNameText
        {
            get { return "First name: " + _firstName; }
            set
            {
                _firstName = value;
                OnPropertyChanged("FirstNameText");
            }
        }

        private string _lastName;
        public string LastNameText
        {
            get { return "Last name: " + _lastName; }
            set
            {
                _lastName = value;
                OnPropertyChanged("LastNameText");
            }
        }

        private string _email;

        public string EmailText
        {
            get { return "Email name: " + _email; }
            set
            {
                _email = value;
                OnPropertyChanged("EmailText");
            }
        }

        private string _phoneNumber;

        public string PhoneNumberText
        {
            get { return "Phone number: " + _phoneNumber; }
            set
            {
                _phoneNumber = value;
                OnPropertyChanged("PhoneNumberText");
            }
        }

        /// <summary>
        /// Read on every access with no change notification. The value comes straight from
        /// ServerInfoUtility.
        /// </summary>
        public string HostNameText
        {
            get
            {
                return "Host name: " + ServerInfoUtility.HostName;
            }
        }

        public string MacAddressText
        {
            get
            {
                return "MAC address: " + ServerInfoUtility.MacAddress;
            }
        }

        /// <summary>
        /// Set to true after a successful link copy. Nothing in this class sets it back to false.
        /// </summary>
        public bool IsLinkPopupOpen
        {
            get { return _isLinkPopupOpen; }
            set
            {
                _isLinkPopupOpen = value;
                OnPropertyChanged("IsLinkPopupOpen");
            }
        }
        public bool IsDetailsPopupOpen
        {
            get { return _isRegistrationDetailsPopupOpen; }
            set
            {
                _isRegistrationDetailsPopupOpen = value;
                OnPropertyChanged("IsDetailsPopupOpen");
            }
        }

        private bool _isOpen;
        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        public string InstallationPlanText
        {
            // Derived from Model.InstallationPlan and not re-announced when the plan changes.
            get { return "BravaTia " + this.Model.InstallationPlan; }
        }

        public string RegistrationTooltipText
        {
            // Built fresh on every read, with Environment.NewLine between the sentences.
            // Path.Combine throws ArgumentNullException if Model.InstallDirectory is null.
            get
            {
                // The licence folder shown is InstallDirectory\License, built with Path.Combine.
                // For example, "C:\BravaTia" gives "C:\BravaTia\License".
                return "Copy the link and open it on a computer with internet access." + Environment.NewLine
                    + "Follow the activation instructions." + Environment.NewLine
                    + "Once done you will be able to download the BravaTia license file." + Environment.NewLine
                    + "Take this file and store it in the BravaTia license folder:" + Environment.NewLine
                    + Path.Combine(this.Model.InstallDirectory, "License");
            }
        }

        /// <summary>
        /// The link popup opens only when SetClipboard returns normally. If it throws, the popup
        /// stays closed and the exception is logged at Error level.
        /// </summary>
        private void ExecuteCopyLink()
        {
            try
            {
                this.Model.SetClipboard();

                this.IsLinkPopupOpen = true;
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, String.Format("OfflineActivationViewModel.ExecuteCopyLink: Error: {0}", ex.ToString()));
            }
        }

        private void ExecuteOpenRegistrationDetailsPopup()
        {
            this.IsDetailsPopupOpen = true;
        }

        /// <summary>
        /// Same pattern as ExecuteCopyLink. The details popup closes only after the copy succeeds,
        /// and on failure it stays open while the error is logged.
        /// </summary>
        private void ExecuteCopyRegistrationDetails()
        {
            try
            {
                this.Model.SetRegistrationDetailsClipboard();

                this.IsDetailsPopupOpen = false;
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, String.Format("OfflineActivationViewModel.ExecuteCopyRegistrationDetails: Error: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Builds the same mailto URI as the redeemed step. This version has no IsBusy guard or
        /// wait cursor, so each click calls Process.Start again.
        /// </summary>
        private void SendEmail()
        {
            try
            {
                string to = "license@licensing.example";
                // %0D%0A is the percent-encoded CR LF pair that separates lines inside the mailto
                // body.
                string newLine = "%0D%0A";
                string body = newLine;
                body += "BravaTia License team," + newLine;
                body += newLine;
                body += "Please provide me with a license for the details below." + newLine;
                body += newLine;
                // Only the exact string "Light" selects the Light line. Any other value, null
                // included, writes the Trial line.
                if (this.Model.InstallationPlan == "Light")
                {
                    body += "   \t•   BravaTia Light" + newLine;
                }
                else
                {
                    body += "   \t•   BravaTia Trial" + newLine;
                }
                body += "   \t•   Company name: " + this.Model.CompanyName + newLine;
                body += "   \t•   First name: " + this.Model.FirstName + newLine;
                body += "   \t•   Last name: " + this.Model.LastName + newLine;
                body += "   \t•   Email: " + this.Model.Email + newLine;
                body += "   \t•   phone number: " + this.Model.PhoneNumber + newLine;
                body += "   \t•   Host Name: " + ServerInfoUtility.HostName + newLine;
                body += "   \t•   MAC address: " + ServerInfoUtility.MacAddress + newLine;
                body += newLine;
                // The shell resolves the mailto scheme to the default mail handler. If none is
                // registered the call throws and the catch below logs it.
                System.Diagnostics.Process.Start("mailto:" + to + "?subject=License request&body=" + body);
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, String.Format("OfflineActivationViewModel.SendEmail: Error: {0}", ex.ToString()));
            }
        }

        private void ExecuteCloseRegistrationDetailsPopup()
        {
            this.IsDetailsPopupOpen = false;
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
        /// IsBusy blocks re-entry while the online check runs. IsLicenseGeneratorOnline is called
        /// directly on this thread, so the wait cursor stays up until it returns.
        /// </summary>
        private void ExecuteBackCommand()
        {
            if (this.IsBusy)
                return;

            this.IsBusy = true;
            this.StoredCursor = System.Windows.Input.Mouse.OverrideCursor; //Save the Mouse Cursor
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; //Set the Mouse Cursor to an Hour Glass
            try
            {
                // The result is stored on the Model as IsLicGenOnline and is also used below to
                // choose the status shown on the registration step.
                bool isOnline = this.Model.LicenseConsumer.IsLicenseGeneratorOnline();
                this.Model.IsLicGenOnline = isOnline;
                // Navigation happens before the status is pushed. The registration step therefore
                // becomes current even when no RegistrationViewModel is found below.
                Root.IsCloseButtonVisible = false;
                Parent.CurrentStep = (int)BravaTiaWizardSteps.Registration;
                // FirstOrDefault with a type test returns null when no step is a
                // RegistrationViewModel. In that case only the navigation above takes effect.
                var registrationViewModel = Parent.StepViewModels.FirstOrDefault(vm => vm is RegistrationViewModel);
                if (registrationViewModel != null)
                {
                    RegistrationViewModel viewModel = registrationViewModel as RegistrationViewModel;
                    // Both branches open the LED popup. Online uses RGB (0, 200, 83) and offline
                    // uses (255, 167, 10), and each branch applies its value to both the text
                    // brush and the LED colour.
                    if (isOnline)
                    {
                        viewModel.IsLedPopupOpen = true;
                        viewModel.LicGenStatusText = "online";
                        // A new SolidColorBrush is created on each call rather than shared between
                        // calls.
                        viewModel.LicGenStatusForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83));
                        viewModel.LedColor = System.Windows.Media.Color.FromRgb(0, 200, 83);
                    }
                    else
                    {
                        viewModel.IsLedPopupOpen = true;
                        viewModel.LicGenStatusText = "offline";
                        viewModel.LicGenStatusForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 167, 10));
                        viewModel.LedColor = System.Windows.Media.Color.FromRgb(255, 167, 10);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached after the empty catch as well. Any exception from the check or the
            // navigation is dropped without logging, and the cursor and IsBusy are still restored.
            System.Windows.Input.Mouse.OverrideCursor = this.StoredCursor; //Restore the Mouse Cursor
            this.IsBusy = false;
        }
    }
}
