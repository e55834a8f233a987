/*
 * Wizard step that adds nothing to WizardStepViewModel; only its type tells it apart.
 */
using Server.Installer.Bootstrapper.Core;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class InitializeViewModel : WizardStepViewModel
    {
        public InitializeViewModel(RootViewModelBase root)
            : base(root)
        {
        }
    }
}
