using System.Windows.Controls;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for InitializeView.xaml
    /// </summary>
    public partial class InitializeView : UserControl
    {
        public InitializeView()
        {
            InitializeComponent();
        }
    }
}
