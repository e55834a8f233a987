/*
 * Wraps a WinForms button so it can show the Windows elevation shield icon. Whenever ShowShield is
 * set, it sends the native BCM_SETSHIELD message to the button's handle. The constructor turns the
 * shield on.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BravaTia.Shared.Controls
{
    public class ShieldButton : System.Windows.Forms.Button
    {
        [System.Runtime.InteropServices.DllImport("user32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern System.IntPtr SendMessage(
            System.Runtime.InteropServices.HandleRef hWnd, uint Msg,
            System.IntPtr wParam, System.IntPtr lParam);

        public ShieldButton()
        {
            // The shield is drawn by the native button, which WinForms uses only with
            // FlatStyle.System.
            FlatStyle = System.Windows.Forms.FlatStyle.System;
            ShowShield = true;
        }

        const uint BCM_SETSHIELD = 0x0000160C;

        private bool m_showShield;
        public bool ShowShield
        {
            get { return m_showShield; }
            set
            {
                m_showShield = value;
                SendMessage(new System.Runtime.InteropServices.HandleRef(
                this, this.Handle), BCM_SETSHIELD, System.IntPtr.Zero, (System.IntPtr)(m_showShield ? 1 : 0));
            }
        }
    }
}
