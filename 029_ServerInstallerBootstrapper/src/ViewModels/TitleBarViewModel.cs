/*
 * Backs the wizard's title bar. It holds the open state of a popup and exposes commands that open
 * or close that popup or exit the application. It also builds the title text from the installation
 * plan the model derives from the license. Cancel cancels nothing by itself: it opens the same
 * popup as OpenPopupCommand, and leaving is left to the Exit command.
 */
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using System.Windows.Input;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class TitleBarViewModel : ViewModelBase
    {
        #region members
        private bool _isOpen;
        #endregion

        #region Fundamentals
        [RelatedProperty("InstallState")]
        public bool ExitEnabled
        {
            get
            {
                // ExitCommand's predicate always returns true, so this is true whenever the
                // command has been created.
                return this.ExitCommand.CanExecute(this);
            }
        }

        #endregion

        #region Constructors

        public TitleBarViewModel(RootViewModelBase root)
            : base(root)
        {
            // OpenPopupCommand opens the popup; the popup can also be
            // opened through CancelCommand.
            OpenPopupCommand = new RelayCommand(param => this.ExecuteOpenPopup(), param => true);
			ClosePopupCommand = new RelayCommand(param => this.ExecuteClosePopup(), param => true);
            CancelCommand = new RelayCommand(param => this.ExecuteOpenPopup(), param => true);
            ExitCommand = new RelayCommand(param => this.Model.Application.Exit(), param => true);
        }

        #endregion

        #region Properties
        public bool IsOpen
        {
            get
            {
                return _isOpen;
            }

            set
            {
                // The change notification fires on every set, even when the value is unchanged.
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        public ICommand CancelCommand { get; private set; }
        public ICommand OpenPopupCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }

        public string InstallationText
        {
            get
            {
                // Reads InstallationPlanByLicense on each get, so the text follows the model's
                // current value.
                return "Fabrikam " + this.Model.InstallationPlanByLicense + " Installation";
            }
        }

        #endregion

        #region Methods

        private void ExecuteOpenPopup()
        {
            this.IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            this.IsOpen = false;
        }

        private void ExecuteExit()
        {
            this.Model.Application.Exit();
        }
        #endregion
    }
}
