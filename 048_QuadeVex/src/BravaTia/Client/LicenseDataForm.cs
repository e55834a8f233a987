/*
 * Fills two linked lists: the upper one gets one row per licence from the licence reply, and the
 * lower one gets the active products for the row selected above. The two SetData overloads can
 * arrive in either order and from any thread. Each one moves itself onto the UI thread, updates
 * its own part and then calls FillUsers, so the lower list reflects whichever reply landed last.
 * The Server and License cells of the selected row are the keys that link the two replies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using QuadeVex.BravaTia.Client.VO;

namespace QuadeVex.BravaTia.Client
{
    /// <summary>
    /// License Usage Information: the licences of the server (total and in use) and, for the
    /// selected licence, who holds it since when. Opening the form and Refresh raise RefreshEvent;
    /// the agent sends the requests and hands the server's replies to SetData, on its reply
    /// threads.
    /// </summary>
    public class LicenseDataForm : Form
    {
        /// <summary>
        /// Raised from the Load event and from the Refresh button; when it has no subscriber
        /// nothing is requested.
        /// </summary>
        public event RefreshEventHandler RefreshEvent;

        private ListView listViewLicenses = new ListView();
        private ListView listViewUsers = new ListView();
        private Button btnRefresh = new Button();
        /// <summary>
        /// Last products reply. It stays null until the first one arrives, and until then FillUsers
        /// leaves the user list empty.
        /// </summary>
        private ActiveProducts _activeProducts;

        public LicenseDataForm()
        {
            Text = "BravaTia - License Usage Information";
            ClientSize = new Size(560, 390);
            // The licence list spans y 5 to 205 and the user list spans 212 to 352, which leaves
            // room for the button at 358.
            InitList(listViewLicenses, 5, 200, "Vendor", "Server", "License", "Total", "In use");
            InitList(listViewUsers, 212, 140, "Workstation", "User", "Start time");
            // Any change of selection, including the one made in SetData, rebuilds the user list
            // from the stored products.
            listViewLicenses.SelectedIndexChanged += delegate { FillUsers(); };
            btnRefresh.Text = "Refresh";
            btnRefresh.Location = new Point(5, 358);
            btnRefresh.Click += delegate { OnRefresh(); };
            Controls.Add(btnRefresh);
            // Load fires when the form is first shown, not at construction, so a handler attached
            // between construction and Show still gets the first request.
            Load += delegate { OnRefresh(); };
        }

        private void InitList(ListView list, int top, int height, params string[] columns)
        {
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.Location = new Point(5, top);
            list.Size = new Size(550, height);
            foreach (string column in columns)
            {
                // Every column is 108 px wide, so five columns take 540 px inside the 550 px list.
                list.Columns.Add(column, 108);
            }
            Controls.Add(list);
        }

        private void OnRefresh()
        {
            if (RefreshEvent != null)
            {
                RefreshEvent();
            }
        }

        public void SetData(List<LicenseData> licenses)
        {
            // ListView must be touched only on the thread that created it. BeginInvoke queues this
            // same overload there and returns at once, without waiting.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<List<LicenseData>>(SetData), licenses);
                return;
            }
            // Clearing also drops the selection, so the user list would stay empty unless the
            // first row is selected again below.
            listViewLicenses.Items.Clear();
            foreach (LicenseData license in licenses)
            {
                listViewLicenses.Items.Add(new ListViewItem(new string[] { license.Vendor, license.Server, license.LicenseName,
                    license.TotalNumberOfLicenses.ToString(), license.NumberOfUsedLicense.ToString() }));
            }
            if (listViewLicenses.Items.Count > 0)
            {
                // Selecting the row raises SelectedIndexChanged, which fills the users. The
                // explicit FillUsers call below also covers an empty reply, where it clears the
                // user list.
                listViewLicenses.Items[0].Selected = true;
            }
            Cursor = Cursors.Default;
            FillUsers();
        }

        public void SetData(ActiveProducts products)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<ActiveProducts>(SetData), products);
                return;
            }
            _activeProducts = products;
            Cursor = Cursors.Default;
            FillUsers();
        }

        private void FillUsers()
        {
            listViewUsers.Items.Clear();
            if (_activeProducts == null || listViewLicenses.SelectedItems.Count == 0)
            {
                return;
            }
            ListViewItem license = listViewLicenses.SelectedItems[0];
            // Cell 0 is Vendor, so cells 1 and 2 hold Server and License. For example, a row "V,
            // srv1, CAD, 10, 3" asks for the products of ("srv1", "CAD").
            foreach (ActiveProduct product in _activeProducts.GetActiveProductDetails(license.SubItems[1].Text, license.SubItems[2].Text))
            {
                // The "G" format gives the short date and long time in the current culture.
                listViewUsers.Items.Add(new ListViewItem(new string[] { product.Workstation, product.UserName, product.StartTime.ToString("G") }));
            }
        }
    }
}
