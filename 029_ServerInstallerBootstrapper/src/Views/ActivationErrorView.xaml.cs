/*
 * Builds the activation error view and wires the status LED so that hovering over it opens its
 * popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Server.Installer.Bootstrapper.ViewModels;

namespace Server.Installer.Bootstrapper.Views
{
    /// <summary>
    ///     Interaction logic for ActivationErrorView.xaml
    /// </summary>
    public partial class ActivationErrorView : UserControl
    {
        public ActivationErrorView()
        {
            InitializeComponent();
            // Subscribing after InitializeComponent matters because the named controls exist only
            // once the XAML has loaded.
            LicGenStatusLedControl.MouseEnter += OnMouseEnter;
        }

        public void OnMouseEnter(object sender, MouseEventArgs e)
        {
            LicGenStatusPopup.IsOpen = true;
        }
    }


}
