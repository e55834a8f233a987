namespace Server.Installer.Bootstrapper.Views  
{  
    using System.Windows;  
  
    /// <summary>  
    /// Interaction logic for BravaTiaChatWindow.xaml  
    /// </summary>  
    public partial class BravaTiaChatWindow : Window  
    {   
        #region Constructors  
  
        /// <summary>  
        /// Initializes a new instance of the <see cref="BravaTiaChatWindow"/> class.  
        /// </summary>  
        public BravaTiaChatWindow()  
        {   
            // InitializeComponent creates the WebBrowser field, so Navigate must not be called
            // before the constructor has finished.
            this.InitializeComponent();  
        }  
  
        #endregion  
  
        #region Methods  
  
        /// <summary>
        /// Navigates to the messenger page.
        /// </summary>
        public void Navigate()
        {
            // The page is requested only when this method is called, not when the window is
            // constructed.
            this.WebBrowser.Navigate("http://messenger.providesupport.com/messenger/ACCOUNT_ID.html?param1=JALDEREN_MASTER_ID");
        }

        #endregion  
    }  
}  
