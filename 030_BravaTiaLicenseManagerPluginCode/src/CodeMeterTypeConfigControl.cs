/*
 * Edits the cmu_path setting. InitUI copies the stored value into the text box, and SaveData
 * writes the text back under the same key, which CodeMeterConfig reads to build commands.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    public partial class CodeMeterTypeConfigControl : LicenseServerTypeConfigControl
    {
        public CodeMeterTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig)
        {
            InitializeComponent();
        }

        public override void InitUI()
        {
            this.txtcmExeFile.Text = _typeConfig.ConfigItems["cmu_path"];
        }

        public override void SaveData()
        {
            _typeConfig.ConfigItems["cmu_path"] = txtcmExeFile.Text;
        }

        /// <summary>
        /// Wired to the browse button in the designer. It passes the path text box to SelectFile.
        /// </summary>
        private void btnSelectLmxFile_Click_1(object sender, EventArgs e)
        {
            SelectFile(this.txtcmExeFile);
        }
    }
}
