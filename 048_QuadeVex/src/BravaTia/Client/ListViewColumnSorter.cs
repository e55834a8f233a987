using System.Collections.Generic;
using System.Windows.Forms;

namespace QuadeVex.BravaTia.Client
{
    /// <summary>
    /// Compares ListViewItems by the text of one column. The caller sets SortColumn and Order, then
    /// re-sorts the list.
    /// </summary>
    public class ListViewColumnSorter : System.Collections.IComparer
    {
        // Specifies the column to be sorted
        private int _columnToSort;
        // Specifies the order in which to sort (i.e. 'Ascending').
        private SortOrder _orderOfSort;
       // Case insensitive comparer object
        private System.Collections.CaseInsensitiveComparer _objectCompare;

        public ListViewColumnSorter()
        {
            _columnToSort = 0;
            // None makes Compare return 0 for every pair, so the list keeps no defined order until
            // Order is set.
            _orderOfSort = SortOrder.None;
            _objectCompare = new System.Collections.CaseInsensitiveComparer();
        }

        public int SortColumn
        {
            set
            {
                _columnToSort = value;
            }
            get
            {
                return _columnToSort;
            }
        }

        public SortOrder Order
        {
            set
            {
                _orderOfSort = value;
            }
            get
            {
                return _orderOfSort;
            }
        }

        // This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
        public int Compare(object x, object y) 
        {
            int compareResult;
            ListViewItem listviewX, listviewY;

            listviewX = (ListViewItem)x;
            listviewY = (ListViewItem)y;
            // Both items must have at least SortColumn+1 subitems, or indexing throws. Comparison
            // is by text only, so "10" sorts before "9".
            compareResult = _objectCompare.Compare(listviewX.SubItems[_columnToSort].Text, listviewY.SubItems[_columnToSort].Text);

            // Calculate correct return value based on object comparison
            if (_orderOfSort == SortOrder.Ascending)
            {
                // Ascending sort is selected, return normal result of compare operation
                return compareResult;
            }
            else if (_orderOfSort == SortOrder.Descending)
            {
                // Descending sort is selected, return negative result of compare operation
                return (-compareResult);
            }
            else
            {
                // Return '0' to indicate they are equal
                return 0;
            }
        }
    }
}
