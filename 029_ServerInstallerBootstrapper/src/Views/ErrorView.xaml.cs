using System.Windows.Controls;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for ErrorView.xaml
    /// </summary>
    public partial class ErrorView : UserControl
    {
        public ErrorView()
        {
            InitializeComponent();
        }
    }
}
