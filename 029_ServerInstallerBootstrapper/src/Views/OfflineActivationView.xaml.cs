namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows;  
    using System.Windows.Controls;  
    using System.Windows.Input;  
  
    /// <summary>  
    /// Interaction logic for OfflineActivationView.xaml  
    /// </summary>  
    public partial class OfflineActivationView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="OfflineActivationView"/> class.  
        /// </summary>  
        public OfflineActivationView()  
        {   
            // Load the markup before subscribing, because LicGenStatusLedControl is only assigned
            // by InitializeComponent and would be null before it.
            this.InitializeComponent();  
            // Hovering the status light opens its popup on this page, in the same way as the
            // registration and license-redeemed pages.
            this.LicGenStatusLedControl.MouseEnter += this.OnMouseEnter;  
        }  
  
        #endregion  
  
        #region Methods  
  
        /// <summary>
        /// A handler of the 'mouseenter' event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        public void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // This handler only opens the popup. Nothing here closes it, and setting IsOpen to
            // true again while it is already open has no further effect.
            this.LicGenStatusPopup.IsOpen = true;
        }

        #endregion  
    }  
}  
