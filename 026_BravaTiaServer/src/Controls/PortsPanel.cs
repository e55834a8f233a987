/*
 * Edits five port and SSL pairs (license manager, agent, user interface, API and router) for the
 * configuration form passed in as the opener. SetValues copies a PortsData into the controls,
 * GetValues builds a new PortsData from them, and ClearValues blanks them. Key-down filters keep
 * the port boxes to digits and a few editing keys. Ticking any wired SSL box asks the user to
 * confirm. The designer code also routes every port text change and SSL toggle to the opener's
 * ChangeThatNeedRestartOccurred.
 */
using System;
using System.Windows.Forms;
using BravaTia.Server.Controls;
using BravaTia.Server.VO;

namespace BravaTia.Server.Controls
{
    public partial class PortsPanel : BasePanel
    {
        /// <summary>
        /// True only while SetValues fills the controls, so that loading a checked SSL value does
        /// not raise the confirmation prompt.
        /// </summary>
        private bool _onLoad;
        private ConfigurationForm _opener;

        public PortsPanel(ConfigurationForm configurationForm)
        {
            // The designer code builds event handlers on _opener, so it must be assigned before
            // InitializeComponent runs.
            _opener = configurationForm;
            InitializeComponent();
        }

        private void txtServerPort_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = ValidateNumber(e.KeyValue);
        }

