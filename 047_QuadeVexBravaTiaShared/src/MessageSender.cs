/*
 * Creates a native window whose caption is the sender name. For each WM_COPYDATA message, WndProc
 * extracts the payload string through WinAPIs.GetMessageString and raises OnMessageReceive
 * synchronously on the window's thread. Every message, handled or not, is then passed on to
 * default processing.
 */
using System.Windows.Forms;

namespace QuadeVex.BravaTia.Shared
{
    public delegate void OnReceive(string message);

    public class MessageSender : NativeWindow
    {
        
        private string _name;
        public event OnReceive OnMessageReceive;

        public MessageSender(string senderName)
        {            
            this._name = senderName;
            CreateParams cp = new CreateParams();
            cp.Caption = senderName;
            CreateHandle(cp);
        }


        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)WinAPIs.WM_COPYDATA)
            {
                string message = WinAPIs.GetMessageString(m.LParam);
                if (OnMessageReceive != null)
                {
                    OnMessageReceive(message);
                }
            }
            base.WndProc(ref m);
        }

        public string Name
        {
            get
            {
                return this._name;
            }
        }
    }
}
