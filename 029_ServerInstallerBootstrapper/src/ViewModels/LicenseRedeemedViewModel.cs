/*
 * Backs the wizard step shown after registration. It holds bindable flags for three popups (cancel
 * confirmation, status LED and registration details) and commands that go back to the registration
 * step, open a support chat page, or start a license-request mail in the default mail handler. The
 * label properties join a fixed caption with a stored value, or with the host name and MAC address
 * from ServerInfoUtility. Each setter raises PropertyChanged with its own property name so bound
 * views refresh. SendEmail and OpenChat share the base IsBusy flag as a re-entry guard and log
 * failures through the engine instead of throwing. GetDefaultBrowserPath and CleanifyBrowserPath
 * are static registry helpers that touch no instance state.
 */
using Server.Installer.Bootstrapper.Core;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.Utilities;
using BravaTiaWizardSteps = Server.Installer.Bootstrapper.ViewModels.WizardStepsEnum;
using OnlineLicenseGeneratorConsumer.Utilities;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class LicenseRedeemedViewModel : WizardStepViewModel
    {
        public ICommand BackCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }
        public ICommand OpenChatCommand { get; private set; }
        public ICommand SendEmailCommand { get; private set; }
        public ICommand LedPopupCloseCommand { get; private set; }
        public ICommand CopyRegistrationDetailsCommand { get; private set; }
        public ICommand CloseRegistrationDetailsPopup { get; private set; }
        public ICommand OpenRegistrationDetailsPopup { get; private set; }

        public LicenseRedeemedViewModel(RootViewModelBase root)
            : base(root)
        {
            // Cancel only raises the confirmation popup through IsOpen. Leaving the installer is a
            // separate command, ExitCommand, which calls the Model's application Exit.
            CancelCommand = new RelayCommand(param => this.ExecuteOpenPopup());
            ExitCommand = new RelayCommand(param => this.Model.Application.Exit());

            ClosePopupCommand = new RelayCommand(param => this.ExecuteClosePopup());
            
            // Back is always enabled and sets the parent's CurrentStep straight to the
            // registration step through this lambda, so this path leaves Root.IsCloseButtonVisible
            // as it is.
            BackCommand = new RelayCommand(
                param => { Parent.CurrentStep = (int)BravaTiaWizardSteps.Registration; },
                param => true);
            OpenChatCommand = new RelayCommand(
                param => OpenChat(),
                param => true);
            SendEmailCommand = new RelayCommand(
                param => SendEmail(),
                param => true);

            LedPopupCloseCommand = new RelayCommand(param => this.CLoseLedPopup());
            OpenRegistrationDetailsPopup = new RelayCommand(param => ExecuteOpenRegistrationDetailsPopup());
            CopyRegistrationDetailsCommand = new RelayCommand(param => ExecuteCopyRegistrationDetails());
            CloseRegistrationDetailsPopup = new RelayCommand(param => ExecuteCloseRegistrationDetailsPopup());
        }

        /// <summary>
        /// Backing fields for the LED status popup and its colours. Within this class only
        /// CLoseLedPopup writes IsLedPopupOpen, and the status text, brush and colour change only
        /// through their public setters.
        /// </summary>
        private bool _isLedPopupOpen;
        private string _licGenStatusText;
        private SolidColorBrush _licGenStatusColor;
        private Color _ledColor;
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
        /// Fixed text that does not follow LedColor or LicGenStatusText.
        /// </summary>
        public string LedTooltipText
        {
            get
            {
                return "BravaTia license server is online";
            }
        }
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
        /// Holds null until a caller assigns a brush, so the bound text uses the view's default
        /// foreground until then.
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

        private bool _isRegistrationDetailsPopupOpen;
        public bool IsDetailsPopupOpen
        {
            get { return _isRegistrationDetailsPopupOpen; }
            set
            {
                _isRegistrationDetailsPopupOpen = value;
                OnPropertyChanged("IsDetailsPopupOpen");
            }
        }

        private string _companyName;
        public string CompanyNameText
        {
            // The setter stores the raw value and the getter adds the caption, so setting "abc"
            // reads back as "Company name: abc". With nothing set it reads "Company name: ",
            // because concatenating null gives an empty string. Feeding the getter's result back
            // into the setter would repeat the caption.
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
        /// Evaluated on every read and never announced through PropertyChanged, so the view shows
        /// whatever ServerInfoUtility returns when the binding reads it.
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

        /// <summary>
        /// Derived from Model.InstallationPlan but raises no notification of its own, so a later
        /// plan change is not pushed to the view by this class.
        /// </summary>
        public string InstallationPlanText
        {
            get { return "BravaTia " + this.Model.InstallationPlan; }
        }

        /// <summary>
        /// Builds a mailto URI and passes it to the shell, which opens the default mail handler
        /// with recipient, subject and body filled in. IsBusy blocks a second click while this
        /// runs. The current override cursor is saved and a wait cursor shown. The cursor restore
        /// and the IsBusy reset sit after the try/catch, so they run whether Process.Start succeeds
        /// or throws.
        /// </summary>
        private void SendEmail()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            this.StoredCursor = System.Windows.Input.Mouse.OverrideCursor; //Save the Mouse Cursor
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; //Set the Mouse Cursor to an Hour Glass
            try
            {
                string to = "license@licensing.example";
                // %0D%0A is the percent-encoded CR LF pair, so each appended segment lands on its
                // own line in the mail body. Every other character is appended as it is.
                string newLine = "%0D%0A";
                string body = newLine;
                body += "BravaTia License team," + newLine;
                body += newLine;
                body += "Please provide me with a license for the details below." + newLine;
                body += newLine;
                // Only the exact string "Light" selects the Light line. Any other plan, including
                // null or "light", produces the Trial line.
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
                // The host name and MAC address come from ServerInfoUtility, the same source as
                // HostNameText and MacAddressText, so the mail matches those two labels.
                body += "   \t•   Host Name: " + ServerInfoUtility.HostName + newLine;
                body += "   \t•   MAC address: " + ServerInfoUtility.MacAddress + newLine;
                body += newLine;
                // Process.Start with a URI string relies on the shell to resolve the mailto
                // scheme. If no handler is registered it throws, and the catch below logs the
                // exception.
                System.Diagnostics.Process.Start("mailto:" + to + "?subject=License request&body=" + body);
            }
            catch (Exception ex)
            {
                // The exception is logged at Error level through the bootstrapper engine and then
                // swallowed, so the command never raises an exception to the view.
                this.Model.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, String.Format("LicenseRedeemedViewModel.SendEmail: Error: {0}", ex.ToString()));
            }
            System.Windows.Input.Mouse.OverrideCursor = this.StoredCursor; //Restore the Mouse Cursor
            this.IsBusy = false;
        }

        /// <summary>
        /// Uses the same IsBusy guard as SendEmail but no wait cursor. The fixed chat URL is opened
        /// by the shell's default handler for the scheme, and any failure is logged rather than
        /// thrown.
        /// </summary>
        private void OpenChat()
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                System.Diagnostics.Process.Start("http://messenger.providesupport.com/messenger/bravatia.html?param1=JALDEREN_MASTER_ID");
            }
            catch (Exception ex)
            {
                this.Model.Engine.Log(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel.Error, String.Format("LicenseRedeemedViewModel.OpenChat: Error: {0}", ex.ToString()));
            }
            IsBusy = false;
        }

        private void CLoseLedPopup()
        {
            IsLedPopupOpen = false;
        }

        /// <summary>
        /// Resolves the default browser executable from the registry. If the per-user UserChoice
        /// key exists, its ProgId names the class whose shell\open\command default value is read.
        /// Otherwise it reads HKCR\HTTP\shell\open\command, and if that key is missing it falls
        /// back to the per-user association key. Any exception returns an empty string, including
        /// the null reference from a missing key or value.
        /// </summary>
        public static string GetDefaultBrowserPath()
        {
            string urlAssociation = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http";
            // $BROWSER$ is a placeholder that is replaced by the ProgId. For example, ProgId
            // "SomeHTML" gives SomeHTML\\shell\\open\\command under HKCR.
            string browserPathKey = @"$BROWSER$\\shell\\open\\command";

            RegistryKey userChoiceKey = null;
            string browserPath = "";

            try
            {
                //Read default browser path from userChoiceLKey
                userChoiceKey = Registry.CurrentUser.OpenSubKey(urlAssociation + @"\UserChoice", false);

                //If user choice was not found, try machine default
                if (userChoiceKey == null)
                {
                    //Read default browser path from Win XP registry key
                    var browserKey = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                    //If browser path wasn’t found, try Win Vista (and newer) registry key
                    if (browserKey == null)
                    {
                        // This last fallback reads the default value of the per-user association
                        // key itself. If that key is also missing, browserKey is null and the next
                        // line throws.
                        browserKey = Registry.CurrentUser.OpenSubKey(urlAssociation, false);
                    }
                    // GetValue(null) reads the key's default value. The "as string" cast yields
                    // null for a non-string value, and CleanifyBrowserPath then throws on Split,
                    // which the outer catch turns into "".
                    var path = CleanifyBrowserPath(browserKey.GetValue(null) as string);
                    browserKey.Close();
                    return path;
                }
                else
                {
                    // If user choice was found, get browser path
                    // Get browser name
                    var progId = (userChoiceKey.GetValue("ProgId").ToString());
                    // The UserChoice key is closed as soon as the ProgId has been read, before the
                    // class key is opened.
                    userChoiceKey.Close();

                    // Get browser path
                    string concreteBrowserKey = browserPathKey.Replace("$BROWSER$", progId);
                    // OpenSubKey returns null when the ProgId class has no command key. The
                    // GetValue call that follows then throws, and the method returns "".
                    var kp = Registry.ClassesRoot.OpenSubKey(concreteBrowserKey, false);
                    var path = CleanifyBrowserPath(kp.GetValue(null) as string);
                    kp.Close();
                    return path;
                }
            }
            catch (Exception ex)
            {
                // Every failure collapses to an empty string, and the exception is neither logged
                // nor rethrown.
                return "";
            }
        }

        /// <summary>
        /// Returns the text between the first pair of double quotes. For example,
        /// "\"C:\\Apps\\b.exe\" \"%1\"" splits on the quote into "", "C:\\Apps\\b.exe", " ", "%1",
        /// "", and element 1 is returned. A value with no quote gives a one-element array, so
        /// url[1] throws IndexOutOfRangeException. Null input throws NullReferenceException.
        /// </summary>
        static string CleanifyBrowserPath(string p)
        {
            string[] url = p.Split('"');
            string cleanPath = url[1];
            return cleanPath;
        }

        private void ExecuteOpenRegistrationDetailsPopup()
        {
            this.IsDetailsPopupOpen = true;
        }

        /// <summary>
        /// The Model produces the clipboard content, and the popup then closes. There is no
        /// try/catch here, so if SetRegistrationDetailsClipboard throws, the exception goes to the
        /// command's caller and the popup stays open.
        /// </summary>
        private void ExecuteCopyRegistrationDetails()
        {
            this.Model.SetRegistrationDetailsClipboard();

            this.IsDetailsPopupOpen = false;
        }

        private void ExecuteCloseRegistrationDetailsPopup()
        {
            this.IsDetailsPopupOpen = false;
        }

        /// <summary>
        /// Hides the root window's close button, then switches the parent to the registration step.
        /// </summary>
        private void ExecuteBackCommand()
        {
            Root.IsCloseButtonVisible = false;
            Parent.CurrentStep = (int)BravaTiaWizardSteps.Registration;
        }

        /// <summary>
        /// IsOpen drives the cancel-confirmation popup. ExecuteClosePopup, through
        /// ClosePopupCommand, clears it.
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
