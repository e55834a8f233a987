/*
 * Holds the open state of two popups on a wizard page and raises a change notification on each
 * set, so bound views show or hide them. Each close command only clears its own flag. Opening is
 * left to whatever code sets a property to true.
 */
using System.Windows.Input;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;

namespace Server.Installer.Bootstrapper.ViewModels
{
    /// <summary>
    /// Page shown after a licence was saved (ThankYou/Completion); its popups close through these
    /// commands.
    /// </summary>
    public class BrokerViewModel : WizardStepViewModel
    {
        private bool _isLicenseManagersPopupOpen;
        private bool _isInstallBrokerPopupOpen;

        public BrokerViewModel(RootViewModelBase root)
            : base(root)
        {
            // The commands assign through the properties, not the fields, so the notification
            // fires; writing the field directly would leave a bound popup open.
            CloseLicenseManagersCommand = new RelayCommand(param => IsLicenseManagersPopupOpen = false);
            CloseInstallBrokerPopupCommand = new RelayCommand(param => IsInstallBrokerPopupOpen = false);
        }

        public ICommand CloseLicenseManagersCommand { get; private set; }
        public ICommand CloseInstallBrokerPopupCommand { get; private set; }

        public bool IsLicenseManagersPopupOpen
        {
            get { return _isLicenseManagersPopupOpen; }
            set { _isLicenseManagersPopupOpen = value; OnPropertyChanged("IsLicenseManagersPopupOpen"); }
        }

        public bool IsInstallBrokerPopupOpen
        {
            get { return _isInstallBrokerPopupOpen; }
            set { _isInstallBrokerPopupOpen = value; OnPropertyChanged("IsInstallBrokerPopupOpen"); }
        }
    }
}
