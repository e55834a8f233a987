/*
 * A modal password prompt: the caller shows it and, when it returns DialogResult.OK, reads
 * Password. The form only collects the text and does not check or store it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Asks for a licence server host's password.
    /// </summary>
    public class ChangePasswordForm : Form
    {
        private TextBox txtPassword;

        /// <summary>
        /// Returned exactly as typed, without trimming, so surrounding spaces are kept; the result
        /// is an empty string when nothing was typed.
        /// </summary>
        public string Password { get { return txtPassword.Text; } }

        public ChangePasswordForm()
        {
            Controls.Add(new Label { Text = "Password:", Location = new Point(12, 15), Size = new Size(80, 20) });
            txtPassword = new TextBox { Location = new Point(95, 12), Size = new Size(220, 20), UseSystemPasswordChar = true };
            Button btnOK = new Button { Text = "OK", Location = new Point(159, 45), Size = new Size(75, 23), DialogResult = DialogResult.OK };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(240, 45), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { txtPassword, btnOK, btnCancel });
            // Enter confirms and Escape cancels, and both close the dialog through the buttons'
            // DialogResult values, without a click handler.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(327, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Change password";
        }
    }
}
