/*
 * Backs the wizard step shown when license activation fails, with bindable state and commands for
 * its popups, clipboard copies, a license-request e-mail and the way back. The constructor wires
 * each command to one private method. The popups are boolean properties that the commands set or
 * clear, and the view tracks them through property-change notifications. The copy, e-mail and back
 * actions share IsBusy as a re-entry guard. Going back reads PreviousStep, which must be set
 * first, and updates the registration step's view model through the parent wizard's step list.
 */
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.LicenseManagement;
using System.Windows.Input;
using System.Windows.Media;
using Server.Installer.Bootstrapper.Core;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.IO;
using System.Windows.Threading;
using OnlineLicenseGeneratorConsumer.Utilities;
using OnlineLicenseGeneratorConsumer;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class ActivationErrorViewModel : WizardStepViewModel
    {
        private bool _isLedPopupOpen;

        private string _licGenStatusText;
        private SolidColorBrush _licGenStatusColor;
        private Color _ledColor;
        private bool _isRegistrationDetailsPopupOpen;
        private bool _isLinkPopupOpen;
        private bool _isOpen;
        /// <summary>
        /// Raw registration values; the matching Text properties add a label to these when they are
        /// read.
        /// </summary>
        private string _companyName;
        private string _phoneNumber;
        private string _firstName;
        private string _lastName;
        private string _email;

        public ActivationErrorViewModel(RootViewModelBase root)
            : base(root)
        {
            // CancelCommand does not leave the installer; it only sets IsOpen, while ExitCommand
            // ends the application through Model.Application.Exit.
            CancelCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteOpenPopup();
            }));

            ExitCommand = new RelayCommand(new Action<object>((param) =>
            {
                Model.Application.Exit();
            }));

            ClosePopupCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteClosePopup();
            }));

            BackCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteBackCommand();
            }));

            // Only this command passes an explicit can-execute predicate, and it always returns
            // true; the others use the single-argument RelayCommand constructor.
            SendEmailCommand = new RelayCommand(new Action<object>((param) =>
            {
                SendEmail();
            }), (param) => { return true; });

            CopyRegistrationLinkCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteCopyLink();
            }));

            OpenRegistrationDetailsPopup = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteOpenRegistrationDetailsPopup();
            }));

            CopyRegistrationDetailsCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteCopyRegistrationDetails();
            }));

            CloseRegistrationDetailsPopup = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteCloseRegistrationDetailsPopup();
            }));

            LedPopupCloseCommand = new RelayCommand(new Action<object>((param) =>
            {
                CLoseLedPopup();
            }));
        }

        public ICommand LedPopupCloseCommand { get; private set; }
        public ICommand BackCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }
        public ICommand SendEmailCommand { get; private set; }
        public ICommand CopyRegistrationDetailsCommand { get; private set; }
        public ICommand CopyRegistrationLinkCommand { get; private set; }
        public ICommand CloseRegistrationDetailsPopup { get; private set; }
        public ICommand OpenRegistrationDetailsPopup { get; private set; }

        /// <summary>
        /// Like the other flag properties here, the setter raises a change notification every time,
        /// even when the value is unchanged.
        /// </summary>
        public bool IsLedPopupOpen
        {
            get { return _isLedPopupOpen; }
            set { _isLedPopupOpen = value; OnPropertyChanged("IsLedPopupOpen"); }
        }

        public string LedTooltipText { get { return "BravaTia license server is online"; } }

        public string LicGenStatusText
        {
            get { return _licGenStatusText; }
            set { _licGenStatusText = value; OnPropertyChanged("LicGenStatusText"); }
        }
        public SolidColorBrush LicGenStatusForeground
        {
            get { return _licGenStatusColor; }
            set { _licGenStatusColor = value; OnPropertyChanged("LicGenStatusForeground"); }
        }
        public Color LedColor
        {
            get { return _ledColor; }
            set { _ledColor = value; OnPropertyChanged("LedColor"); }
        }

        /// <summary>
        /// Getter and setter are asymmetric: setting X stores X, but reading returns "Company name:
        /// X", and a null value reads as the bare label. The name, e-mail and phone properties
        /// below follow the same pattern.
        /// </summary>
        public string CompanyNameText
        {
            get { return "Company name: " + _companyName; }
            set { _companyName = value; OnPropertyChanged("CompanyNameText"); }
        }

        public string FirstNameText
        {
            get { return "First name: " + _firstName; }
            set { _firstName = value; OnPropertyChanged("FirstNameText"); }
        }

        public string LastNameText
        {
            get { return "Last name: " + _lastName; }
            set { _lastName = value; OnPropertyChanged("LastNameText"); }
        }

        public string EmailText
        {
            get { return "Email name: " + _email; }
            set { _email = value; OnPropertyChanged("EmailText"); }
        }

        public string PhoneNumberText
        {
            get { return "Phone number: " + _phoneNumber; }
            set { _phoneNumber = value; OnPropertyChanged("PhoneNumberText"); }
        }

        /// <summary>
        /// Read from ServerInfoUtility on every get; there is no setter, so no change notification
        /// is ever raised for it.
        /// </summary>
        public string HostNameText
        {
            get { return "Host name: " + ServerInfoUtility.HostName; }
        }

        public string MacAddressText
        {
            get { return "MAC address: " + ServerInfoUtility.MacAddress; }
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

        public bool IsLinkPopupOpen
        {
            get { return _isLinkPopupOpen; }
            set
            {
                _isLinkPopupOpen = value;
                OnPropertyChanged("IsLinkPopupOpen");
            }
        }
        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        /// <summary>
        /// Computed from Model.InstallationPlan on each read; this class raises no notification for
        /// it.
        /// </summary>
        public string InstallationPlanText
        {
            get { return "BravaTia " + Model.InstallationPlan; }
        }

        public string RegistrationTooltipText
        {
            get
            {
                // The sentences are joined with Environment.NewLine, and the last line is the
                // install directory plus a License subfolder. For example, InstallDirectory C:\Srv
                // gives C:\Srv\License.
                return "Copy the link and open it on a computer with internet access." +
                    Environment.NewLine + "Follow the activation instructions." +
                    Environment.NewLine + "Once done you will be able to download the BravaTia license file." +
                    Environment.NewLine + "Take this file and store it in the BravaTia license folder:" +
                    Environment.NewLine + Path.Combine(Model.InstallDirectory, "License");
            }
        }

        /// <summary>
        /// Set by whoever navigates here. ExecuteBackCommand only switches step for Registration or
        /// OnlineActivation; any other value leaves CurrentStep unchanged.
        /// </summary>
        public WizardStepsEnum PreviousStep { get; set; }
        private void SendEmail()
        {
            // IsBusy put here just in case.
            if (IsBusy)
                return;

            // Cleared after the try/catch, so the guard is released even when the mail client
            // fails to start.
            IsBusy = true;

            try
            {
                var licAdmEmail = @"license@vendor.example";
                // %0D%0A is the percent-encoded CR LF used as a line break inside a mailto body,
                // because the whole request travels as one URI.
                var crlf = "%0D%0A";
                var body = crlf;

                body += "BravaTia License team," + crlf;
                body += crlf;
                body += "Please provide me with a license for the details below." + crlf;
                body += crlf;

                // Only the exact string Light selects the Light line; any other plan, null
                // included, is requested as Trial.
                if (Model.InstallationPlan == "Light")
                {
                    body += "   \t•   BravaTia Light" + crlf;
                }
                else
                {
                    body += "   \t•   BravaTia Trial" + crlf;
                }
                body += "   \t•   Company name: " + Model.CompanyName + crlf;
                body += "   \t•   First name: " + Model.FirstName + crlf;
                body += "   \t•   Last name: " + Model.LastName + crlf;
                body += "   \t•   Email: " + Model.Email + crlf;
                body += "   \t•   phone number: " + Model.PhoneNumber + crlf;
                body += "   \t•   Host Name: " + OnlineLicenseGeneratorConsumer.Utilities.ServerInfoUtility.HostName + crlf;
                body += "   \t•   MAC address: " + OnlineLicenseGeneratorConsumer.Utilities.ServerInfoUtility.MacAddress + crlf;
                body += crlf;

                // Process.Start on a mailto URI passes it to the shell's default mail handler,
                // which opens a prefilled draft; nothing is sent from here.
                System.Diagnostics.Process.Start(@"mailto:" + licAdmEmail + "?subject=License request&body=" + body);
            }
            catch (Exception ex)
            {
                // A failure is only logged through the bootstrapper engine; the user sees no
                // error.
                Model.Engine.Log(LogLevel.Error, string.Format("ActivationErrorViewModel.SendEmail: Error: {0}", ex));
            }

            IsBusy = false;
        }

        private void ExecuteOpenRegistrationDetailsPopup()
        {
            IsDetailsPopupOpen = true;
        }

        private void ExecuteCopyRegistrationDetails()
        {
            // IsBusy put here just in case.
            if (IsBusy)
                return;

            IsBusy = true;
            // The details popup closes after the copy; unlike ExecuteCopyLink, this method has no
            // try/catch.
            Model.SetRegistrationDetailsClipboard();
            IsDetailsPopupOpen = false;
            IsBusy = false;
        }

        private void ExecuteCopyLink()
        {
            // IsBusy put here just in case.
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                Model.SetClipboard();
                // The link popup opens only if SetClipboard returned without throwing.
                IsLinkPopupOpen = true;
            }
            catch (Exception ex)
            {
                Model.Engine.Log(LogLevel.Error, string.Format("ActivationErrorViewModel.ExecuteCopyLink: Error: {0}", ex));
            }

            IsBusy = false;
        }

        private void CLoseLedPopup()
        {
            IsLedPopupOpen = false;
        }

        private void ExecuteCloseRegistrationDetailsPopup()
        {
            IsDetailsPopupOpen = false;
        }

        /// <summary>
        /// Checks again whether the license generator is online, then goes back according to
        /// PreviousStep. Registration goes to RegistrationRequest and shows the LED popup in green
        /// or amber. OnlineActivation restarts the registration view model's e-mail validation
        /// task. Any exception is swallowed, and the cursor and IsBusy are still restored.
        /// </summary>
        private void ExecuteBackCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            // Saved so that the original cursor is put back at the end, whether or not the try
            // block threw.
            StoredCursor = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // The online result is stored on Model as well as used to choose the status shown
                // below.
                var result = Model.LicenseConsumer.IsLicenseGeneratorOnline();
                Model.IsLicGenOnline = result;
                // The close button is hidden before any step change, in both branches.
                Root.IsCloseButtonVisible = false;

                if (PreviousStep == WizardStepsEnum.Registration)
                {
                    Parent.CurrentStep = (int)WizardStepsEnum.RegistrationRequest;
                    // Takes the first RegistrationViewModel in the parent's step list. If there is
                    // none, the step still changes but no status popup is updated.
                    var basedVM = (Parent.StepViewModels.FirstOrDefault(vm => vm is RegistrationViewModel));
                    if (basedVM != null)
                    {
                        // The as cast cannot yield null here, because FirstOrDefault only returned
                        // an item that passed the is test.
                        var registrationViewModel = basedVM as RegistrationViewModel;
                        if (result == true)
                        {
                            registrationViewModel.IsLedPopupOpen = true;
                            registrationViewModel.LicGenStatusText = "online";
                            registrationViewModel.LicGenStatusForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53));
                            registrationViewModel.LedColor = System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53);
                        }
                        else
                        {
                            registrationViewModel.IsLedPopupOpen = true;
                            registrationViewModel.LicGenStatusText = "offline";
                            registrationViewModel.LicGenStatusForeground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xA7, 0x0A));
                            registrationViewModel.LedColor = System.Windows.Media.Color.FromRgb(0xFF, 0xA7, 0x0A);
                        }
                    }
                }
                // This is a separate if rather than else-if, but PreviousStep can match only one
                // of the two values.
                if (PreviousStep == WizardStepsEnum.OnlineActivation)
                {
                    Parent.CurrentStep = (int)WizardStepsEnum.OnlineActivation;
                    var basedVM = (Parent.StepViewModels.FirstOrDefault(vm => vm is RegistrationViewModel));
                    if (basedVM != null)
                    {
                        var onlineActivationViewModel = basedVM as RegistrationViewModel;
                        if (onlineActivationViewModel != null)
                        {
                            // Calling Stop and then Start on the same view model restarts its
                            // e-mail validation task.
                            onlineActivationViewModel.StopEmailValidationTask();
                            onlineActivationViewModel.StartEmailValidationTask();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            Mouse.OverrideCursor = StoredCursor;
            IsBusy = false;
        }

        /// <summary>
        /// Opened by CancelCommand; ClosePopupCommand clears the same flag.
        /// </summary>
        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            IsOpen = false;
        }
    }
}
