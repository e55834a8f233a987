using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// How to set up a licence server, with the BravaTia ID (MasterID) to quote to support. Shown beside the
    /// options form, which owns it.
    /// </summary>
    public class HelpLicenseServersForm : Form
    {
        public HelpLicenseServersForm(string masterId, ConfigurationForm configurationForm)
        {
            Owner = configurationForm;
            Controls.Add(new Label
            {
                Text = "To monitor a license server:\r\n1. Click Add and choose the license manager type.\r\n2. Enter a description, then each host as port and host name.\r\n"
                    + "3. Click Check to test the connection from this computer.\r\n4. Click Apply to save the server configuration.\r\n\r\nYour BravaTia ID: " + masterId,
                Location = new Point(12, 12),
                Size = new Size(400, 130)
            });
            Button btnClose = new Button { Text = "Close", Location = new Point(337, 150), Size = new Size(75, 23) };
            btnClose.Click += (s, e) => Close();
            Controls.Add(btnClose);
            CancelButton = btnClose;
            ClientSize = new Size(424, 185);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "License servers help";
        }
    }
}
