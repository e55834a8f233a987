/*
 * A restart prompt whose only side effect is the optional "don't ask" setting. The caller reads
 * DialogResult, which is OK for Restart and Cancel for Later. The form itself restarts nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Asks whether to restart the BravaTia service so the saved changes take effect. With allowDontAsk the
    /// user can turn the question off (user setting showRestartForm); the restart then happens without it.
    /// </summary>
    public class RestartServiceForm : Form
    {
        private CheckBox chkDontAsk;

        public RestartServiceForm(bool allowDontAsk)
        {
            Controls.Add(new Label { Text = "The changes need a restart of the BravaTia service to take effect.\r\nRestart the service now?", Location = new Point(12, 12), Size = new Size(360, 40) });
            // The checkbox is hidden when allowDontAsk is false. Hidden, it stays unchecked, so
            // the setting is never changed in that case.
            chkDontAsk = new CheckBox { Text = "Restart without asking from now on", Location = new Point(12, 58), Size = new Size(300, 20), Visible = allowDontAsk };
            Button btnOK = new Button { Text = "Restart", Location = new Point(216, 90), Size = new Size(75, 23), DialogResult = DialogResult.OK };
            btnOK.Click += btnOK_Click;
            Button btnCancel = new Button { Text = "Later", Location = new Point(297, 90), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { chkDontAsk, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(384, 125);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Restart BravaTia service";
        }

        /// <summary>
        /// This runs on the Restart click before the dialog closes with OK. Only Restart saves the
        /// choice, so ticking the box and pressing Later leaves showRestartForm unchanged.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            if (chkDontAsk.Checked)
            {
                Properties.Settings.Default.showRestartForm = false;
                // Saving persists the user setting, so the choice also holds in later runs of the
                // tool, not only in this one.
                Properties.Settings.Default.Save();
            }
        }
    }
}
