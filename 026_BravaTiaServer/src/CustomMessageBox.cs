/*
 * A fixed, centred notice dialog with one button. The constructor builds everything, and there is
 * no further logic.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Shown on the LDAP page when the licence does not include LDAP synchronization.
    /// </summary>
    public class CustomMessageBox : Form
    {
        public CustomMessageBox()
        {
            Controls.Add(new Label { Text = "Your BravaTia license does not include LDAP synchronization.\r\nPlease contact BravaTia sales (sales@product.example) to add it.", Location = new Point(12, 12), Size = new Size(380, 40) });
            Button btnOK = new Button { Text = "OK", Location = new Point(317, 60), Size = new Size(75, 23), DialogResult = DialogResult.OK };
            Controls.Add(btnOK);
            // One button serves as both accept and cancel, so Enter and Escape each close the
            // dialog with DialogResult.OK.
            AcceptButton = CancelButton = btnOK;
            ClientSize = new Size(404, 95);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "LDAP not licensed";
        }
    }
}
