/*
 * Settings panel for the BetaLM executable path. It is bound to the beta_lm_path item that
 * BetaLMConfig reads to build its commands.
 */
using BravaTia.Shared.Public;
using System;
using System.Windows.Forms;
using BravaTia.LicenseManager.Plugin.Config.UI;


namespace BravaTia.LicenseManager.Plugin.BetaLM
{
    public partial class BetaLMTypeConfigControl : LicenseServerTypeConfigControl
    {
        public BetaLMTypeConfigControl(LicenseServerType typeConfig)
            : base(typeConfig)
        {
            InitializeComponent();
        }
        #region System.Windows.Forms.UserControl Methods

        public override void InitUI()
        {
            // Loads the stored path into the text box; SaveData writes the box back to the same
            // key.
            this.txtLMPath.Text = _typeConfig.ConfigItems["beta_lm_path"];

           
        }

        public override void SaveData()
        {
            _typeConfig.ConfigItems["beta_lm_path"] = this.txtLMPath.Text;
          
        }

        /// <summary>
        /// Passes the path text box to the base control's SelectFile.
        /// </summary>
        private void btnSelectBetaLMFile_Click(object sender, EventArgs e)
        {
            SelectFile(this.txtLMPath);
        }

        private void txtLMPath_TextChanged(object sender, EventArgs e)
        {

        }

        private void lblFlexPathDoesNotExist_Click(object sender, EventArgs e)
        {

        }

        #endregion

   

 
      
    }
}
