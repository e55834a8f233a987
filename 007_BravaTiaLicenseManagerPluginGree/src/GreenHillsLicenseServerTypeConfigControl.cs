/*
 * Editor for the Green Hills server type that keeps one setting, the lic_find_licenses_path key
 * that GreenHillsConfig reads: InitUI copies it into the text box, SaveData writes the box back,
 * and the browse button fills the box through SelectFile.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.GreenHills
{
    public partial class GreenHillsLicenseServerTypeConfigControl : LicenseServerTypeConfigControl
    {
        public GreenHillsLicenseServerTypeConfigControl(LicenseServerType typeConfig)
            : base(typeConfig)
        {
            InitializeComponent();
        }

        public override void SaveData()
        {
            _typeConfig.ConfigItems["lic_find_licenses_path"] = txtQRunFilePath.Text;
        }

        public override void InitUI()
        {
            txtQRunFilePath.Text = _typeConfig.ConfigItems["lic_find_licenses_path"];
        }

        private void btnSelectGreenHillsFile_Click(object sender, EventArgs e)
        {
            SelectFile(txtQRunFilePath);
        }
    }
}
