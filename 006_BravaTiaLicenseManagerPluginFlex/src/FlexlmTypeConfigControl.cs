/*
 * Edits the lmutil location as one full path in a text box. InitUI joins the stored lm_path and
 * lm_fileName. SaveData splits the text back: "C:\flex\lmutil.exe" becomes lm_path "C:\flex" and
 * lm_fileName "lmutil.exe". With the default empty lm_path, the box shows "lmutil.exe" and saving
 * restores an empty lm_path.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Resources;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.Shared.Public;


namespace BravaTia.LicenseManager.Plugin.Flexlm
{
    public partial class FlexlmTypeConfigControl : LicenseServerTypeConfigControl
    {
        # region Constructors
        public FlexlmTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig)
        {
            // Creates txtLMPath, which InitUI and SaveData both rely on.
            InitializeComponent();
        }
        # endregion

        public override void InitUI()
        {
            string lmPath = _typeConfig.ConfigItems["lm_path"];
            string lmFileName = _typeConfig.ConfigItems["lm_fileName"];

            string fullPath = Path.Combine(lmPath, lmFileName);

            txtLMPath.Text = fullPath;
        }

        public override void SaveData()
        {
            string filePath = Path.GetDirectoryName(txtLMPath.Text);
            string fileName = Path.GetFileName(txtLMPath.Text);

            _typeConfig.ConfigItems["lm_path"] = filePath;
            _typeConfig.ConfigItems["lm_fileName"] = fileName;
        }

        #region Button Create events
        private void btnSelectFlexLMFile_Click(object sender, EventArgs e)
        {
            // Delegates to the base class's SelectFile with the path box.
            this.SelectFile(txtLMPath);
        }
        #endregion
    }
}
