/*
 * Shows a fixed-size, centred dialog with the agent name and the version of the assembly that
 * holds this form, closed by OK or Enter.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace QuadeVex.ULM.Client
{
    /// <summary>About box of the agent: product and version.</summary>
    public class AboutBravaTia : Form
    {
        public AboutBravaTia()
        {
            Text = "About BravaTia";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 110);
            Label label = new Label();
            label.Location = new Point(12, 12);
            label.Size = new Size(276, 50);
            label.Text = "BravaTia Agent\r\nVersion " + Assembly.GetExecutingAssembly().GetName().Version;
            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Location = new Point(213, 75);
            // Under ShowDialog, a button with a DialogResult closes the form and returns that
            // result; AcceptButton gives Enter the same effect.
            btnOK.DialogResult = DialogResult.OK;
            Controls.Add(label);
            Controls.Add(btnOK);
            AcceptButton = btnOK;
        }
    }
}
