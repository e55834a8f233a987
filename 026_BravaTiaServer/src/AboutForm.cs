using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Product name and the version of the server beside the tool (empty when it is not there).
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm(string serverVersion)
        {
            Controls.Add(new Label { Text = "BravaTia Server - Options\r\nServer version: " + serverVersion, Location = new Point(12, 12), Size = new Size(300, 40) });
            Button btnOK = new Button { Text = "OK", Location = new Point(237, 60), Size = new Size(75, 23), DialogResult = DialogResult.OK };
            Controls.Add(btnOK);
            AcceptButton = CancelButton = btnOK;
            ClientSize = new Size(324, 95);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About BravaTia";
        }
    }
}
