using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace BravaTia.Server
{
    /// <summary>
    /// The help window of the "?" buttons. Texts come from config_tooltips.xml, one tooltip element per id; an
    /// element with a type attribute is used only for that licence manager type. Closing hides it for reuse.
    /// </summary>
    public class ToolTipForm : Form
    {
        private readonly XmlDocument _tips = new XmlDocument();
        private Label lblText;

        public ToolTipForm(string xmlPath)
        {
            _tips.Load(xmlPath);
            lblText = new Label { Dock = DockStyle.Fill, Padding = new Padding(8) };
            Controls.Add(lblText);
            BackColor = SystemColors.Info;
            ClientSize = new Size(360, 150);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Help";
        }

        public void ShowToolTip(string id, Control control, string lmType = null)
        {
            XmlNode tip = _tips.SelectSingleNode("//tooltip[@id='" + id + "' and @type='" + lmType + "']") ?? _tips.SelectSingleNode("//tooltip[@id='" + id + "' and not(@type)]");
            lblText.Text = tip == null ? "" : tip.InnerText.Trim();
            Location = control.PointToScreen(new Point(control.Width, 0));
            Show();
            Activate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
