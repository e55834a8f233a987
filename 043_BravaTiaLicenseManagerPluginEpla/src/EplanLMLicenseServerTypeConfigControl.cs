/*
 * Builds a panel with a label and a text box. InitUI copies the stored item into the box, and
 * SaveData writes the box text back unchanged, so the path is not trimmed or checked here;
 * EplanLMConfig does that later.
 */
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.LicenseManager.Plugin.EplanLM;
using BravaTia.Shared.Public;
using System.ComponentModel;
using System.Windows.Forms;


namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    /// <summary>
    /// Settings panel for the ElmMonitor path (the exe or its folder), stored in the type's
    /// "eplanlm_monitor_path" item that EplanLMConfig reads.
    /// </summary>
    class EplanLMLicenseServerTypeConfigControl : LicenseServerTypeConfigControl
    {
        /// <summary>
        /// Anchoring to the left and right edges makes the box widen and shrink with the panel.
        /// </summary>
        private TextBox txtMonitorPath = new TextBox { Left = 2, Top = 20, Width = 470, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };

        public EplanLMLicenseServerTypeConfigControl(LicenseServerType _type)
            : base(_type)
        {
            Controls.Add(new Label { Left = 2, Top = 2, AutoSize = true, Text = "ElmMonitor.exe path (file or folder):" });
            Controls.Add(txtMonitorPath);
        }

        public override void InitUI()
        {
            txtMonitorPath.Text = _typeConfig.ConfigItems["eplanlm_monitor_path"];
        }

        public override void SaveData()
        {
            _typeConfig.ConfigItems["eplanlm_monitor_path"] = txtMonitorPath.Text;
        }
    }
}
