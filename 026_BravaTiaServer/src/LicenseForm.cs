/*
 * Shows the text in a docked, monospaced box with both scroll bars and no word wrap.
 * Column-aligned output keeps its layout, and long lines scroll sideways.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server
{
    /// <summary>
    /// Shows a licence manager's output text, read-only.
    /// </summary>
    public class LicenseForm : Form
    {
        public LicenseForm(string text)
        {
            Controls.Add(new TextBox { Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9F) });
            ClientSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterParent;
            Text = "License manager output";
        }
    }
}
