namespace Server.Installer.Bootstrapper.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// Status light of the licence generator; colour and tooltip come from the page's view model.
    /// </summary>
    public partial class Led : UserControl
    {
        public Led()
        {
            this.InitializeComponent();
        }
    }
}
