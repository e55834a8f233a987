/*
 * Code-behind for the upgrade welcome view; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for UpgradeWelcomeView.xaml
    /// </summary>
    public partial class UpgradeWelcomeView : UserControl
    {
        public UpgradeWelcomeView()
        {
            InitializeComponent();
        }
    }
}
