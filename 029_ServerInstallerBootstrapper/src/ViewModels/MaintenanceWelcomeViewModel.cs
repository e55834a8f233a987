/*
 * Drives the maintenance step of the installer wizard: the user picks repair or uninstall and
 * presses Next. Repair is planned at once, while uninstall first opens a confirmation popup, and
 * only its UninstallCommand does the planning. Both paths move the parent wizard to the
 * installation welcome step before asking the model to plan the matching launch action. The cancel
 * popup and the uninstall confirmation popup are each driven by a bool property that raises change
 * notification.
 */
namespace Server.Installer.Bootstrapper.ViewModels
{
    using System.Windows.Input;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using Server.Installer.Bootstrapper.Core;
    using Server.Installer.Bootstrapper.Core.Fundamentals;

    /// <summary>
    /// The welcome step page view model.
    /// </summary>
    public class MaintenanceWelcomeViewModel : WizardStepViewModel
    {
        #region Ctors

        /// <summary>
        /// Initializes a new instance of the MaintenanceWelcomeViewModel class.
        /// </summary>
        public MaintenanceWelcomeViewModel(RootViewModelBase root)
            : base(root)
        {
            // Cancel only opens the exit confirmation popup; the installer is left only through
            // ExitCommand, which calls the application's Exit.
            CancelCommand = new RelayCommand(param => ExecuteOpenPopup());
            ExitCommand = new RelayCommand(o => Model.Application.Exit());
            ClosePopupCommand = new RelayCommand(param => ExecuteClosePopup());
            // The can-execute predicate always returns true, so the command itself never disables
            // Next.
            NextCommand = new RelayCommand(param => ExecuteNext(), param => true);
            OpenUninstallPopupCommand = new RelayCommand(param => ExecuteOpenUninstallPopup());
            CloseUninstallPopupCommand = new RelayCommand(param => ExecuteCloseUninstallPopup());
            UninstallCommand = new RelayCommand(param => PerformUninstall());

            // Repair is the default choice; setting it through the property raises the change
            // notification so bindings see it.
            IsRepairSelected = true;
        }

        #endregion //END OF - Ctors

        #region Properties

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
        /// Gets the next command.
        /// </summary>
        public ICommand NextCommand { get; private set; }

        /// <summary>
        /// Gets the open uninstall popup command.
        /// </summary>
        public ICommand OpenUninstallPopupCommand { get; private set; }

        /// <summary>
        /// Gets the close uninstall popup command.
        /// </summary>
        public ICommand CloseUninstallPopupCommand { get; private set; }

        /// <summary>
        /// Gets the uninstall command.
        /// </summary>
        public ICommand UninstallCommand { get; private set; }

        public bool IsRepairSelected
        {
            get
            {
                return _isRepairSelected;
            }

            set
            {
                _isRepairSelected = value;
                OnPropertyChanged("IsRepairSelected");
            }
        }

        public bool IsUninstallSelected
        {
            get
            {
                return _isUninstallSelected;
            }

            set
            {
                _isUninstallSelected = value;
                OnPropertyChanged("IsUninstallSelected");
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

        public bool IsUninstallPopupOpen
        {
            get
            {
                return _isUninstallPopupOpen;
            }

            set
            {
                _isUninstallPopupOpen = value;
                OnPropertyChanged("IsUninstallPopupOpen");
            }
        }

        /// <summary>
        /// Built again on every read from Model.InstallationPlanByLicense; no change notification
        /// is raised for it, so a bound view shows the plan value current at the time it reads.
        /// </summary>
        public string UninstallPopupHeaderText
        {
            get
            {
                return "You are about to uninstall BravaTia " + Model.InstallationPlanByLicense;
            }
        }

        #endregion //END OF - Properties

        #region Private methods

        /// <summary>
        /// Carries out the selected maintenance action.
        /// </summary>
        private void ExecuteNext()
        {
            // The close button is hidden before either branch runs, even for the uninstall branch,
            // which only opens a popup and stays on this step.
            Root.IsCloseButtonVisible = false;

            // The two flags are checked independently: if both were true, repair would be planned
            // and the uninstall popup would also open.
            if (_isRepairSelected)
            {
                PerformRepair();
            }

            if (_isUninstallSelected)
            {
                ExecuteOpenUninstallPopup();
            }
        }
        
        private void PerformRepair()
        {
            // The step changes before PlanAction is called, so the wizard is already on the
            // installation welcome step when planning starts.
            Parent.CurrentStep = (int)WizardStepsEnum.InstallationWelcome;
            Model.PlanAction(LaunchAction.Repair);
        }

        private void PerformUninstall()
        {
            // Follows the same order as repair; this is reached only through UninstallCommand,
            // after the confirmation popup.
            Parent.CurrentStep = (int)WizardStepsEnum.InstallationWelcome;
            Model.PlanAction(LaunchAction.Uninstall);
        }

        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            IsOpen = false;
        }

        private void ExecuteOpenUninstallPopup()
        {
            IsUninstallPopupOpen = true;
        }

        private void ExecuteCloseUninstallPopup()
        {
            IsUninstallPopupOpen = false;
        }
        #endregion //END OF - Private methods

        #region Fields

        private bool _isRepairSelected;

        private bool _isUninstallSelected;

        private bool _isOpen;

        private bool _isUninstallPopupOpen;
        #endregion //END OF - Fields
    }
}
