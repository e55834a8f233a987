using System.Windows.Controls;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for InstallLocationView.xaml
    /// </summary>
    public partial class InstallLocationView : UserControl
    {
        /// <summary>
        /// Holds no logic; the install folder page is built entirely from its markup.
        /// </summary>
        public InstallLocationView ()
        {
            InitializeComponent(); // Creates the view
        }
    }
}
