namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows.Controls;  
  
    /// <summary>  
    /// Interaction logic for RootView.xaml  
    /// </summary>  
    public partial class RootView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="RootView" /> class.  
        /// </summary>  
        public RootView()  
        {   
            // This view only loads its markup, so its layout and any switching between pages come
            // from the XAML and its bindings.
            this.InitializeComponent();  
        }  
  
        #endregion  
    }  
}  
