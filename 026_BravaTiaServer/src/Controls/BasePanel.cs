/*
 * Gives the option pages a shared header. The constructor docks a disabled, flat button to the top
 * to act as a title bar, and Title reads and writes that button's text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server.Controls
{
    /// <summary>
    /// Base of the option pages: a grey title bar (btnTitle) docked on top, showing Title.
    /// </summary>
    public class BasePanel : UserControl
    {
        /// <summary>
        /// This field is protected, so derived pages can restyle the header directly as well as set
        /// Title.
        /// </summary>
        protected Button btnTitle;

        public BasePanel()
        {
            btnTitle = new Button();
            btnTitle.BackColor = Color.FromArgb(243, 243, 243);
            btnTitle.Dock = DockStyle.Top;
            // The button is disabled and has no tab stop, so the header never takes focus or
            // reacts to clicks; only its text and colours show.
            btnTitle.Enabled = false;
            btnTitle.FlatStyle = FlatStyle.Flat;
            btnTitle.Font = new Font("Tahoma", 9.75F, FontStyle.Bold);
            btnTitle.ForeColor = Color.FromArgb(102, 102, 102);
            btnTitle.Margin = new Padding(0);
            btnTitle.Name = "btnTitle";
            btnTitle.Size = new Size(192, 39);
            btnTitle.TabStop = false;
            btnTitle.TextAlign = ContentAlignment.MiddleLeft;
            btnTitle.UseVisualStyleBackColor = false;
            Controls.Add(btnTitle);
        }

        public string Title
        {
            get { return btnTitle.Text; }
            set { btnTitle.Text = value; }
        }
    }
}
