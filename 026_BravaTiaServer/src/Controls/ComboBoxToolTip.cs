/*
 * Extends a combo box so that, while its drop-down list is drawn, a tooltip shows the full text of
 * the item under the mouse if that text is wider than the control. WndProc catches the list-box
 * colour message, whose LParam is the drop-down list's window handle, and passes that handle to
 * RefreshToolTip. RefreshToolTip checks that the mouse is inside the list window, turns the mouse
 * height into an item index, measures the item text, and then shows or hides one shared ToolTip.
 * That ToolTip is created on first use, hidden when the list closes and disposed with the control.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace BravaTia.Server.Controls
{
    public class ComboBoxToolTip : ComboBox
    {
        #region Private members

        /// <summary>
        /// Sent to the combo box before its drop-down list is drawn; LParam carries the list
        /// window's handle.
        /// </summary>
        private const Int32 WM_CTLCOLORLISTBOX = 0x134;

        /// <summary>
        /// Mirrors the Win32 RECT layout: four 32-bit values at byte offsets 0, 4, 8 and 12, which
        /// GetWindowRect fills in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct RECT
        {
            [FieldOffset(0)]
            internal Int32 Left;
            [FieldOffset(4)]
            internal Int32 Top;
            [FieldOffset(8)]
            internal Int32 Right;
            [FieldOffset(12)]
            internal Int32 Bottom;
        }

        [DllImport("user32.dll")]
        static extern Boolean GetWindowRect(IntPtr hWnd, ref RECT lpRect);
        [DllImport("user32.dll")]
        static extern Int32 GetScrollPos(IntPtr hWnd, Int32 nBar);
        private ToolTip _toolTip;

        #endregion

        #region<Private Methods>
        /// <summary>
        /// Tests whether a screen point lies inside the list window's rectangle, edges included;
        /// returns false if GetWindowRect fails.
        /// </summary>
        private Boolean PointOfInterest(Point pt, IntPtr lbhWnd)
        {
            RECT rc = new RECT();

            if (!GetWindowRect(lbhWnd, ref rc))
            {
                return false;
            }
            if ((rc.Left <= pt.X) && (rc.Right >= pt.X) && (rc.Top <= pt.Y) && (rc.Bottom >= pt.Y))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// y is relative to the combo box's client area; offset returns the list's vertical scroll
        /// position (bar 1), which is used as the first visible item. List below the box: height
        /// 21, item height 15, offset 0 and y 40 give -1 + ceil(19 / 15) = 1. List above the box
        /// (negative y): drop-down height 106 and y -100 give -1 + ceil(6 / 15) = 0. Results
        /// outside the item range give -1.
        /// </summary>
        private Int32 IndexFromPoint(Int32 y, IntPtr lbhWnd, ref Int32 offset)
        {
            offset = GetScrollPos(lbhWnd, 1);
            var value = offset - 1;

            if (Math.Sign(y) == -1)
            {
                value = value + (Int32)Math.Ceiling(Convert.ToDouble(this.DropDownHeight + y) / Convert.ToDouble(this.ItemHeight));
            }
            else
            {
                value = value + (Int32)Math.Ceiling(Convert.ToDouble(y - this.ClientSize.Height) / Convert.ToDouble(this.ItemHeight));
            }
            if ((value >= 0) && (value < this.Items.Count))
            {
                return value;
            }
            return -1;
        }

        private void RefreshToolTip(IntPtr lbhWnd)
        {
            if (_toolTip == null)
            {
                _toolTip = new ToolTip();
            }
            var pt = Control.MousePosition;
            if (!PointOfInterest(pt, lbhWnd))
            {
                return;
            }
            pt = (this.PointToClient(pt));
            Int32 tmp = -1;
            var itemIndex = IndexFromPoint(pt.Y, lbhWnd, ref tmp);
            if (itemIndex == -1)
            {
                return;
            }

            // Line breaks become "X" so the measured text is a single line; for DataRowView items,
            // the DisplayMember column's value is used instead.
            String itemText = Items[itemIndex].ToString().Replace(Environment.NewLine, "X");

            if (Items[itemIndex].GetType() == typeof(DataRowView))
            {
                itemText = Convert.ToString(((DataRowView)Items[itemIndex])[this.DisplayMember]);
            }

            using (Graphics ctl = this.CreateGraphics())
            {
                var clientSize = this.ClientSize;
                if (ctl.MeasureString(itemText, this.Font).Width > clientSize.Width)
                {
                    // Puts the tip on the item's row. For a list below the box the height is 1 +
                    // client height + ItemHeight times the rows past the first visible one, e.g. 1
                    // + 21 + 15 × 2 = 52; otherwise it is measured up from the box by
                    // DropDownHeight.
                    if (Math.Sign(pt.Y) == 1)
                    {
                        pt = new Point(1, 1 + clientSize.Height + (this.ItemHeight * (itemIndex - tmp)));
                    }
                    else
                    {
                        pt = new Point(1, 1 - this.DropDownHeight + (this.ItemHeight * (itemIndex - tmp)));
                    }
                    _toolTip.Show(itemText, this, pt);
                }
                else
                {
                    _toolTip.Hide(this);
                }
            }
        }

        #endregion<Private Methods>

        #region<Override Methods<>
        protected override void WndProc(ref Message m)
        {
            // The base handling runs first, so the message is processed normally before the tip is
            // refreshed.
            base.WndProc(ref m);
            if (m.Msg == WM_CTLCOLORLISTBOX)
            {
                RefreshToolTip(m.LParam);
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (_toolTip != null)
                {
                    _toolTip.Dispose();
                    _toolTip = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hides the tip so it does not stay on screen after the list closes.
        /// </summary>
        protected override void OnDropDownClosed(EventArgs e)
        {
            if (_toolTip != null)
            {
                _toolTip.Hide(this);
            }
            base.OnDropDownClosed(e);
        }
        #endregion
    }
}
