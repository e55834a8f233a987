/*
 * Drives the welcome step shown for an upgrade. It shows the existing database details read from
 * the model, offers a cancel popup with an exit option, and moves the wizard to the terms step
 * when the user continues. Which details appear depends on the model's database type. A Firebird
 * installation shows only the database text, any other non-empty type shows labelled server and
 * database names, and an empty type shows none of them.
 */
using System.Windows.Input;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class UpgradeWelcomeViewModel : WizardStepViewModel
    {
        #region Members
            private bool _isOpen;
        private bool _isDbTextVisible;
        private bool _isServerNameVisible;
        private bool _isDatabaseNameVisible;
        private bool _isDowngradePopupOpen;
        #endregion
        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="UpgradeWelcomeViewModel"/> class.</summary>
        public UpgradeWelcomeViewModel(RootViewModelBase root)
            : base(root)
        {
            // Cancel only opens the popup; leaving the installer happens through ExitCommand,
            // which calls the application's Exit.
            CancelCommand = new RelayCommand(param => this.ExecuteOpenPopup());
            ExitCommand = new RelayCommand(param => this.Model.Application.Exit());
            ClosePopupCommand = new RelayCommand(param => this.ExecuteClosePopup());
            InstallCommand = new RelayCommand(param => this.InstallExecute());
        }

        #region Properties

        public ICommand InstallCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }

        public string WelcomeHeaderText
        {
            get
            {
                return "Welcome to Fabrikam " + this.Model.InstallationPlanByLicense + " Setup"; ;
            }
        }

        /// <summary>
        /// Holds the open state of the cancel confirmation popup; the notification fires on every
        /// set.
        /// </summary>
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

        public bool IsDbTextVisible
        {
            get
            {
                var dbType = Model.DatabaseType;
                // The comparison is exact and case-sensitive, so "firebird" counts as another type
                // and shows the server and database names instead.
                if (!string.IsNullOrEmpty(dbType) && dbType == "Firebird")
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsServerNameVisible
        {
            get
            {
                var dbType = Model.DatabaseType;
                if (!string.IsNullOrEmpty(dbType) && dbType != "Firebird")
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsDatabaseNameVisible
        {
            get
            {
                var dbType = Model.DatabaseType;
                if (!string.IsNullOrEmpty(dbType) && dbType != "Firebird")
                {
                    return true;
                }
                return false;
            }
        }

        public string DbText
        {
            get
            {
                // Shows the bare database name, unlike DatabaseName below, which adds a label in
                // front.
                return Model.DatabaseName;
            }
        }

        public string ServerName
        {
            get
            {
                // With an empty model value this still returns the label alone, e.g. "Server name:
                // ".
                return "Server name: " + Model.ServerName;
            }
        }

        public string DatabaseName
        {
            get
            {
                return "Database name: " + Model.DatabaseName;
            }
        }
        #endregion
        #endregion

        #region Members

        private void InstallExecute()
        {
            // Jumps straight to the terms step by index, so Parent must have been set through
            // WizardViewModel.AddStep before this runs.
            this.Parent.CurrentStep = (int)WizardStepsEnum.TermsAndConditions;
        }

        private void ExecuteOpenPopup()
        {
            this.IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            this.IsOpen = false;
        }

        #endregion
    }
}
