namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows;  
    using System.Windows.Controls;  
    using System.Windows.Input;  
  
    /// <summary>  
    /// Interaction logic for LicenseRedeemedView.xaml  
    /// </summary>  
    public partial class LicenseRedeemedView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="LicenseRedeemedView"/> class.  
        /// </summary>  
        public LicenseRedeemedView()  
        {   
            // InitializeComponent must run first, because it creates the LicGenStatusLedControl
            // and LicGenStatusPopup fields used below; before that call they are null.
            this.InitializeComponent();  
            // The status light's popup opens when the pointer enters the light, so the status
            // detail shows on hover without a click.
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
            // This only ever opens the popup. Nothing in this class sets IsOpen back to false, so
            // re-entering while it is already open changes nothing.
            this.LicGenStatusPopup.IsOpen = true;
        }

        #endregion  
    }  
}  
