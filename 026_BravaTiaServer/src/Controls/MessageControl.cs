/*
 * A status line that hides itself. Show sets the text and colour, makes the control visible on top
 * and restarts a WinForms timer; the timer's first tick stops it and hides the control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server.Controls
{
    /// <summary>
    /// A one-line message that shows for a given time and then hides itself.
    /// </summary>
    public class MessageControl : UserControl
    {
        private Label lblMessage;
        private Timer timerHide;

        public MessageControl()
        {
            lblMessage = new Label();
            lblMessage.Dock = DockStyle.Fill;
            lblMessage.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(lblMessage);
            timerHide = new Timer();
            timerHide.Tick += (s, e) => { timerHide.Stop(); Visible = false; };
        }

        public void Show(string text, MessageControlType type, int milliseconds)
        {
            lblMessage.Text = text;
            // Error is shown in red, Warning in dark orange, and any other type in green.
            lblMessage.ForeColor = type == MessageControlType.Error ? Color.Red : type == MessageControlType.Warning ? Color.DarkOrange : Color.Green;
            Visible = true;
            BringToFront();
            // The timer is stopped before the interval is reset, so a new message gets its full
            // time. The interval must be at least 1, or the Timer rejects it.
            timerHide.Stop();
            timerHide.Interval = milliseconds;
            timerHide.Start();
        }
    }
}
