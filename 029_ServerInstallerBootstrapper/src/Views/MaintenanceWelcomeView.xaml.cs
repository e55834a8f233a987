namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows.Controls;  
  
    /// <summary>  
    /// Interaction logic for MaintenanceWelcomeView.xaml  
    /// </summary>  
    public partial class MaintenanceWelcomeView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="MaintenanceWelcomeView" /> class.  
        /// </summary>  
        public MaintenanceWelcomeView()  
        {   
            // This view has no code-behind logic beyond loading its markup, so whatever it shows
            // and does comes from the XAML and its data context.
            this.InitializeComponent();  
        }  
  
        #endregion  
    }  
}  
