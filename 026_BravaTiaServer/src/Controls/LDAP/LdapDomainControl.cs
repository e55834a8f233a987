/*
 * Edits an LdapDomain in place. Init copies the domain's fields into the controls and remembers
 * its tree node. Changed compares the controls with the domain. Confirm writes the values back and
 * raises DomainConfirm with the same domain and node. Cancel reloads the stored values and raises
 * DomainCancel, and the link only raises AddSyncDef.
 */
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BravaTia.Server.Controls.LDAP
{
    /// <summary>
    /// Edits one LDAP domain of the tree: name, server type, bind user and password, LDAP over SSL. Confirm
    /// writes the fields into the domain and raises DomainConfirm.
    /// </summary>
    public class LdapDomainControl : UserControl
    {
        LdapDomain _domain = null;
        private TreeNode _treeNode;
        private TextBox txtDomain, txtUser, txtPassword;
        private ComboBox cmbServerType;
        private CheckBox chkLdapOverSSL;

        public delegate void OnDomainConfirm(LdapDomain updateDomain, TreeNode treeNode);
        public event OnDomainConfirm DomainConfirm;

        public delegate void OnDomainCancel();
        public event OnDomainCancel DomainCancel;

        public delegate void OnAddSyncDef();
        public event OnAddSyncDef AddSyncDef;

        public LdapDomainControl()
        {
            InitializeComponent();
        }

        public void Init(LdapDomain domain, TreeNode treeNode)
        {
            _domain = domain;
            _treeNode = treeNode;
            txtDomain.Text = domain.DomainName;
            txtUser.Text = domain.User;
            txtPassword.Text = domain.Password;
            cmbServerType.SelectedItem = domain.ServerType;
            chkLdapOverSSL.Checked = domain.LdapOverSSL;
        }

        public bool Changed()
        {
            // Null domain values count as empty text, so a domain with no user still matches a
            // blank box. Before any Init this returns false.
            return _domain != null && (txtDomain.Text != (_domain.DomainName ?? "") || txtUser.Text != (_domain.User ?? "") || txtPassword.Text != (_domain.Password ?? "")
                || !Equals(cmbServerType.SelectedItem, _domain.ServerType) || chkLdapOverSSL.Checked != _domain.LdapOverSSL);
        }

        public void Confirm()
        {
            // Before the first Init there is no domain to write to, and no event is raised.
            if (_domain == null)
            {
                return;
            }
            _domain.DomainName = txtDomain.Text.Trim();
            _domain.User = txtUser.Text.Trim();
            _domain.Password = txtPassword.Text;
            // If nothing is selected, the server type falls back to AD.
            _domain.ServerType = (LDAPServers)(cmbServerType.SelectedItem ?? LDAPServers.AD);
            _domain.LdapOverSSL = chkLdapOverSSL.Checked;
            DomainConfirm?.Invoke(_domain, _treeNode);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Reloading from the domain object throws away edits that were not confirmed. It
            // expects Init to have run already, because Init reads the domain's fields.
            Init(_domain, _treeNode);
            DomainCancel?.Invoke();
        }

        /// <summary>
        /// The labels sit 30 pixels apart from y=15, so the fourth one, "Password:", lands at
        /// y=105, level with txtPassword at 102.
        /// </summary>
        private void InitializeComponent()
        {
            string[] labels = { "Domain:", "Server type:", "User:", "Password:" };
            for (int i = 0; i < labels.Length; i++)
            {
                Controls.Add(new Label { Text = labels[i], Location = new Point(10, 15 + i * 30), Size = new Size(90, 20) });
            }
            txtDomain = new TextBox { Location = new Point(105, 12), Size = new Size(250, 20) };
            cmbServerType = new ComboBox { Location = new Point(105, 42), Size = new Size(150, 21), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbServerType.Items.AddRange(new object[] { LDAPServers.AD, LDAPServers.ED, LDAPServers.AL });
            txtUser = new TextBox { Location = new Point(105, 72), Size = new Size(250, 20) };
            txtPassword = new TextBox { Location = new Point(105, 102), Size = new Size(250, 20), UseSystemPasswordChar = true };
            chkLdapOverSSL = new CheckBox { Text = "LDAP over SSL", Location = new Point(105, 130), Size = new Size(150, 20) };
            Button btnConfirm = new Button { Text = "Confirm", Location = new Point(105, 165), Size = new Size(75, 23) };
            btnConfirm.Click += (s, e) => Confirm();
            Button btnCancel = new Button { Text = "Cancel", Location = new Point(190, 165), Size = new Size(75, 23) };
            btnCancel.Click += btnCancel_Click;
            LinkLabel lnkAddSync = new LinkLabel { Text = "Add synchronization definition", Location = new Point(105, 200), Size = new Size(250, 20) };
            lnkAddSync.LinkClicked += (s, e) => AddSyncDef?.Invoke();
            Controls.AddRange(new Control[] { txtDomain, cmbServerType, txtUser, txtPassword, chkLdapOverSSL, btnConfirm, btnCancel, lnkAddSync });
            Name = "LdapDomainControl";
        }
    }
}
