/*
 * Holds the visibility of two buttons on the finish step. Both fields start true, so the buttons
 * show until code hides them. Every set raises a change notification, even when the value is
 * unchanged.
 */
using Server.Installer.Bootstrapper.Core;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class FinishViewModel : WizardStepViewModel
    {
        private bool _isEasyAdminButtonVisible = true;
        private bool _isCloseButtonVisible = true;

        public FinishViewModel(RootViewModelBase root)
            : base(root)
        {
        }

        public bool IsEasyAdminButtonVisible
        {
            get { return _isEasyAdminButtonVisible; }
            set { _isEasyAdminButtonVisible = value; OnPropertyChanged("IsEasyAdminButtonVisible"); }
        }

        public bool IsCloseButtonVisible
        {
            get { return _isCloseButtonVisible; }
            set { _isCloseButtonVisible = value; OnPropertyChanged("IsCloseButtonVisible"); }
        }
    }
}
