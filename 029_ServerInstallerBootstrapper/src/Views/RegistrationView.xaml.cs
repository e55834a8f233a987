namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows;  
    using System.Windows.Controls;  
    using System.Windows.Input;  
  
    /// <summary>  
    /// Interaction logic for RegistrationView.xaml  
    /// </summary>  
    public partial class RegistrationView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="RegistrationView" /> class.  
        /// </summary>  
        public RegistrationView()  
        {   
            // InitializeComponent must come first, because it assigns LicGenStatusLedControl;
            // subscribing to it earlier would fail on a null field.
            this.InitializeComponent();  
            // Entering the status light with the pointer opens the popup, matching the other pages
            // that show the light.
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
            // The popup is only ever opened from this class. IsOpen is never reset here, so
            // repeated hovering keeps it open.
            this.LicGenStatusPopup.IsOpen = true;
        }

        private void RegistrationView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        #endregion  
    }  
}  
