/*
 * Empty view model that only passes the root view model to ViewModelBase and adds no state or
 * commands.
 */
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class LedControlViewModel : ViewModelBase
    {
        public LedControlViewModel(RootViewModelBase root) : base(root)
        {

        }
    }
}
