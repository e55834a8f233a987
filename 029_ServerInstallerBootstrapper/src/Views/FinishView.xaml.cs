/*
 * Builds the finish view from its XAML; the code-behind adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for FinishView.xaml
    /// </summary>
    public partial class FinishView : UserControl
    {
        public FinishView ()
        {
            InitializeComponent();
        }
    }
}
