/*
 * Edits the rms_lsmon_path config item through a text box. InitUI loads the stored path into the
 * box and SaveData writes the box's text back unchanged.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.RMS
{
    public partial class RMSTypeConfigControl : LicenseServerTypeConfigControl
    {
        public RMSTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig)
        {
            // This must run before InitUI, since it creates the text box InitUI fills.
            InitializeComponent();
        }

        public override void InitUI()
        {
            txtRmsExeFile.Text = _typeConfig.ConfigItems["rms_lsmon_path"];
        }

        public override void SaveData()
        {
            _typeConfig.ConfigItems["rms_lsmon_path"] = txtRmsExeFile.Text;
        }

        #region UI Handlers
        private void btnSelectRMSFile_Click(object sender, EventArgs e)
        {
            // Lets the base class helper fill the text box with the chosen file.
            SelectFile(txtRmsExeFile);
        }
        #endregion
    }
}
