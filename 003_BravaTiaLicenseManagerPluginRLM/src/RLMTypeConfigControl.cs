/*
 * Binds the RLM executable path setting to the text box. InitUI copies the stored "rlm_stat_path"
 * value into it, SaveData writes it back, and the browse button fills it through the base class's
 * SelectFile.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.RLM {
    public partial class RLMTypeConfigControl : LicenseServerTypeConfigControl {
        public RLMTypeConfigControl(LicenseServerType typeConfig) : base(typeConfig) {
            InitializeComponent();
        }

        public override void InitUI() {
            txtRlmExeFile.Text = _typeConfig.ConfigItems["rlm_stat_path"];
        }

        public override void SaveData() {
            _typeConfig.ConfigItems["rlm_stat_path"] = txtRlmExeFile.Text;
        }

        private void btnSelectRLMFile_Click(object sender, System.EventArgs e) {
            SelectFile(txtRlmExeFile);
        }
    }
}
