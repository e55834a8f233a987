namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows;  
    using System.Windows.Controls;  
  
    /// <summary>  
    /// Interaction logic for OnlineActivationView.xaml  
    /// </summary>  
    public partial class OnlineActivationView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="OnlineActivationView"/> class.  
        /// </summary>  
        public OnlineActivationView()  
        {   
            // Apart from loading its markup, this view has no code-behind, so its behaviour is
            // defined in the XAML and its bindings.
            this.InitializeComponent();  
        }  
  
        #endregion  
  
    }  
}  
