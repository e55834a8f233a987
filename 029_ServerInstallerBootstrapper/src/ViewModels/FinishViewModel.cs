using Server.Installer.Bootstrapper.Core;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class FinishViewModel : WizardStepViewModel
    {
        private bool _isEasyAdminButtonVisibale = true;
        private bool _isCloseButtonVisibale = true;

        public FinishViewModel(RootViewModelBase root)
            : base(root)
        {
        }

        public bool IsEasyAdminButtonVisibale
        {
            get { return _isEasyAdminButtonVisibale; }
            set { _isEasyAdminButtonVisibale = value; OnPropertyChanged("IsEasyAdminButtonVisibale"); }
        }

        public bool IsCloseButtonVisibale
        {
            get { return _isCloseButtonVisibale; }
            set { _isCloseButtonVisibale = value; OnPropertyChanged("IsCloseButtonVisibale"); }
        }
    }
}
