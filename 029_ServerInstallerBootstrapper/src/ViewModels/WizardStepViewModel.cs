/*
 * Base for each wizard step. It gives the step the root view model, the owning wizard (set by
 * WizardViewModel.AddStep), a slot for saving the mouse cursor, and a busy flag that subclasses
 * use to reject re-entrant commands.
 */
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Server.Installer.Bootstrapper.Core;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class WizardStepViewModel : ViewModelBase
    {
        #region Constructors

        /// <summary>Initializes a new instance of the WizardStepViewModel class.</summary>
        public WizardStepViewModel(RootViewModelBase root)
            : base(root)
        {
            this.Root = root;
	        IsBusy = false;
        }

        #endregion

        #region Properties

        public WizardViewModel Parent { get; internal set; }
        public RootViewModelBase Root { get; private set; }
        public Cursor StoredCursor { get; set; }

	    protected bool IsBusy { get; set; }

        #endregion
    }
}
