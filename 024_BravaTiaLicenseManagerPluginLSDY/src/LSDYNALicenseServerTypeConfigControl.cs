/*
 * Binds the two tool-path text boxes to the server type's config items. InitUI loads both paths.
 * SaveData writes each path back only if that file exists, and otherwise shows its red warning
 * label and leaves the stored value unchanged. The browse buttons fill the matching text box
 * through the base SelectFile.
 */
using System.IO;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    public partial class LSDYNALicenseServerTypeConfigControl : LicenseServerTypeConfigControl
    {
        public LSDYNALicenseServerTypeConfigControl(LicenseServerType type)
            : base(type)
        {
            InitializeComponent();
        }

        public override void InitUI()
        {
            txtQRunFilePath.Text = _typeConfig.ConfigItems[LicenseServerTypeLSDYNA.QRunPathKey];
            txtQKillFilePath.Text = _typeConfig.ConfigItems[LicenseServerTypeLSDYNA.QKillPathKey];
        }

        public override void SaveData()
        {
            // Each path is checked on its own, so a valid query path is saved even when the kill
            // path is rejected.
            if (File.Exists(txtQRunFilePath.Text))
            {
                labelQRunPathNotExsist.Visible = false;
                _typeConfig.ConfigItems[LicenseServerTypeLSDYNA.QRunPathKey] = txtQRunFilePath.Text;
            }
            else
            {
                labelQRunPathNotExsist.Visible = true;
            }
            if (File.Exists(txtQKillFilePath.Text))
            {
                labelQKillPathNotExsist.Visible = false;
                _typeConfig.ConfigItems[LicenseServerTypeLSDYNA.QKillPathKey] = txtQKillFilePath.Text;
            }
            else
            {
                labelQKillPathNotExsist.Visible = true;
            }
        }

        private void btnSelectLSDYNAFile_Click(object sender, System.EventArgs e)
        {
            SelectFile((txtQRunFilePath));
        }

        private void btnSelectQKillFile_Click(object sender, System.EventArgs e)
        {
            SelectFile((txtQKillFilePath));
        }
    }
}
