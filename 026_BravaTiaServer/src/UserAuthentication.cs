/*
 * A re-login dialog. OK sends the typed credentials and waits for the reply. A
 * UserAuthenticationResponse replaces the session id on ConfigurationForm.Instance and closes the
 * dialog with OK. Any other reply shows the error and keeps the dialog open for another try.
 * Cancel closes with DialogResult.Cancel without contacting the server.
 */
using BravaTia.Server.Enums;
using BravaTia.Shared.Enums;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Logs in again after the server reported the session expired. On success the new session id goes to
    /// ConfigurationForm.Instance and the dialog returns OK. With repeatAction the user is asked to repeat
    /// the action (reason) afterwards; otherwise the caller resends it.
    /// </summary>
    public class UserAuthentication : Form
    {
        private TextBox txtUserName, txtPassword;

        public UserAuthentication(AuthenticationReason reason, bool repeatAction)
        {
            // The reason's name is lower-cased into the sentence; a reason named Save would read
            // "and repeat the save."
            Controls.Add(new Label { Text = "Your session has expired. Please log in again" + (repeatAction ? " and repeat the " + reason.ToString().ToLower() + "." : "."), Location = new Point(12, 12), Size = new Size(320, 30) });
            Controls.Add(new Label { Text = "User name:", Location = new Point(12, 50), Size = new Size(80, 20) });
            Controls.Add(new Label { Text = "Password:", Location = new Point(12, 80), Size = new Size(80, 20) });
            txtUserName = new TextBox { Location = new Point(95, 47), Size = new Size(237, 20) };
            txtPassword = new TextBox { Location = new Point(95, 77), Size = new Size(237, 20), UseSystemPasswordChar = true };
            // Unlike Cancel, this button has no DialogResult, so Enter or a click runs the request
            // instead of closing the dialog at once.
            Button btnOK = new Button { Text = "OK", Location = new Point(176, 110), Size = new Size(75, 23) };
            btnOK.Click += btnOK_Click;
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(257, 110), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { txtUserName, txtPassword, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(344, 145);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "BravaTia authentication";
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // The user name and password are sent exactly as typed, without trimming.
            string request = XMLBuilder.BuildUserAuthenticationRequest(txtUserName.Text, txtPassword.Text, false);
            // This blocks until the reply arrives. When the server answers,
            // GetUserAuthenticationResponse runs inside this call, so the dialog may already be
            // closing when the call returns.
            if (!ServerConnector.Instance.SendMessage(request, GetUserAuthenticationResponse, 120, true))
            {
                MessageBox.Show("BravaTia Server could not be connected", "BravaTia authentication", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void GetUserAuthenticationResponse(string response)
        {
            XmlAnalyzer analyzer = new XmlAnalyzer(response);
            if (analyzer.TypeOfMessage == MessageTypes.UserAuthenticationResponse)
            {
                // The new session is not returned. It is stored on the shared form, so callers
                // read it from ConfigurationForm.Instance after OK.
                ConfigurationForm.Instance.SessionID = analyzer.GetSessionID();
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // Any other reply type keeps the typed values in the boxes, so the user can
                // correct them and press OK again.
                MessageBox.Show(analyzer.GetErrorMessage(), "BravaTia authentication error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
