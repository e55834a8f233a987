/*
 * Binds the DSLS_DSLicSrv_path config item to a text box: InitUI loads the value, SaveData writes
 * it back, and the browse button fills the box through the base class's SelectFile.
 */
using BravaTia.Shared.Public;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public partial class DSLSTypeConfigControl : BravaTia.LicenseManager.Plugin.Config.UI.LicenseServerTypeConfigControl
    {
        public DSLSTypeConfigControl(LicenseServerType typeConfig)
            :base(typeConfig)
        {
            InitializeComponent();
        }

        #region base overrides

        public override void InitUI()
        {
            txtDslsExeFile.Text = _typeConfig.ConfigItems["DSLS_DSLicSrv_path"];
        }

        public override void SaveData()
        {
            _typeConfig.ConfigItems["DSLS_DSLicSrv_path"] = txtDslsExeFile.Text;
        }

        #endregion

        /// <summary>
        /// The chosen path reaches the configuration only when SaveData runs afterwards.
        /// </summary>
        private void btnSelectDslsFile_Click(object sender, EventArgs e)
        {
            SelectFile(txtDslsExeFile);
        }
    }
}
