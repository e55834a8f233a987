namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows;  
    using System.Windows.Controls;  
    using System.Windows.Threading;  
  
    /// <summary>  
    /// Interaction logic for ProgressView.xaml  
    /// </summary>  
    public partial class ProgressView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="ProgressView" /> class.  
        /// </summary>  
        public ProgressView()  
        {   
            // Loading the markup is all this view does in code, so its progress display is driven
            // by the XAML and its data context.
            this.InitializeComponent();  
        }  
  
        #endregion  
    }  
}  