        /// <summary>
        /// Validating fires on every focus change, not only after an edit. The first time, it shows
        /// the warning and cancels, which keeps focus in the box. Later exits pass because the
        /// warning is already visible. SetValues, GetValues and ClearValues hide it again, which
        /// re-arms the check.
        /// </summary>
        private void txtUIHttpServerPort_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!btnUIPortWarning.Visible)
            {
                btnUIPortWarning.Visible = true;
                e.Cancel = true;
            }
        }

        private void txtUIHttpServerPort_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = ValidateNumber(e.KeyValue);
        }

        private void chkAgentHttpServerSSL_CheckedChanged(object sender, EventArgs e)
        {
            ShowSSLWarning(sender);
        }

        private void chkLMHttpSSL_CheckedChanged(object sender, EventArgs e)
        {
            ShowSSLWarning(sender);
        }

        private void chkChecksHttpSSL_CheckedChanged(object sender, EventArgs e)
        {
            ShowSSLWarning(sender);
        }

        /// <summary>
        /// Prompts only for user-made ticks. Unticking, and any change made while _onLoad is set,
        /// passes silently.
        /// </summary>
        private void ShowSSLWarning(object sender)
        {
            if (!_onLoad)
            {
                var cb = (CheckBox) sender;
                if (cb.Checked)
                {
                    // The default button is No, so pressing Enter declines.
                    if (
                        MessageBox.Show(
                            "Setting secure connection requires installation of an SSL certificate on the system." +
                            " This is an advanced setting. Improper configuration may cause system instability. Please consult your system administrator.",
                            "Use SSL - please cofirm",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) ==
                        DialogResult.No)
                    {
                        // This raises CheckedChanged again, but the box is now unchecked, so no
                        // second prompt appears. The restart notification still fires for this
                        // change.
                        cb.Checked = false;
                    }
                }
            }
        }

        private void txtLMHttpPort_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = ValidateNumber(e.KeyValue);
        }

        private void txtChecksHttpPort_KeyDown(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = ValidateNumber(e.KeyValue);
        }

        /// <summary>
        /// Returns true when the key should be suppressed. Top-row digits (48–57) and keypad digits
        /// (96–105) pass. Decimal and period keys, Backspace, Delete and the left and right arrows
        /// also pass. For example, 'A' (65) is in neither range and not listed, so it returns true.
        /// '5' (53) returns false.
        /// </summary>
        private bool ValidateNumber(int keyValue)
        {
            bool ret = false;

            if ((keyValue < 48 || keyValue > 57) && (keyValue < 96 || keyValue > 105))
            {
                switch (keyValue)
                {
                    case 110:
                    case 190:
                    case 8:
                    case 46:
                    case 37:
                    case 39:
                        break;
                    default:
                        ret = true;
                        break;
                }
            }
            return ret;
        }

        private void btnHelpServerPort_Click(object sender, EventArgs e)
        {
            // Asks the shared tip form on the static form instance for the entry with this id,
            // placed at the help button.
            ConfigurationForm.Instance._tipForm.ShowToolTip("17", btnHelpServerPort);
        }

        private void btnHelpUIServer_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("23", btnHelpUIServer);
        }

        private void btnHelpLicenseMangersReportingPort_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("55", btnHelpLicenseMangersReportingPort);
        }

        private void btnHelpAPIServicePort_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("78", btnHelpAPIServicePort);

        }

        public void SetValues(PortsData data)
        {
            // The text and check assignments below still raise the opener's change handler. Only
            // the SSL prompt is held back by this flag.
            _onLoad = true;

            //License managers reporting port
            txtLMHttpPort.Text = data.BrokerPort;
            chkLMHttpSSL.Checked = data.BrokerSSL;

            //Agent Server port
            txtServerPort.Text = data.AgentPort;
            chkAgentHttpServerSSL.Checked = data.AgentSSL;

            // User interface http server port
            txtUIHttpServerPort.Text = data.UIPort;
            chkUIHttpServerSSL.Checked = data.UISSL;

            // API Server port
            txtBoxAPIServicePort.Text = data.APIServicePort;
            chkApiSSL.Checked = data.ApiListenerSSL;

            // Router port
            txtRouterServicePort.Text = data.RouterServicePort;
            chkRouterSSL.Checked = data.RouterListenerSSL;


            btnUIPortWarning.Visible = false;

            // Cleared only at the end. An exception partway through would leave prompts off.
            _onLoad = false;
        }

        /// <summary>
        /// Port values are returned as raw text. They may be empty or contain a period, because the
        /// key filter allows one.
        /// </summary>
        public PortsData GetValues()
        {
            var data = new PortsData();
            //License managers reporting port
            data.BrokerPort = txtLMHttpPort.Text;
            data.BrokerSSL = chkLMHttpSSL.Checked;

            //Agent Server port
            data.AgentPort = txtServerPort.Text;
            data.AgentSSL = chkAgentHttpServerSSL.Checked;

            //User interface http server port
            data.UIPort = txtUIHttpServerPort.Text;
            data.UISSL = chkUIHttpServerSSL.Checked;

            // API Server port
            data.APIServicePort = txtBoxAPIServicePort.Text;
            data.ApiListenerSSL = chkApiSSL.Checked;

            // Router service port
            data.RouterServicePort = txtRouterServicePort.Text;
            data.RouterListenerSSL = chkRouterSSL.Checked;

            btnUIPortWarning.Visible = false;

            return data;
        }

        /// <summary>
        /// Does not set _onLoad. Unchecking never prompts, so clearing needs no guard.
        /// </summary>
        public void ClearValues()
        {
            txtLMHttpPort.Text = "";
            chkLMHttpSSL.Checked = false;
            txtServerPort.Text = "";
            chkAgentHttpServerSSL.Checked = false;
            txtUIHttpServerPort.Text = "";
            chkUIHttpServerSSL.Checked = false;
            txtBoxAPIServicePort.Text = "";
            chkApiSSL.Checked = false;
            txtRouterServicePort.Text = "";
            chkRouterSSL.Checked = false;
            btnUIPortWarning.Visible = false;
        }

        private void btnHelpRouterServicePort_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("79", btnHelpRouterServicePort);
        }

        private void chkApiSSL_CheckedChanged(object sender, EventArgs e)
        {
            ShowSSLWarning(sender);
        }

        private void chkRouterSSL_CheckedChanged(object sender, EventArgs e)
        {
            ShowSSLWarning(sender);
        }
    }
}
