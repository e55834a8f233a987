/*
 * Collects the login of a cloud licence server. The constructor builds the fields, puts the
 * licence manager type in the title and fills in the values of an existing credential. After OK
 * the caller reads UserName, Password and IsSecureConnection. The form neither encrypts nor
 * validates what is entered.
 */
using BravaTia.Shared.Public;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Login of a cloud licence server (user, password, secure connection). Opens on the values of the host's
    /// encrypted credential, when it has one.
    /// </summary>
    public class ChangeUserPasswordForm : Form
    {
        private TextBox txtUserName, txtPassword;
        private CheckBox chkSecure;

        /// <summary>
        /// The user name is trimmed, so " admin " comes back as "admin". The password below is
        /// returned exactly as typed.
        /// </summary>
        public string UserName { get { return txtUserName.Text.Trim(); } }
        public string Password { get { return txtPassword.Text; } }
        public bool IsSecureConnection { get { return chkSecure.Checked; } }

        public ChangeUserPasswordForm(string encryptedUserPassword, string licenseManagerType)
        {
            Controls.Add(new Label { Text = "User:", Location = new Point(12, 15), Size = new Size(80, 20) });
            Controls.Add(new Label { Text = "Password:", Location = new Point(12, 45), Size = new Size(80, 20) });
            txtUserName = new TextBox { Location = new Point(95, 12), Size = new Size(220, 20) };
            txtPassword = new TextBox { Location = new Point(95, 42), Size = new Size(220, 20), UseSystemPasswordChar = true };
            chkSecure = new CheckBox { Text = "Secure connection", Location = new Point(95, 70), Size = new Size(200, 20) };
            Button btnOK = new Button { Text = "OK", Location = new Point(159, 100), Size = new Size(75, 23), DialogResult = DialogResult.OK };
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(240, 100), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { txtUserName, txtPassword, chkSecure, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(327, 135);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // The type goes straight into the caption; a type "X" gives the title "X login".
            Text = licenseManagerType + " login";
            // A null or empty credential leaves both boxes blank and the checkbox unchecked, so a
            // host with no saved login opens on an empty form.
            if (!string.IsNullOrEmpty(encryptedUserPassword))
            {
                // Decryption runs in the constructor, so if it throws, the exception leaves the
                // constructor and no form is created.
                UserPassword userPassword = UserPassword.Decrypt(encryptedUserPassword);
                txtUserName.Text = userPassword.User;
                txtPassword.Text = userPassword.Password;
                chkSecure.Checked = userPassword.IsSecureConnection;
            }
        }
    }
}
