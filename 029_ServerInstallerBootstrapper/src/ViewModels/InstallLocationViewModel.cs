/*
 * Drives the wizard's install-folder page: commands bound in the view call private handlers that
 * change page state or the shared Model. Browse opens a folder dialog and writes the choice back
 * through InstallDirectory, which raises change notification for the binding. Cancel only opens a
 * confirmation popup through IsOpen; Exit in that popup ends the application, and ClosePopup hides
 * it again. Install moves the parent wizard to the Progress step, hides the root close button,
 * then asks the Model to plan an install. Back returns to the Welcome step.
 */
using System;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;

namespace Server.Installer.Bootstrapper.ViewModels
{
    /// <summary>
    /// Install folder page of a fresh install: the folder is the Burn variable InstallFolder, and
    /// Install plans the install.
    /// </summary>
    public class InstallLocationViewModel : WizardStepViewModel
    {
        private bool _isOpen;

        public InstallLocationViewModel(RootViewModelBase root)
            : base(root)
        {
            CancelCommand = new RelayCommand(param => this.ExecuteOpenPopup());
            ExitCommand = new RelayCommand(param => this.Model.Application.Exit());
            ClosePopupCommand = new RelayCommand(param => this.ExecuteClosePopup());
            BrowseCommand = new RelayCommand(param => this.ExecuteBrowse());
            InstallCommand = new RelayCommand(param => this.InstallExecute());
            BackCommand = new RelayCommand(param => this.Parent.CurrentStep = (int)WizardStepsEnum.Welcome);
        }

        public ICommand CancelCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }
        public ICommand BrowseCommand { get; private set; }
        public ICommand InstallCommand { get; private set; }
        public ICommand BackCommand { get; private set; }

        /// <summary>
        /// The Model's setter refuses a path that is not a drive path, so the page keeps the last
        /// valid folder.
        /// </summary>
        public string InstallDirectory
        {
            get { return this.Model.InstallDirectory; }
            set
            {
                this.Model.InstallDirectory = value;
                OnPropertyChanged("InstallDirectory");
            }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                _isOpen = value;
                OnPropertyChanged("IsOpen");
            }
        }

        private void ExecuteBrowse()
        {
            // Seeding SelectedPath with the current folder makes the dialog open on it.
            var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = InstallDirectory };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // If the Model's setter throws, OnPropertyChanged in InstallDirectory is
                    // skipped, so the binding keeps showing the previous folder.
                    InstallDirectory = dlg.SelectedPath;
                }
                catch (ApplicationException e)
                {
                    // A refused folder (e.g. a network share) leaves the last valid one on the page.
                    Model.Engine.Log(LogLevel.Standard, string.Format("InstallLocationViewModel.ExecuteBrowse: {0}: {1}", dlg.SelectedPath, e.Message));
                }
            }
        }

        private void InstallExecute()
        {
            // The page switches to Progress and the close button is hidden before planning starts,
            // so the user sees progress as soon as PlanAction is called.
            this.Parent.CurrentStep = (int)WizardStepsEnum.Progress;
            this.Root.IsCloseButtonVisible = false;
            this.Model.PlanAction(LaunchAction.Install);
        }

        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
            IsOpen = false;
        }
    }
}
