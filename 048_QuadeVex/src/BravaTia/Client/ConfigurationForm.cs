/*
 * Builds the dialog in code and loads its three fields from the user Settings. It writes them back
 * only when OK is clicked; Cancel closes without saving.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuadeVex.BravaTia.Client.Properties;

namespace QuadeVex.BravaTia.Client
{
    /// <summary>
    /// Agent Configuration: the BravaTia server's address, agent port and SSL. Shown on the first
    /// run (until the user has saved once) and from the tray menu; OK saves the user's settings.
    /// </summary>
    public class ConfigurationForm : Form
    {
        private TextBox txtServer = new TextBox();
        private NumericUpDown numPort = new NumericUpDown();
        private CheckBox chkSecured = new CheckBox();

        public ConfigurationForm()
        {
            Text = "BravaTia Agent Configuration";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(330, 130);
            AddRow("Server address:", txtServer, 12);
            AddRow("Server port:", numPort, 42);
            chkSecured.Text = "Use SSL";
            chkSecured.Location = new Point(120, 70);
            Controls.Add(chkSecured);
            // This must come before the Value assignment: NumericUpDown's default Maximum is 100,
            // so a stored port such as 8080 would throw ArgumentOutOfRangeException.
            numPort.Maximum = 65535;
            txtServer.Text = Settings.Default.server_ip;
            numPort.Value = Settings.Default.server_port;
            chkSecured.Checked = Settings.Default.server_secured;

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Location = new Point(160, 98);
            // OK has no DialogResult of its own, so both Enter and clicks go through btnOK_Click,
            // which saves before closing.
            btnOK.Click += new EventHandler(btnOK_Click);
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(245, 98);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Places a caption at x 12 and its editor at x 120 on the same row; the label sits 3 px
        /// lower to line up with the editor's text.
        /// </summary>
        private void AddRow(string caption, Control field, int top)
        {
            Label label = new Label();
            label.Text = caption;
            label.Location = new Point(12, top + 3);
            label.AutoSize = true;
            field.Location = new Point(120, top);
            field.Width = 195;
            Controls.Add(label);
            Controls.Add(field);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Whitespace around the typed address is dropped before saving.
            Settings.Default.server_ip = txtServer.Text.Trim();
            Settings.Default.server_port = (int)numPort.Value;
            Settings.Default.server_secured = chkSecured.Checked;
            // Records that the user has saved once, which ends the first-run display.
            Settings.Default.user_changed_settings = true;
            // Save persists the changes, and setting DialogResult before Close makes ShowDialog
            // return OK.
            Settings.Default.Save();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
