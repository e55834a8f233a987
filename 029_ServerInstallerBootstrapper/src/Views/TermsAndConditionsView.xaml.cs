namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows.Controls;  
  
    /// <summary>  
    /// Interaction logic for TermsAndConditionsView.xaml  
    /// </summary>  
    public partial class TermsAndConditionsView : UserControl  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="TermsAndConditionsView" /> class.  
        /// </summary>  
        public TermsAndConditionsView()  
        {   
            // There is no code-behind logic beyond loading the markup, so the terms page behaves
            // as its XAML and data context define.
            this.InitializeComponent();  
        }  
  
        #endregion  
    }  
}  
