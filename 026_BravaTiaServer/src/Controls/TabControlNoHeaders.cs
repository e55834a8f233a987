using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server.Controls
{
    /// <summary>
    /// A tab control whose pages are chosen by code only: each page fills the whole control, over the tab
    /// headers.
    /// </summary>
    public class TabControlNoHeaders : TabControl
    {
        public override Rectangle DisplayRectangle
        {
            get { return ClientRectangle; }
        }
    }
}
