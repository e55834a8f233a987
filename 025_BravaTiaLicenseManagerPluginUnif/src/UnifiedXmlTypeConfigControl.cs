/*
 * Binds the settings control to the server type's config items. InitUI copies the stored
 * executable path into the text box, and SaveData writes the box back under the same key. The
 * browse button fills the box through the base SelectFile.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    public partial class UnifiedXmlTypeConfigControl : LicenseServerTypeConfigControl
    {
        public UnifiedXmlTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig)
        {
            InitializeComponent();
        }

        # region public methods
        public override void InitUI()
        {
            // Uses the same key as SaveData, so a saved path shows again on the next InitUI.
            this.txtUnifiedXmlExeFile.Text = this._typeConfig.ConfigItems["UnifiedXml_endutil_path"];
        }

        public override void SaveData()
        {
            this._typeConfig.ConfigItems["UnifiedXml_endutil_path"] = this.txtUnifiedXmlExeFile.Text;
        }
        # endregion

        # region events
        private void btnSelectUnifiedXmlFile_Click_1(object sender, EventArgs e)
        {
            this.SelectFile(this.txtUnifiedXmlExeFile);
        }
        #endregion
    }
}
