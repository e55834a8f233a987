namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows.Controls;  
  
    /// <summary>  
    /// Interaction logic for TitleBarView.xaml  
    /// </summary>  
    public partial class TitleBarView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="TitleBarView" /> class.  
        /// </summary>  
        public TitleBarView()  
        {   
            // Loading the markup is the only step here, so anything the title bar does comes from
            // its XAML and bindings.
            this.InitializeComponent();  
        }  
  
        #endregion  
    }  
}  
