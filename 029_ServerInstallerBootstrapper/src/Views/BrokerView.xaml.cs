/*
 * Builds the broker view and forwards each popup's Closed event to a matching view-model command,
 * passing no parameter.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Server.Installer.Bootstrapper.ViewModels;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for BrokerView.xaml
    /// </summary>
    public partial class BrokerView
    {
        public BrokerView ()
        {
            InitializeComponent();
        }


        /// <summary>
        /// The cast assumes DataContext is a BrokerViewModel; any other type throws
        /// InvalidCastException, and null throws NullReferenceException.
        /// </summary>
        private void LicenseManagersPopup_OnClosed(object sender, System.EventArgs e)
        {
            ((BrokerViewModel) DataContext).CloseLicenseManagersCommand.Execute(null);
        }

        private void InstallBrokerPopup_OnClosed(object sender, System.EventArgs e)
        {
            ((BrokerViewModel) DataContext).CloseInstallBrokerPopupCommand.Execute(null);
        }
    }
}
