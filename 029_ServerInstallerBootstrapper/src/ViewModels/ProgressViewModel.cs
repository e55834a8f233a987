/*
 * Drives the wizard's install progress step and the service-account prompt that comes before
 * planning an install. The constructor subscribes to five bootstrapper engine events. The cache,
 * execute and overall progress handlers all write the same Progress value, and each answers the
 * engine with Cancel while InstallState is ApplyingCancel, otherwise Ok. The text properties
 * choose their wording from Model.LaunchAction and InstallState. Credential validation tries the
 * domain first and then the local machine, and reports failure through INotifyDataErrorInfo. Only
 * valid credentials are copied to the Model before the install is planned.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Server.Installer.Bootstrapper.Core;
using Server.Installer.Bootstrapper.Core.Fundamentals;
using Server.Installer.Bootstrapper.Views.Controls;
using Server.Installer.Bootstrapper.LicenseManagement;
using Server.Installer.Bootstrapper.ViewModels;

namespace Server.Installer.Bootstrapper.ViewModels
{
    public class ProgressViewModel : WizardStepViewModel, INotifyDataErrorInfo
    {
        private int _progress;
        private string _message;
        private Cursor _storedCursor;
        private bool _cancelClicked = false;
        private bool _isAuthenticationPopupOpen;
        private string _accountName;
        private string _password;
        private Visibility _leftMenuVisibility;
        public ProgressViewModel(RootViewModelBase root)
          : base(root)
        {
            // The handlers are attached in the constructor, so progress is tracked from the first
            // event raised after this step is created.
            Model.Application.PlanBegin += OnPlanBegin;
            Model.Application.CacheAcquireProgress += OnCacheAcquireProgress;
            Model.Application.ExecuteMsiMessage += OnExecuteMsiMessage;
            Model.Application.ExecuteProgress += OnApplyExecuteProgress;
            Model.Application.Progress += OnApplyProgress;

            ValidateCredentialsCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteValidateCredentialsCommand(param);
            }));

            CancelCommand = new RelayCommand(new Action<object>((param) =>
            {
                ExecuteCancelCommand();
            }));

            // A non-empty server executable path marks an upgrade, which InstallerSessionMode
            // reports before it looks at any license.
            if (!string.IsNullOrEmpty(Model.ServerExecutablePath))
            {
                IsUpgradeMode = true;
            }
            IsAuthenticationPopupOpen = false;
            AccountName = (Environment.UserDomainName + "\\" + Environment.UserName);
        }

        public ICommand ValidateCredentialsCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public WizardStepsEnum PreviousStep { get; set; }
        [RelatedProperty("InstallState")]
        public Visibility LeftMenuVisibility
        {
            get
            {
                // Collapsed for Uninstall and Repair; every other action, Install included, shows
                // the menu.
                if (Model.LaunchAction == LaunchAction.Uninstall ||
                    Model.LaunchAction == LaunchAction.Repair)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        public bool IsUpgradeMode { get; set; }
        [RelatedProperty("InstallState")]
        public string InstallingText
        {
            get
            {
                // While cancelling, Install gets the rollback-installation text and every other
                // action, Repair included, gets the rollback-uninstallation text. Outside a
                // cancel, any action other than Install, Uninstall or Repair gives an empty
                // string.
                if (InstallState != Core.InstallState.ApplyingCancel)
                {
                    if (Model.LaunchAction == LaunchAction.Install)
                        return "Installation in process";
                    else if (Model.LaunchAction == LaunchAction.Uninstall)
                        return "Uninstallation in process";
                    else if (Model.LaunchAction == LaunchAction.Repair)
                        return "Repairing in process";
                    else return string.Empty;
                }
                else
                {
                    if (Model.LaunchAction == LaunchAction.Install)
                        return "Please wait while the Setup rollbacks installation.";
                    else
                        return "Please wait while the Setup rollbacks uninstallation.";
                }
            }
        }
        [RelatedProperty("InstallState")]
        public string DescriptionText
        {
            get
            {
                // Branches the same way as InstallingText, but the normal texts name the plan
                // taken from Model.InstallationPlanByLicense.
                if (InstallState != Core.InstallState.ApplyingCancel)
                {
                    if (Model.LaunchAction == LaunchAction.Install)
                        return "Please wait while BravaTia " + Model.InstallationPlanByLicense + " is installed";
                    else if (Model.LaunchAction == LaunchAction.Uninstall)
                        return "Please wait while BravaTia " + Model.InstallationPlanByLicense + " is uninstalled";
                    else if (Model.LaunchAction == LaunchAction.Repair)
                        return "Please wait while BravaTia " + Model.InstallationPlanByLicense + " is repaired";
                    else return string.Empty;
                }
                else
                {
                    if (Model.LaunchAction == LaunchAction.Install)
                        return "Please wait while the Setup rollbacks installation.";
                    else
                        return "Please wait while the Setup rollbacks uninstallation.";
                }
            }
        }

        /// <summary>
        /// Both setters skip the notification when the value is unchanged, so repeated equal
        /// reports cause no refresh.
        /// </summary>
        public int Progress { get { return _progress; } set { if (_progress != value) { _progress = value; OnPropertyChanged("Progress"); } } }
        public string Message { get { return _message; } set { if (_message != value) { _message = value; OnPropertyChanged("Message"); } } }

        public InstallationSession InstallerSessionMode
        {
            get
            {
                // Upgrade mode takes priority over any license file.
                if (IsUpgradeMode) return InstallationSession.Upgrade;

                var activeLicense = Model.GetActiveLicenseFile();
                // A null or empty key means no active license file, and the result falls through
                // to Initial. With a key, any of the four listed statuses gives
                // InitialActiveLicense and any other status gives Initial. For example, a Trial
                // license with a non-empty key yields InitialActiveLicense.
                if (!string.IsNullOrEmpty(activeLicense.Key))
                {
                    var licenseInfo = activeLicense.Value;
                    if ( licenseInfo.Status == BravaTia.LicenseManager.Enums.LicenseStatus.NotStarted ||
                        licenseInfo.Status == BravaTia.LicenseManager.Enums.LicenseStatus.Trial ||
                        licenseInfo.Status == BravaTia.LicenseManager.Enums.LicenseStatus.Valid ||
                        licenseInfo.Status == BravaTia.LicenseManager.Enums.LicenseStatus.ValidExpired)
                    {
                        return InstallationSession.InitialActiveLicense;
                    }
                }

                return InstallationSession.Initial;
            }
        }

        public bool IsAuthenticationPopupOpen
        {
            get { return _isAuthenticationPopupOpen; }
            set
            {
                _isAuthenticationPopupOpen = value;
                OnPropertyChanged("IsAuthenticationPopupOpen");
            }
        }

        public string AccountName
        {
            get { return _accountName; }
            set
            {
                _accountName = value;
                OnPropertyChanged("AccountName");
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        #region Private Methods

        void OnPlanBegin(object sender, PlanBeginEventArgs e)
        {
            // Adjust message text in Apply progress view (for Install or Modify) one time before plan start.
            if (Model.LaunchAction == LaunchAction.Install)
            {
                Message = "Planning installation...";
                // Progress starts at 2 in both branches. Every action other than Install, Repair
                // included, gets the uninstallation wording.
                Progress = 2;
            }
            else
            {
                Message = "Planning uninstallation...";
                Progress = 2;
            }
        }

        private void OnCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            CheckCancel();
            // Answering Cancel in a progress callback tells the bootstrapper engine to stop; each
            // progress handler repeats this same check.
            e.Result = InstallState == Core.InstallState.ApplyingCancel ? Result.Cancel : Result.Ok;

            // A report of 0 is ignored, so the bar keeps its last value (for example 2 from
            // planning) instead of dropping back.
            if (e.OverallPercentage > 0)
            {
                Progress = e.OverallPercentage;
            }
        }

        private void OnExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            // A message that contains either pattern is replaced by fixed text; every other MSI
            // message is shown as received.
            if (e.Message.Contains("1: 2 2: 1") || e.Message.Contains("1: 2 2: 0"))
            {
                Message = "Updating components registration information...";
            }
            else
            {
                Message = e.Message;
            }

            CheckCancel();

            e.Result = InstallState == Core.InstallState.ApplyingCancel ? Result.Cancel : Result.Ok;
        }

        private void OnApplyProgress(object sender, ProgressEventArgs e)
        {
            CheckCancel();
            e.Result = InstallState == Core.InstallState.ApplyingCancel ? Result.Cancel : Result.Ok;

            if (e.OverallPercentage > 0)
            {
                Progress = e.OverallPercentage;
            }
        }

        private void OnApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            CheckCancel();
            e.Result = InstallState == Core.InstallState.ApplyingCancel ? Result.Cancel : Result.Ok;

            if (e.OverallPercentage > 0)
            {
                Progress = e.OverallPercentage;
            }
        }

        private void CheckCancel()
        {
        }

        private void ExecuteValidateCredentialsCommand(object parameter)
        {
            IsBusy = true;
            StoredCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            bool isValid = false;

            HasErrors = false;
            try
            {
                // Domain validation runs first. If constructing or querying the domain context
                // throws, the empty catch leaves isValid false and the local machine check
                // follows.
                using (var context = new PrincipalContext(ContextType.Domain))
                {
                    isValid = context.ValidateCredentials(AccountName, Password);
                }
            }
            catch (Exception) { }

            if (!isValid)
            {
                try
                {
                    using (var context = new PrincipalContext(ContextType.Machine))
                    {
                        isValid = context.ValidateCredentials(AccountName, Password);
                    }
                }
                catch (Exception) { }
            }

            if (!isValid)
            {
                // Raising ErrorsChanged for both bound properties prompts the view to query
                // GetErrors, which now returns the message for each. The popup stays open for
                // another attempt.
                HasErrors = true;

                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs("AccountName"));
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs("Password"));

                IsBusy = false;
                Mouse.OverrideCursor = StoredCursor;
                return;
            }

            // Only credentials that passed one of the two checks reach the Model, and only after
            // that is the install planned.
            Model.ServiceAccountName = AccountName;
            Model.ServiceAccountPassword = Password;
            HasErrors = false;
            IsAuthenticationPopupOpen = false;

            Model.PlanAction(LaunchAction.Install);

            IsBusy = false;
            Mouse.OverrideCursor = StoredCursor;
        }

        private void ExecuteCancelCommand()
        {
            IsAuthenticationPopupOpen = false;
            // Goes back to whichever step the caller put in PreviousStep. That is the step enum's
            // default unless it was set first.
            Parent.CurrentStep = (int)PreviousStep;
        }

        public IEnumerable GetErrors(string propertyName)
        {
            // Under INotifyDataErrorInfo, null means no errors. While HasErrors is set, every
            // named property gets the same single message.
            if (string.IsNullOrEmpty(propertyName) || !HasErrors)
            {
                return null;
            }

            var errorList = new List<string>();
            errorList.Add("Invalid credentials.");

            return errorList;
        }

        /// <summary>
        /// Reset to false at the start of each validation attempt and set to true only when both
        /// checks fail.
        /// </summary>
        public bool HasErrors { get; set; }
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        #endregion
    }
}
