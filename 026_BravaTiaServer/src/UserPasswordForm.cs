/*
 * Runs a login dialog for a BravaTia server in up to two stages. In the server stage the user
 * enters host, port and a Secured flag, and OK points ServerConnector at them and asks for login
 * form settings. The reply either skips login and fetches configuration at once, or swaps the view
 * to the user-name stage, where a successful name check swaps to the password box and a second
 * click sends the full credentials before configuration is fetched with the returned session ID.
 * Server replies come back through callbacks passed to SendMessage, and only a GetConfigResponse
 * ends the dialog with OK, leaving the parsed reply in Analyzer. Every edit to server, port or
 * Secured is written to the config file as it happens.
 */
using BravaTia.Shared.Enums;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BravaTia.Server
{
    public partial class UserPasswordForm : Form
    {
        /// <summary>
        /// Read from settings once, when the class is first used; nothing in this form assigns them
        /// again, so edits made in the text boxes do not show up here.
        /// </summary>
        public static string Port = Properties.Settings.Default.bravatia_port.ToString();
        public static string Server = Properties.Settings.Default.seltano;
        public static bool Secured = Properties.Settings.Default.seltano_secured_connection;
        /// <summary>
        /// Filled through GetUserCheck's out parameter when a check reply arrives.
        /// </summary>
        string AuthenticationID;
        /// <summary>
        /// Set only when a UserAuthenticationResponse arrives, so on the no-login path
        /// UserSessionID stays null.
        /// </summary>
        string _UserSessionID;

        /// <summary>
        /// With false only the server row shows, and Enter keeps the designer's buttonOkServerPort.
        /// With true the server stage is skipped, and btOK relies on the values Load puts into the
        /// hidden server and port boxes.
        /// </summary>
        public UserPasswordForm(bool showLowerPanels)
        {
            InitializeComponent();

            if (!showLowerPanels)
            {
                panelUserPassword.Visible = false;
                panelButtons.Visible = false;
            }
            else
            {
                HideServerPanel();

                tbUserName.Focus();
                AcceptButton = btOK;
            }
        }

        /// <summary>
        /// Assigning Text and Checked raises the change handlers, so loading writes the settings
        /// straight back through AppConfigHelper. The port handler fires first, while the server
        /// box is still blank.
        /// </summary>
        private void UserPasswordForm_Load(object sender, EventArgs e)
        {
            txtPort.Text = Properties.Settings.Default.bravatia_port.ToString();
            txtServer.Text = Properties.Settings.Default.seltano;
            chkSecured.Checked = Properties.Settings.Default.seltano_secured_connection;
        }

        private void btCheck_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;

            int port = -1;

            // " 8080 " trims and parses to 8080, while text such as "80a" stops here without
            // contacting the server.
            if (Int32.TryParse(txtPort.Text.Trim(), out port))
            {
                ServerConnector.Instance.SetServerPort(txtServer.Text.Trim(), port, chkSecured.Checked);
                string request = "<ULM>BravaTia Connection Check</ULM>";
                var serverResponse = ServerConnector.Instance.SendMessage(request, 120, true);

                // Item1 must be true and Item2 must match one of the two success strings exactly;
                // any other text, even with extra whitespace, is shown as an error.
                if (serverResponse.Item1 && (serverResponse.Item2 == "<ULM><MESSAGE type=\"Success\" /></ULM>" || serverResponse.Item2 == "<ULM><MESSAGE type=\"Success\" />UIListener</ULM>"))
                    MessageBox.Show("BravaTia Server connected successfully", "BravaTia connection check", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("BravaTia Server returned errornous response:\r\n" + serverResponse.Item2, "BravaTia connection check",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show("Please update server port with a numeric value", "BravaTia connection check", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPort.Focus();
            }

            Cursor = Cursors.Default;
        }

        private void btCancel_Click(object sender, EventArgs e)
        {
            // The button applies its designer DialogResult of Cancel before raising Click, and
            // this handler then overrides it with Abort, so Exit and Escape both end the dialog
            // with Abort.
            DialogResult = DialogResult.Abort;
            Close();
        }

        private void btOK_Click(object sender, EventArgs e)
        {
            int port = -1;

            if (!Int32.TryParse(txtPort.Text.Trim(), out port))
            {
                MessageBox.Show("Please update server port with a numeric value", "BravaTia data entry error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPort.Focus();
                return;
            }

            ServerConnector.Instance.SetServerPort(txtServer.Text.Trim(), port, chkSecured.Checked);

            // The third argument is true on the first click, while the name box is editable, and
            // false once a successful check reply has made it read-only.
            string request = XMLBuilder.BuildUserAuthenticationRequest(tbUserName.Text.Trim(), tbPwd.Text.Trim(), !tbUserName.ReadOnly, null);

            // The reply is handled in GetUserAuthenticationResponse. Unlike
            // buttonOkServerPort_Click, this handler ignores SendMessage's return value.
            ServerConnector.Instance.SendMessage(request, GetUserAuthenticationResponse, 120, true);
        }

        private void GetUserAuthenticationResponse(string response)
        {
            XmlAnalyzer analyzer = new XmlAnalyzer(response);

            if (analyzer.TypeOfMessage == MessageTypes.UserAuthenticationResponse)
            {
                _UserSessionID = analyzer.GetSessionID();

                string request = XMLBuilder.BuildGetConfigRequest(false, _UserSessionID);

                ServerConnector.Instance.SendMessage(request, GetConfigResponse, 120, true);
                return;
            }
            else if (analyzer.TypeOfMessage == MessageTypes.UserAuthenticationCheckResponse)
            {
                if (analyzer.GetUserCheck(out AuthenticationID))
                {
                    // Hides the name and locks the server, port and Secured inputs, so the
                    // password click reuses the same connection and user name.
                    label1.Visible = tbUserName.Visible = chkSecured.Enabled = false;
                    label2.Visible = tbPwd.Visible = true;
                    tbUserName.ReadOnly = txtPort.ReadOnly = txtServer.ReadOnly = true;
                    btOK.Text = "OK";
                    tbPwd.Focus();
                }
                else
                {
                    MessageBox.Show(analyzer.GetErrorMessage(), "BravaTia authentication error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                string xmlresponse = analyzer.GetErrorMessage();
                // This placeholder in the server's error text is replaced by a label chosen from
                // the running executable's name; under BravaTia_DB_Configure.exe it becomes "DB
                // configuration".
                string from = "<Component name>";

                if (xmlresponse.Contains(from))
                {
                    string validname;
                    var appName = AppDomain.CurrentDomain.FriendlyName;

                    switch (appName)
                    {
                        case "NorviTro.exe":
                            validname = "Server configuration";
                            break;
                        case "BravaTia_DB_Configure.exe":
                            validname = "DB configuration";
                            break;
                        case "AllDBUpgrade.exe":
                            validname = "DB upgrade";
                            break;
                        default:
                            validname = "BravaTia interface";
                            break;
                    }

                    xmlresponse = xmlresponse.Replace(from, validname);

                    MessageBox.Show(xmlresponse, "BravaTia Missing Configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show(xmlresponse, "BravaTia authentication error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            // Every path that reaches here, including a successful name check, sets None, so the
            // dialog stays open for the next step or a retry; the OK result is set only in
            // GetConfigResponse.
            DialogResult = DialogResult.None;
        }

        /// <summary>
        /// Set only when a GetConfigResponse arrives, so after an OK result the caller can read the
        /// parsed configuration from it.
        /// </summary>
        public XmlAnalyzer Analyzer { get; set; }
        public string UserSessionID { get { return _UserSessionID; } }


        /// <summary>
        /// Any reply type other than the three handled here leaves the dialog open and shows
        /// nothing.
        /// </summary>
        public void GetConfigResponse(string response)
        {
            XmlAnalyzer analyzer = new XmlAnalyzer(response);

            if (analyzer.TypeOfMessage == MessageTypes.Exception)
            {
                MessageBox.Show(analyzer.GetErrorMessage(), "BravaTia authentication error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // When the form is shown with ShowDialog, a DialogResult other than None closes
                // it, so no Close call is needed on this path.
                DialogResult = DialogResult.Abort;
                return;
            }

            if (analyzer.TypeOfMessage == MessageTypes.GetConfigResponse)
            {
                Analyzer = analyzer;
                DialogResult = DialogResult.OK;
                Close();
            }
            else if (analyzer.TypeOfMessage == MessageTypes.AccessDenied)
            {
                MessageBox.Show("You are not permitted to view configuration.", "Access denied", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                // No DialogResult is set before closing, unlike the OK and Abort paths.
                Close();
            }
        }

        /// <summary>
        /// Runs on every keystroke and passes the raw texts, so typing "8080" hands over "8", "80"
        /// and so on in turn. Secured is passed as bool.ToString, that is "True" or "False".
        /// </summary>
        private void txtServer_TextChanged(object sender, EventArgs e)
        {
            Utils.AppConfigHelper.ChangePortAndServerInConfigFile(txtServer.Text, txtPort.Text, chkSecured.Checked.ToString());
        }

        private void txtPort_TextChanged(object sender, EventArgs e)
        {
            Utils.AppConfigHelper.ChangePortAndServerInConfigFile(txtServer.Text, txtPort.Text, chkSecured.Checked.ToString());
        }

        /// <summary>
        /// Does the same write as the text handlers, so toggling Secured is stored at once.
        /// </summary>
        private void chkSecured_CheckedChanged(object sender, EventArgs e)
        {
            Utils.AppConfigHelper.ChangePortAndServerInConfigFile(txtServer.Text, txtPort.Text, chkSecured.Checked.ToString());
        }

        /// <summary>
        /// Repaints the whole panel as a vertical gradient from white at the top to light blue at
        /// the bottom, and disposes the brush after each paint.
        /// </summary>
        private void panelButtons_Paint(object sender, PaintEventArgs e)
        {
            //Code for gradient
            Rectangle painter = new Rectangle(0, 0, panelButtons.Width, panelButtons.Height);

            using (LinearGradientBrush gradient =
                  new LinearGradientBrush(painter, Color.White, Color.FromArgb(170, 212, 255), LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(gradient, painter);
            }
        }

        private void buttonOkServerPort_Click(object sender, EventArgs e)
        {
            int port = -1;

            // Only the port is checked here; the server text is sent as typed, trimmed.
            if (!int.TryParse(txtPort.Text.Trim(), out port))
            {
                MessageBox.Show("Please update server port with a numeric value", "BravaTia data entry error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPort.Focus();
                return;
            }

            ServerConnector.Instance.SetServerPort(txtServer.Text.Trim(), port, chkSecured.Checked);

            string request = XMLBuilder.BuildGetLoginFormSettingsRequest(null);

            // A false return means the message could not be sent; otherwise the reply arrives in
            // GetLoginFormSettingsResponse.
            if (!ServerConnector.Instance.SendMessage(request, GetLoginFormSettingsResponse, 120, true))
            {
                MessageBox.Show("BravaTia Server could not be connected", "BravaTia connection check",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void GetLoginFormSettingsResponse(string response)
        {
            XmlAnalyzer analyzer = new XmlAnalyzer(response);

            if (analyzer.TypeOfMessage == MessageTypes.LogInNotRequiredResponse)
            {
                // The server needs no login, so configuration is requested with a null session and
                // UserSessionID stays null.
                string request = XMLBuilder.BuildGetConfigRequest(false, null);
                ServerConnector.Instance.SendMessage(request, GetConfigResponse, 120, true);
            }
            else if (analyzer.TypeOfMessage == MessageTypes.LogInFormSettingsResponse)
            {
                // Reaches the same layout the constructor builds when given true.
                AcceptButton = btOK;
                HideServerPanel();
                panelUserPassword.Visible = true;
                panelButtons.Visible = true;
            }
            else
            {
                MessageBox.Show("Please check server and port.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void HideServerPanel()
        {
            // button35 is the 2-pixel-high disabled separator under the server row, so it is
            // hidden along with that row.
            txtServer.Visible = label3.Visible = label4.Visible = txtPort.Visible = chkSecured.Visible = btCheck.Visible = buttonOkServerPort.Visible = button35.Visible = false;
        }
    }
}
