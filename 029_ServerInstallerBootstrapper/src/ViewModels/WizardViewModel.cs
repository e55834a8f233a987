/*
 * Holds the wizard's current step index, the list of step view models and the Back, Next and
 * Cancel commands. Steps join through AddStep, which also sets each step's Parent so the step can
 * change CurrentStep itself. CurrentStep refuses to leave the registration, finish or
 * installation-error step for the progress step: it shows progress briefly and then switches back.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.Views;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class WizardViewModel : ViewModelBase
    {
        private int _currentStep;

        #region Properties

        public int CurrentStep
        {
            get { return _currentStep; }
            set
            {
                // For example, on Registration, setting Progress stores Progress and notifies. A
                // thread-pool task then goes back through the UI dispatcher and sets Registration
                // again, and that nested set takes the plain branch. Finish and InstallationError
                // behave the same way.
                if (_currentStep == (int)WizardStepsEnum.Registration && value == (int)WizardStepsEnum.Progress)
                {
                    _currentStep = value;
                    OnPropertyChanged("CurrentStep");
                    Task.Factory.StartNew(() => { this.Model.Application.Dispatcher.Invoke(() => { CurrentStep = (int)WizardStepsEnum.Registration; }); });
                }
                else if (_currentStep == (int)WizardStepsEnum.Finish && value == (int)WizardStepsEnum.Progress)
                {
                    _currentStep = value;
                    OnPropertyChanged("CurrentStep");
                    Task.Factory.StartNew(() => { this.Model.Application.Dispatcher.Invoke(() => { CurrentStep = (int)WizardStepsEnum.Finish; }); });
                }
                else if (_currentStep == (int)WizardStepsEnum.InstallationError && value == (int)WizardStepsEnum.Progress)
                {
                    _currentStep = value;
                    OnPropertyChanged("CurrentStep");
                    Task.Factory.StartNew(() => { this.Model.Application.Dispatcher.Invoke(() => { CurrentStep = (int)WizardStepsEnum.InstallationError; }); });
                }
                else
                {
                    _currentStep = value;
                    OnPropertyChanged("CurrentStep");
                }
            }
        }

        public IList<ViewModelBase> StepViewModels { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand BackCommand { get; private set; }

        public ICommand NextCommand { get; private set; }

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the WizardViewModel class.</summary>
        public WizardViewModel(RootViewModelBase root) : base(root)
        {
            this.StepViewModels = new Collection<ViewModelBase>();

            // Cancel only changes the model's install state to Canceled; it does not move the
            // wizard.
            this.CancelCommand = new RelayCommand(param => this.Model.InstallState = InstallState.Canceled,
                param => true);

            this.BackCommand = new RelayCommand(param => this.CurrentStep--,
                param => this.CurrentStep > 0);

            // Next always allows incrementing, with no check against the number of steps.
            this.NextCommand = new RelayCommand(param => this.CurrentStep++,
                param => true);
        }

        public void AddStep(WizardStepViewModel step)
        {
            this.StepViewModels.Add(step);
            // Parent is set after the step joins the list; steps that navigate through Parent need
            // this call before their commands run.
            step.Parent = this;
        }

        #endregion

        public string InstallationPlanText
        {
            get
            {
                return "Fabrikam " + this.Model.InstallationPlanByLicense;
            }
        }
    }
}
