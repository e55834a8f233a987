/*
 * Sends one table-update request to the server for each Update click and reports the outcome in a
 * message box. The form stays open afterwards so the user can try again. The action string picks
 * the title and is passed unchanged into the request, together with the session id given to the
 * constructor.
 */
using BravaTia.Shared.Enums;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Asks the server to update its product-feature table ("products_features") or its features-packages
    /// table ("features_packages") from the given URL.
    /// </summary>
    public class UpdateProductFeaturesForm : Form
    {
        private readonly string _sessionId, _action;
        private TextBox txtUrl;

        public UpdateProductFeaturesForm(string sessionId, string url, string action)
        {
            _sessionId = sessionId;
            _action = action;
            Controls.Add(new Label { Text = "Update from:", Location = new Point(12, 15), Size = new Size(80, 20) });
            txtUrl = new TextBox { Text = url, Location = new Point(95, 12), Size = new Size(380, 20) };
            Button btnUpdate = new Button { Text = "Update", Location = new Point(319, 45), Size = new Size(75, 23) };
            btnUpdate.Click += btnUpdate_Click;
            Button btnClose = new Button { Text = "Close", Location = new Point(400, 45), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { txtUrl, btnUpdate, btnClose });
            CancelButton = btnClose;
            ClientSize = new Size(487, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // Any action other than "features_packages" gets the product-features title, but the
            // request still carries the action exactly as given.
            Text = action == "features_packages" ? "Update features packages table" : "Update product features table";
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            // The wait cursor covers the whole exchange, because SendMessage blocks the UI thread
            // until it returns; it is called here with a timeout argument of 120 seconds.
            Cursor = Cursors.WaitCursor;
            string request = XMLBuilder.BuildUpdateProductsFeatures(txtUrl.Text, _sessionId, _action);
            // The last argument asks for the local proxy settings. GetUpdateResponse runs inside
            // this call, before the cursor is reset. A false result means the server was not
            // reached, and then the callback is not called.
            if (!ServerConnector.Instance.SendMessage(request, GetUpdateResponse, 120, true))
            {
                MessageBox.Show("BravaTia Server could not be connected", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Any reply type other than SuccessResponse is shown as a warning, with the text that
        /// GetErrorMessage takes from the reply.
        /// </summary>
        private void GetUpdateResponse(string response)
        {
            XmlAnalyzer analyzer = new XmlAnalyzer(response);
            if (analyzer.TypeOfMessage == MessageTypes.SuccessResponse)
            {
                MessageBox.Show("The table was updated.", Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                MessageBox.Show(analyzer.GetErrorMessage(), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
