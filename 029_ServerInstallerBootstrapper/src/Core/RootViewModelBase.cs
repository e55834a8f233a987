using System.Windows.Input;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using log4net;

namespace Server.Installer.Bootstrapper.Core
{
    /// <summary>
    /// View model of root window.
    /// </summary>
    public class RootViewModelBase : Core.Fundamentals.PropertyNotifyBase
    {
        private System.Windows.Input.ICommand _exitCommand;
        /// <summary>
        /// On top left one of the Main Dialogs which is visible.
        /// </summary>
        private bool _isCloseButtonVisible;
        private bool _isOpen;
        private string _installationPlanText;


        /// <summary>
        /// Initializes a new instance of the <see cref="RootViewModelBase"/> class.
        /// </summary>
        public RootViewModelBase()
        {
            // Every command's can-execute returns true, so the commands are never disabled.
            OpenPopupCommand = new RelayCommand(_ => ExecuteOpenPopup(), _ => true);
            ClosePopupCommand = new RelayCommand(_ => ExecuteClosePopup(), _ => true);
            // Cancel and Exit behave the same way. Both need Model to be set first, or they throw.
            CancelCommand = new RelayCommand(_ => this.Model.Application.Exit(), _ => true);
            ExitCommand = new RelayCommand(_ => Model.Application.Exit(), _ => true);
            
            
            IsCloseButtonVisible = false;
        }

        /// <summary>
        /// Gets model
        /// </summary>
        public Model Model { get; internal set; }

        /// <summary>
        /// Gets the current installation state.
        /// </summary>
        public InstallState InstallState
        {
            // Throws if Model has not been assigned yet.
            get { return Model.InstallStateProperty.Value;}
        }

        /// <summary>
        /// Called in the MainWindow constructor.
        /// </summary>
        public virtual void Initialize()
        {
            // Model must be assigned before this call.
            Model.InstallStateProperty.AddOwner(this);
        }

        /// <summary>
        /// Gets command to Cancel exit program in welcome/options and prerequisite dialogs.
        /// </summary>
        public ICommand CancelCommand { get; private set; }
        /// <summary>
        /// Gets command to open popup dialog.
        /// </summary>
        public ICommand OpenPopupCommand { get; private set; }

        /// <summary>
        /// Gets command to close popup dialog.
        /// </summary>
        public ICommand ClosePopupCommand { get; private set; }

        /// <summary>
        /// Gets command to close application.
        /// </summary>
        public ICommand ExitCommand { get; private set; }

        /// <summary>
        /// Gets or sets IsOpen flag for the popup dialog.
        /// </summary>
	    public bool IsOpen
	    {
	        get { return _isOpen; }
	        set
	        {
	            _isOpen = value;
                OnPropertyChanged("IsOpen");
	        }
	    }

        public bool IsCloseButtonVisible
        {
	        get { return _isCloseButtonVisible; }
	        set {
	            _isCloseButtonVisible = value;
                OnPropertyChanged("IsCloseButtonVisible");
	        }
        }

        private void ExecuteOpenPopup()
        {
            IsOpen = true;
        }

        private void ExecuteClosePopup()
        {
	        IsOpen = false;
        }

        private void ExecuteExit()
        {
            Model.Application.Exit();
        }

        /// <summary>
        /// A non-empty assigned text overrides the title; otherwise the title is built from Model
        /// each time it is read. Setting null or an empty string brings back the built title.
        /// </summary>
        public string InstallationPlanText
        {
            get
            {
                if (!string.IsNullOrEmpty(_installationPlanText))
                {
                    return _installationPlanText;
                }
                // Changes to the Model values raise no notification here, so bound views show the
                // new title only after this property is raised again.
                return string.Format("BravaTia {0} Installation {1}", Model.InstallationPlanByLicense, Model.Version);
            }
            set {
                 _installationPlanText = value;
                OnPropertyChanged("InstallationPlanText");
            }
        }
    }
}
