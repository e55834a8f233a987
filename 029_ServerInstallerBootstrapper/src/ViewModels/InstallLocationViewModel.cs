using Server.Installer.Bootstrapper.Core;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class InstallLocationViewModel : WizardStepViewModel
    {
        public InstallLocationViewModel(RootViewModelBase root)
            : base(root)
        {
        }
    }
}
