/*
 * Edits one LDAP synchronization definition through the controls built in InitializeComponent.
 * Init stores the definition, its domain, the license flag and a tree node, then InitUIwithSync
 * copies every field into the controls while _isInit holds back depth resets. SaveData reads the
 * controls back into the stored definition or a fresh one, after clamping group depth to user
 * depth and checking the flat group name and group attribute; Changed and btnPreview_Click use a
 * fresh copy so the stored one stays as it was. Confirm raises SyncConfirm and Cancel reloads the
 * controls and raises SyncCancel. The start-node browser loads the LDAP tree on a worker thread,
 * and Preview sends the hierarchical rules to the server and shows the returned hierarchy.
 */
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared;
using SeltaNo.Shared.Ldap;
using log4net;
using log4net.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using TreeNode = System.Windows.Forms.TreeNode; //to help resolve build server

namespace BravaTia.Server.Controls.LDAP
{
    public partial class LdapSyncControl : UserControl
    {
        /// <summary>
        /// The definition being edited. SaveData writes into this same object unless asked for a
        /// new one, so the SyncConfirm event carries the updated instance.
        /// </summary>
        LdapSyncDefinition _sync = null;
        /// <summary>
        /// Its ServerType picks the attribute lists, and its connection data is used when browsing
        /// the tree and requesting a preview.
        /// </summary>
        LdapDomain _ldapDomain = null;
        /// <summary>
        /// When false, the group rules box is disabled, the license warning can show, and a
        /// definition other than NoGroups cannot be enabled.
        /// </summary>
        bool _hasAdvancedLicense;
        /// <summary>
        /// Created on the first Select click and reused afterwards, so a tree already filled for
        /// this domain is not loaded again when the dialog reopens.
        /// </summary>
        private LdapBrowser _ldapBrowser = null;
        /// <summary>
        /// Passed back with SyncConfirm. Confirm raises nothing while it is null.
        /// </summary>
        private TreeNode _treeNode;
        /// <summary>
        /// txtName_TextChanged walks this control's children by name to rename the selected domain
        /// tree node.
        /// </summary>
        private readonly LdapConfigControl ldapConfigControl;
        /// <summary>
        /// True only while InitUIwithSync runs, so ResetNumOfGroupsDepth leaves the loaded group
        /// depth alone.
        /// </summary>
        private bool _isInit;
        /// <summary>
        /// The edit box inside the interval NumericUpDown. Its text is checked on every change,
        /// before the control commits a Value.
        /// </summary>
        private TextBox changedIntervalValue;
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised by Confirm with the saved definition and the tree node given to Init.
        /// </summary>
        public delegate void OnSyncConfirm(LdapSyncDefinition updateSync, TreeNode treeNode);
        public event OnSyncConfirm SyncConfirm;

        /// <summary>
        /// Raised by Cancel after the controls have been reloaded from the stored definition.
        /// </summary>
        public delegate void OnSyncCancel();
        public event OnSyncCancel SyncCancel;

        /// <summary>
        /// InitializeComponent must run first because every line below uses designer-created
        /// controls. The AD attribute list set here is a starting value that InitUIwithSync
        /// replaces to match the domain's server type.
        /// </summary>
        public LdapSyncControl(LdapConfigControl ldapConfigControl)
        {
            InitializeComponent();
            this.ldapConfigControl = ldapConfigControl;
            this.cmbGroupAttributeSync.DataSource = BravaTia.Server.Properties.Settings.Default.ad_ldap_user_properties;
            // Child 1 of the NumericUpDown is its text part. Hooking it catches values typed by
            // hand, which the control would otherwise only clamp when it commits.
            this.changedIntervalValue = (TextBox)this.txtSyncTimeInterval.Controls[1];
            this.changedIntervalValue.TextChanged += ChangedIntervalValue_TextChanged;
        }

        /// <summary>
        /// Fires on each text change. Blank text, or a number outside 1–720, is replaced with 24.
        /// For example, typing "0" falls below Minimum 1, and "721" exceeds Maximum 720.
        /// </summary>
        private void ChangedIntervalValue_TextChanged(object sender, EventArgs e)
        {
            var value = ((TextBox)sender).Text;
            if (String.IsNullOrWhiteSpace(value))
            {
                InvalidInterval(sender);
                return;
            }
            // Decimal comparison against the NumericUpDown's own bounds keeps this check in step
            // with the designer values.
            var textValue = Convert.ToDecimal(value);

            if (textValue > this.txtSyncTimeInterval.Maximum || textValue < this.txtSyncTimeInterval.Minimum)
            {
                InvalidInterval(sender);
            }
        }

        /// <summary>
        /// Writing "24" fires ChangedIntervalValue_TextChanged again, and that pass accepts it
        /// because 24 lies within 1–720. SelectAll afterwards lets the user's next keystroke
        /// replace the reset value.
        /// </summary>
        private static void InvalidInterval(object sender)
        {
            var newLine = Environment.NewLine;
            ((TextBox)sender).Text = "24";
            MessageBox.Show($@"The interval value can be between 1 to 720 hours.{newLine}Please note, the interval value has reset to 24 hours.", @"Invalid value", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            ((TextBox)sender).SelectAll();
        }

        /// <summary>
        /// Maps the SyncType flags onto the group-rule radios and the hierarchical sub-options.
        /// </summary>
        void InitSyncType()
        {

            rbtNoGroup.Checked = (_sync.SyncType & LdapSyncType.NoGroups) == LdapSyncType.NoGroups;
            // Any one of the four hierarchical flags is enough to select Hierarchical. For
            // example, SyncType HierarchicalSecurity alone checks it, and only ckSecurityGrp stays
            // checked below.
            rbtHierarchicalGroups.Checked = (_sync.SyncType & LdapSyncType.HierarchicalOU) == LdapSyncType.HierarchicalOU
                                    || (_sync.SyncType & LdapSyncType.HierarchicalSecurity) == LdapSyncType.HierarchicalSecurity
                                    || (_sync.SyncType & LdapSyncType.HierarchicalDistribution) == LdapSyncType.HierarchicalDistribution
                                    || (_sync.SyncType & LdapSyncType.IncludeSchemaCustomObjects) == LdapSyncType.IncludeSchemaCustomObjects;

            if (rbtHierarchicalGroups.Checked)
            {
                ckOuGrp.Checked = (_sync.SyncType & LdapSyncType.HierarchicalOU) == LdapSyncType.HierarchicalOU;
                ckSecurityGrp.Checked = (_sync.SyncType & LdapSyncType.HierarchicalSecurity) == LdapSyncType.HierarchicalSecurity;
                ckDistributionGrp.Checked = (_sync.SyncType & LdapSyncType.HierarchicalDistribution) == LdapSyncType.HierarchicalDistribution;
                ckIncludeSchemaCustomObjects.Checked = (_sync.SyncType & LdapSyncType.IncludeSchemaCustomObjects) == LdapSyncType.IncludeSchemaCustomObjects;
            }
            else
            {
                // A forced fallback. Flat and UserAttribute are applied last, and because all
                // these radios share grpGroups, checking one of them unchecks NoGroup again.
                rbtNoGroup.Checked = true;
            }

            // The sub-options apply only to the hierarchical rule, so they follow its radio.
            ckOuGrp.Enabled = ckSecurityGrp.Enabled = ckDistributionGrp.Enabled = ckIncludeSchemaCustomObjects.Enabled = rbtHierarchicalGroups.Checked;
            rbtFlatGroup.Checked = ((_sync.SyncType & LdapSyncType.Flat) == LdapSyncType.Flat);
            rbtAttributeGroup.Checked = ((_sync.SyncType & LdapSyncType.UserAttribute) == LdapSyncType.UserAttribute);
        }

        /// <summary>
        /// Precondition: sync is non-null. An empty start path is replaced with the path BuildPath
        /// makes for the domain with an empty relative part, and that path is written into the
        /// definition itself.
        /// </summary>
        public void Init(LdapSyncDefinition sync, LdapDomain parent, bool hasAdvancedLicnese, TreeNode treeNode)
        {
            _sync = sync;
            _ldapDomain = parent;
            _treeNode = treeNode;
            if (string.IsNullOrEmpty(_sync.StartNodePath))
            {
                _sync.StartNodePath = LdapSyncDefinition.BuildPath(_ldapDomain, "");
            }
            _hasAdvancedLicense = hasAdvancedLicnese;
            // True when the type is anything other than NoGroups, which makes the group settings
            // open already expanded.
            var isNoGroup = _sync.SyncType != LdapSyncType.NoGroups;
            ShowAdvanceConfiguration(isNoGroup);
            InitUIwithSync();
        }

        /// <summary>
        /// Copies the stored definition into the controls. Cancel also calls this method to discard
        /// edits.
        /// </summary>
        void InitUIwithSync()
        {
            _isInit = true;
            txtName.Text = _sync.Name;
            // Shown as enabled only if the definition is enabled and either needs no groups or the
            // license allows groups. For example, an enabled Flat sync without a license shows
            // unchecked.
            chkEnabled.Checked = _sync.Enabled && (_sync.SyncType == LdapSyncType.NoGroups || _hasAdvancedLicense);
            txtStartNode.Text = _sync.StartNodePath;
            // A NumericUpDown throws on values outside its Minimum and Maximum, so the stored
            // interval must lie within 1–720.
            txtSyncTimeInterval.Value = _sync.SyncInterval;
            radioButtonSyncUSers.Checked = (_sync.ObjectTypesToSync == LdapObjectsTypeToSync.Users);
            radioButtonSyncComputers.Checked = (_sync.ObjectTypesToSync == LdapObjectsTypeToSync.Computers);

            // StartFrom stores the hour as text, and both hour lists hold 00:00 to 23:00 in order,
            // so the hour equals the index. For example, "7" selects index 7, "07:00".
            if (_sync.ByInterval == true)
            {
                rbtByInterval.Checked = true;
                this.cmbStartFrom.SelectedIndex = int.Parse(_sync.StartFrom);
            }
            else
            {
                // CheckDay removes each day it finds from this list, so the days left over are the
                // ones with no stored row.
                var allChkBoxes = new List<CheckBox> { chkSunday, chkMonday, chkTuesday, chkWednesday, chkThursday, chkFriday, chkSaturday };

                rbtByTime.Checked = true;
                this.cmbAtTime.SelectedIndex = int.Parse(_sync.StartFrom);
                foreach (var syncDay in _sync.LdapSyncDays)
                {
                    // WeekDay "1" to "7" runs from Sunday to Saturday. SaveData writes the same
                    // codes back.
                    switch (syncDay.WeekDay)
                    {
                        case "1":
                            CheckDay(allChkBoxes, syncDay.Id, chkSunday);
                            break;

                        case "2":
                            CheckDay(allChkBoxes, syncDay.Id, chkMonday);
                            break;
                        case "3":
                            CheckDay(allChkBoxes, syncDay.Id, chkTuesday);
                            break;
                        case "4":
                            CheckDay(allChkBoxes, syncDay.Id, chkWednesday);
                            break;
                        case "5":
                            CheckDay(allChkBoxes, syncDay.Id, chkThursday);
                            break;
                        case "6":
                            CheckDay(allChkBoxes, syncDay.Id, chkFriday);
                            break;
                        case "7":
                            CheckDay(allChkBoxes, syncDay.Id, chkSaturday);
                            break;
                    }
                }
                //to avoid values which were selected on UI but not in the SyncDB
                allChkBoxes.ForEach(x => ResetUncheckedDayCheckbox(x));
            }

            try
            {
                // Rebuilds the list first, because the stored attribute is looked up by its
                // position in the server-specific list. A null attribute falls back to index 0,
                // the first entry of that list.
                SetUserNameAttributeByLdapType();
                var usernameAttrIndex = _sync.UsernameAttribute == null ? 0 : cmbUserNameAttribute.Items.IndexOf(_sync.UsernameAttribute);
                cmbUserNameAttribute.SelectedIndex = usernameAttrIndex;
            }
            catch (Exception e)
            {
                Logger.ErrorExt("Error initializing user name attribute: " + _sync.UsernameAttribute, e);
                cmbUserNameAttribute.SelectedIndex = 0;
            }
            // The enum value is used directly as an index, so the order of the three designer
            // entries must match LdapSyncUserMembership.
            cmbUserAffiliation.SelectedIndex = (int)(_sync.UserMembershipFilter);
            // Each depth assignment fires ValueChanged and ForceSearchDepthValidity against
            // whatever user depth the control holds at that moment. The group depth is assigned
            // again below, once the user depth is in place.
            numGroupDepth.Value = _sync.GroupSyncDepth;
            numUserDepth.Value = _sync.UserSyncDepth;


            chkSyncOnlyUsersInDB.Checked = _sync.BravatiaUsersOnly;

            numGroupDepth.Value = _sync.GroupSyncDepth;

            // Checking the radios runs their handlers, which enable fields and copy
            // chkSetDefaultGroup into the per-rule boxes.
            InitSyncType();

            txtFixedGroupName.Text = _sync.FlatFixGroupName;
            cmbGroupAttributeSync.Text = _sync.GroupAttribute;
            txtAttributePattern.Text = _sync.GroupAttributePattern;
            chkCreateGroupFromStartNode.Checked = _sync.StartNodeBecomesGroup;
            chkSetDefaultGroup.Checked = _sync.SetDefaultGroup;
            // Runs again because chkSetDefaultGroup is only loaded on the line above, after
            // InitSyncType's handlers have already copied the old value.
            SetPreviewButton();

            // Swapping the DataSource can change the combo's text, which is why GroupAttribute is
            // applied again after the switch. An unknown server type throws.
            switch (_ldapDomain.ServerType)
            {
                case LDAPServers.AD:
                    this.cmbGroupAttributeSync.DataSource = BravaTia.Server.Properties.Settings.Default.ad_ldap_user_properties;
                    break;
                case LDAPServers.ED:
                    this.cmbGroupAttributeSync.DataSource = BravaTia.Server.Properties.Settings.Default.ed_ldap_user_properties;
                    break;
                case LDAPServers.AL:
                    this.cmbGroupAttributeSync.DataSource = BravaTia.Server.Properties.Settings.Default.apache_ldap_user_properties;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            cmbGroupAttributeSync.Text = _sync.GroupAttribute;

            //Set Object state to Sync Method
            this.rbtByInterval_CheckedChanged(null, null);
            // Runs after the schedule handler, so the depth resets it sets off still see _isInit
            // as true.
            _isInit = false;
        }

        /// <summary>
        /// Index 0 of each list is the default for a definition with no stored attribute. Server
        /// types not listed keep the three designer entries.
        /// </summary>
        private void SetUserNameAttributeByLdapType()
        {
            switch (_ldapDomain.ServerType)
            {
                case LDAPServers.AD:
                    cmbUserNameAttribute.Items.Clear();
                    cmbUserNameAttribute.Items.AddRange(new object[] { "sAMAccountName", "cn", "userPrincipalName"});
                    break;
                case LDAPServers.ED:
                    cmbUserNameAttribute.Items.Clear();
                    cmbUserNameAttribute.Items.AddRange(new object[] { "cn", "userPrincipalName" });
                    break;
                case LDAPServers.AL:
                    cmbUserNameAttribute.Items.Clear();
                    cmbUserNameAttribute.Items.AddRange(new object[] { "cn", "sAMAccountName", "userPrincipalName"});
                    break;
            }
        }

        /// <summary>
        /// Tag 0 marks a day with no stored row, so SaveData sends 0 as its id.
        /// </summary>
        private void ResetUncheckedDayCheckbox(CheckBox dayCheckBox)
        {
            dayCheckBox.Checked = false;
            dayCheckBox.Tag = 0;
        }

        /// <summary>
        /// Keeps the stored row id in Tag so an unchanged day is saved back with the same id.
        /// </summary>
        private void CheckDay(List<CheckBox> allDaysCheckBox, int dayId, CheckBox dayCheckBox)
        {
            dayCheckBox.Checked = true;
            dayCheckBox.Tag = dayId;
            allDaysCheckBox.Remove(dayCheckBox);
        }

        /// <summary>
        /// When newObject is true, or nothing is stored, the values go into a new definition and
        /// _sync is not touched. The depth clamp runs before validation and can change
        /// numGroupDepth and show a message. Returns null if the flat name or the group attribute
        /// fails validation.
        /// </summary>
        internal LdapSyncDefinition SaveData(bool newObject = false)
        {
            var syncDef = (_sync == null || newObject) ? new LdapSyncDefinition() : _sync;

            ForceSearchDepthValidity();
            if (!ValidateSync())
            {
                return null;
            }

            syncDef.Name = txtName.Text;

            syncDef.Enabled = chkEnabled.Checked;

            syncDef.StartNodePath = txtStartNode.Text;

            syncDef.SyncInterval = (int)txtSyncTimeInterval.Value;
            syncDef.ObjectTypesToSync = radioButtonSyncUSers.Checked ? LdapObjectsTypeToSync.Users : LdapObjectsTypeToSync.Computers;
            syncDef.UsernameAttribute = cmbUserNameAttribute.Text;
            syncDef.UserMembershipFilter = (LdapSyncUserMembership)cmbUserAffiliation.SelectedIndex;
            syncDef.UserSyncDepth = (int)numUserDepth.Value;
            // The box is disabled while computers are synced, so computer syncs always save false
            // here.
            syncDef.BravatiaUsersOnly = chkSyncOnlyUsersInDB.Enabled && chkSyncOnlyUsersInDB.Checked;
            syncDef.GroupSyncDepth = (int)numGroupDepth.Value;


            SaveSyncType(syncDef);
            syncDef.FlatFixGroupName = txtFixedGroupName.Text;

            // The attribute and pattern are kept only for the attribute rule. Every other rule
            // saves them as empty strings.
            if (rbtAttributeGroup.Checked)
            {
                syncDef.GroupAttribute = cmbGroupAttributeSync.Text;
                syncDef.GroupAttributePattern = txtAttributePattern.Text;
            }
            else
            {
                syncDef.GroupAttribute = "";
                syncDef.GroupAttributePattern = "";
            }

            syncDef.StartNodeBecomesGroup = chkCreateGroupFromStartNode.Checked;
            syncDef.SetDefaultGroup = chkSetDefaultGroup.Checked;

            syncDef.ByInterval = rbtByInterval.Checked;
            var startDays = new List<LdapSyncDays>();
            if (syncDef.ByInterval)
            {
                if (this.cmbStartFrom.SelectedItem != null)
                {
                    // Saves only the hour part of the text. For example, "07:00" is split at ':'
                    // into "07", which int.Parse turns back into index 7 on load.
                    syncDef.StartFrom = this.cmbStartFrom.SelectedItem.ToString().Split(':')[0];
                }
            }
            else
            {
                // In time mode this assumes an hour is selected. The schedule handler sets index 0
                // whenever interval mode is on, and the list is a drop-down list.
                syncDef.StartFrom = this.cmbAtTime.SelectedItem.ToString().Split(':')[0];

                if (chkSunday.Checked)
                {
                    // The designer sets Tag to the string "0" and CheckDay sets an int, so it is
                    // turned into text before parsing.
                    startDays.Add(new LdapSyncDays(int.Parse(chkSunday.Tag.ToString()), "1"));
                }
                if (chkMonday.Checked)
                {
                    startDays.Add(new LdapSyncDays(int.Parse(chkMonday.Tag.ToString()), "2"));
                }
                if (chkTuesday.Checked)
                {
                    startDays.Add(new LdapSyncDays(int.Parse(chkTuesday.Tag.ToString()), "3"));
                }
                if (chkWednesday.Checked)
                {
                    startDays.Add(new LdapSyncDays(int.Parse(chkWednesday.Tag.ToString()), "4"));
                }
                if (chkThursday.Checked)
                {
                    startDays.Add(new LdapSyncDays(int.Parse(chkThursday.Tag.ToString()), "5"));
                }
                if (chkFriday.Checked)
                {
                    startDays.Add(new LdapSyncDays(int.Parse(chkFriday.Tag.ToString()), "6"));
                }
                if (chkSaturday.Checked)
                {
                    startDays.Add(new LdapSyncDays(int.Parse(chkSaturday.Tag.ToString()), "7"));
                }

                // Only time mode replaces the days. In interval mode syncDef keeps whatever days
                // it already had.
                syncDef.LdapSyncDays = startDays.ToArray();
            }

            return syncDef;
        }

        /// <summary>
        /// Builds SyncType from nothing, OR-ing one flag per checked option. For example,
        /// Hierarchical with OU and Security checked gives HierarchicalOU | HierarchicalSecurity.
        /// </summary>
        private void SaveSyncType(LdapSyncDefinition syncDef)
        {
            ClearSyncTypeFlags(syncDef);
            if (rbtNoGroup.Checked)
            {
                syncDef.SyncType = syncDef.SyncType | LdapSyncType.NoGroups;
            }

            if (rbtHierarchicalGroups.Checked)
            {
                if (ckOuGrp.Checked) 
                    syncDef.SyncType = syncDef.SyncType | LdapSyncType.HierarchicalOU;

                if (ckSecurityGrp.Checked) 
                    syncDef.SyncType = syncDef.SyncType | LdapSyncType.HierarchicalSecurity;

                if (ckDistributionGrp.Checked) 
                    syncDef.SyncType = syncDef.SyncType | LdapSyncType.HierarchicalDistribution;

                if (ckIncludeSchemaCustomObjects.Checked) 
                    syncDef.SyncType = syncDef.SyncType | LdapSyncType.IncludeSchemaCustomObjects;
            }

            if (rbtFlatGroup.Checked)
            {
                syncDef.SyncType = syncDef.SyncType | LdapSyncType.Flat;
            }

            if (rbtAttributeGroup.Checked)
            {
                syncDef.SyncType = syncDef.SyncType | LdapSyncType.UserAttribute;
            }
        }

        private void ClearSyncTypeFlags(LdapSyncDefinition syncDef)
        {
            syncDef.SyncType = LdapSyncType.Default;
        }

        /// <summary>
        /// Builds a fresh copy from the controls and compares it with the stored definition using
        /// LdapSyncDefinitionComparer. This also runs the depth clamp and the validators, with
        /// their messages and error marks.
        /// </summary>
        public bool Changed()
        {
            var data = SaveData(true);
            return !new LdapSyncDefinitionComparer().Equals(data, _sync);
        }

        private void lnkLblAdvance_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowAdvanceConfiguration(true);
        }

        /// <summary>
        /// While expanded, the "show" link stays visible but disabled. The license warning appears
        /// only when the box is shown and there is no license.
        /// </summary>
        private void ShowAdvanceConfiguration(bool show)
        {
            lnkLblHideAdvance.Visible = show;
            lnkLblAdvance.Visible = true;
            lnkLblAdvance.Enabled = !show;
            grpGroups.Visible = show;
            grpGroups.Enabled = _hasAdvancedLicense;
            lblLicenseWarning.Visible = (!_hasAdvancedLicense) & show;
        }

        private void lnkLblHideAdvance_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowAdvanceConfiguration(false);
        }

        #region Advance

        /// <summary>
        /// Fires both when Flat is checked and when it is unchecked, so the name box and its error
        /// mark follow either change.
        /// </summary>
        private void rbtFlatGroup_CheckedChanged(object sender, EventArgs e)
        {
            txtFixedGroupName.Enabled = rbtFlatGroup.Checked;
            SetPreviewButton();
            ValidateFixedGroupName();
        }

        /// <summary>
        /// Besides the preview button, this keeps the three per-rule "Set Default Group" boxes in
        /// line with chkSetDefaultGroup, the box SaveData reads. Each per-rule box also writes its
        /// state back into chkSetDefaultGroup through chkSetDefaultGroupForRule_CheckedChanged, so
        /// the order of these assignments decides the final value.
        /// </summary>
        private void SetPreviewButton()
        {
           this.btnPreview.Enabled = rbtHierarchicalGroups.Checked;

            this.chkSetDefaultGroupFlat.Enabled = this.rbtFlatGroup.Checked;
            // Group search depth and its labels apply only to the hierarchical rule.
            this.chkSetDefaultGroupHierarchical.Enabled = this.label5.Enabled = this.label3.Enabled = this.numGroupDepth.Enabled = this.rbtHierarchicalGroups.Checked;
            this.chkSetDefaultGroupUserAttribute.Enabled = this.rbtAttributeGroup.Checked;

            if (this.rbtNoGroup.Checked)
            {
                this.chkSetDefaultGroupUserAttribute.Checked = this.chkSetDefaultGroupHierarchical.Checked = this.chkSetDefaultGroupFlat.Checked = false;
                this.ResetNumOfGroupsDepth();
                return;
            }

            if (this.rbtFlatGroup.Checked)
            {
                this.chkSetDefaultGroupHierarchical.Checked = this.chkSetDefaultGroupUserAttribute.Checked = false;
                this.chkSetDefaultGroupFlat.Checked = this.chkSetDefaultGroup.Checked;
                this.ResetNumOfGroupsDepth();
                return;
            }

            // Only this branch keeps the group depth, because depth matters only for hierarchical
            // groups.
            if (this.rbtHierarchicalGroups.Checked)
            {
                this.chkSetDefaultGroupFlat.Checked = this.chkSetDefaultGroupUserAttribute.Checked = false;
                this.chkSetDefaultGroupHierarchical.Checked = this.chkSetDefaultGroup.Checked;
                return;
            }

            if (this.rbtAttributeGroup.Checked)
            {
                this.chkSetDefaultGroupFlat.Checked = this.chkSetDefaultGroupHierarchical.Checked = false;
                this.chkSetDefaultGroupUserAttribute.Checked = this.chkSetDefaultGroup.Checked;
                this.ResetNumOfGroupsDepth();
                return;
            }

            // Reached when no rule radio is checked.
            this.chkSetDefaultGroupFlat.Checked =
                this.chkSetDefaultGroupHierarchical.Checked =
                    this.chkSetDefaultGroupUserAttribute.Checked = false;
            this.ResetNumOfGroupsDepth();
        }

        /// <summary>
        /// Setting 0 fires ForceSearchDepthValidity. For example, with a user depth of 3, the group
        /// depth goes straight back to 3 and a warning is shown.
        /// </summary>
        private void ResetNumOfGroupsDepth()
        {
            if (!this._isInit)
            {
                this.numGroupDepth.Value = 0;
            }
        }

        /// <summary>
        /// Also enables "Include Start Node", which belongs only to the hierarchical rule.
        /// </summary>
        private void rbtHierarchicalGroups_CheckedChanged(object sender, EventArgs e)
        {
            ckOuGrp.Enabled = ckSecurityGrp.Enabled = ckDistributionGrp.Enabled = ckIncludeSchemaCustomObjects.Enabled = rbtHierarchicalGroups.Checked;
            chkCreateGroupFromStartNode.Enabled = rbtHierarchicalGroups.Checked;
            SetPreviewButton();
        }

        private void rbtAttributeGroup_CheckedChanged(object sender, EventArgs e)
        {
            cmbGroupAttributeSync.Enabled = rbtAttributeGroup.Checked;
            txtAttributePattern.Enabled = rbtAttributeGroup.Checked;
            SetPreviewButton();
            // If the attribute rule is chosen with an empty combo, the current DataSource entry is
            // inserted. A null SelectedValue inserts nothing.
            if (rbtAttributeGroup.Checked && this.cmbGroupAttributeSync.Text.IsNullOrWhiteSpace())
            {
                this.cmbGroupAttributeSync.SelectedText = this.cmbGroupAttributeSync.SelectedValue?.ToString();
            }

            ValidateGroupAttribute();
        }

        #endregion Advance
        /// <summary>
        /// Shows the info message only when SaveData passed validation.
        /// </summary>
        private void btnConfirm_Click(object sender, EventArgs e)
        {
           if (this.Confirm())
           {
               this.messageControl.Show("Temporarily saved Successfully", MessageControlType.Info, 2000);
           }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
           this.Cancel();
        }

        /// <summary>
        /// Selecting btnCancel first makes the validators, which skip their errors while it is
        /// selected, leave the reloaded fields unmarked.
        /// </summary>
        internal void Cancel()
        {
           this.btnCancel.Select();
            this.InitUIwithSync();
           this.SyncCancel?.Invoke();
        }

        /// <summary>
        /// Without newObject, SaveData writes into _sync, so the event passes the updated
        /// definition. On failure the group box is expanded, because both validated fields sit
        /// inside it.
        /// </summary>
        internal bool Confirm()
        {
            LdapSyncDefinition syncDef = SaveData();
            if (syncDef == null)
            {
                ShowAdvanceConfiguration(true);
                return false;
            }

            if (SyncConfirm != null && _treeNode != null && _sync != null)
            {
                SyncConfirm(_sync, _treeNode);
            }

            return true;
        }

        private void btnSelectStartNode_Click(object sender, EventArgs e)
        {
            // The two handlers are attached only once. Opening the dialog loads the tree only if
            // it is not yet filled, and Refresh always reloads it.
            if (_ldapBrowser == null)
            {
                _ldapBrowser = new LdapBrowser();
                _ldapBrowser.OnRefresh += async (s, _) => { await LoadAndShowLdapTree(force: true); };
                _ldapBrowser.Shown += async (s, _) => { await LoadAndShowLdapTree(force: false); };
            }
            try
            {
                if (_ldapBrowser.ShowDialog(this.ParentForm) == DialogResult.OK)
                {
                    txtStartNode.Text = _ldapBrowser.StartNodePath;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($@"Failed to connect to load tree:
 [{txtStartNode.Text}] ,
 with user:
[{_ldapDomain.User}]", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Logger.Error("Could not load ldap browser form", ex);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// The browser gets the current start node on every call. The server is contacted only when
        /// forced or when the tree is not filled for this domain, and progress is hidden in finally
        /// even if filling throws.
        /// </summary>
        private async Task LoadAndShowLdapTree(bool force)
        {
            var startNode = GetStartNode();
            _ldapBrowser.Init(startNode);

            if (force || !_ldapBrowser.IsFilled(_ldapDomain))
            {
                try
                {
                    _ldapBrowser.ShowProgress();
                    var (res, treeNode) = await LoadTree(_ldapDomain);
                    if (res)
                    {
                        await _ldapBrowser.FillTree(_ldapDomain, treeNode);
                        return;
                    }
                    MessageBox.Show($@"Failed to connect to path:
 [{startNode}] ,
 with user:
[{_ldapDomain.User}]", @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Clears the tree after a failed connection, so the browser does not show data
                    // from an earlier load.
                    _ldapBrowser.ClearTree();
                }
                finally
                {
                    _ldapBrowser.HideProgress();
                }
            }
        }

        /// <summary>
        /// Runs the connection check and the tree fetch on the thread pool so the UI thread stays
        /// responsive. Task.Run unwraps the inner task, so the caller awaits the tuple directly.
        /// </summary>
        private Task<(bool ok, SeltaNo.Shared.Ldap.TreeNode tree)> LoadTree(LdapDomain domain)
        {
            return Task.Run(() =>
            {
                var ldapService = new LdapService(Logger, domain);
                if (!ldapService.CheckConnection(""))
                {
                    return Task.FromResult<(bool, SeltaNo.Shared.Ldap.TreeNode)>((false, null));
                }

                var tree = ldapService.GetTree("");
                return Task.FromResult<(bool, SeltaNo.Shared.Ldap.TreeNode)>((true, tree));
            });
        }

        /// <summary>
        /// A null text becomes "". Only one trailing slash is removed, so a path ending in "//"
        /// keeps one.
        /// </summary>
        private string GetStartNode()
        {
            var startNode = txtStartNode.Text?.Trim() ?? "";

            // ignore the trailing / for ldap id 
            if (startNode.EndsWith("/"))
            {
                startNode = startNode.Remove(startNode.Length - 1);
            }

            return startNode;
        }

        /// <summary>
        /// Each help button shows the tip stored under its own key, placed next to the button.
        /// </summary>
        private void btnHelpSynStartNode_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("52", btnHelpSynStartNode);
        }

        private void btnHelpAttributePattern_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("74", btnHelpAttributePattern);
        }

        private void btnHelpSyncUsersInDB_Click(object sender, EventArgs e)
        {
            ConfigurationForm.Instance._tipForm.ShowToolTip("72", btnHelpSyncUsersInDB);
        }

        /// <summary>
        /// Previews only the hierarchical rule. A fresh copy keeps _sync untouched, and the stored
        /// Id is copied so the server knows which definition the preview is for.
        /// </summary>
        private void btnPreview_Click(object sender, EventArgs e)
        {
            string sessionId = "";
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                var configurationForm = this.ParentForm as ConfigurationForm;
                if (configurationForm != null)
                {
                    sessionId = configurationForm.SessionID;
                }

                LdapSyncDefinition sync = SaveData(newObject: true);
                sync.Id = _sync.Id;
                if (sync.SyncType.HasFlag(LdapSyncType.HierarchicalDistribution) ||
                    sync.SyncType.HasFlag(LdapSyncType.HierarchicalOU) ||
                    sync.SyncType.HasFlag(LdapSyncType.HierarchicalSecurity))
                {
                    PreviewForm formDialog = new PreviewForm { StartPosition = FormStartPosition.CenterParent };
                    formDialog.ShowProgress();
                    // The request starts only once the dialog is shown, so the progress display is
                    // visible during the wait. ConfigureAwait(true) resumes on the UI thread,
                    // where the form can be updated.
                    formDialog.Shown += async (f, _) =>
                    {
                        try
                        {
                            var res = await SendLdapPreviewRequest(_ldapDomain, sync, sessionId)
                                .ConfigureAwait(true);
                            var (ok, err, data) = res;
                            // The user may close the dialog while the request is still running, so
                            // it is only updated or closed if it is still open.
                            if (!formDialog.IsClosed)
                            {
                                formDialog.HideProgress();
                                if (ok && data != null)
                                {
                                    if (!formDialog.BuildPreviewTree(data))
                                    {
                                        messageControl.Show("There was problem showing preview", MessageControlType.Error, 5000);
                                        formDialog.Close();
                                    }
                                    return;
                                }

                                messageControl.Show(err, MessageControlType.Error, 5000);
                                formDialog.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("failed show preview", ex);
                            if (!formDialog.IsClosed)
                            {
                                formDialog.Close();
                            }
                        }
                    };
                    formDialog.ShowDialog(this.ParentForm);
                }
                else
                {
                    messageControl.Show("This synchronization type does not support preview", MessageControlType.Error, 2000);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error building preview tree", ex);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns ok, an error text and the data. Success needs both a delivered message and a
        /// GetLdapGroupRulesPreviewReturn type, and the server's own text is used only for
        /// ErrorEncountered. ConfigureAwait(false) is fine here because nothing in this method
        /// touches controls.
        /// </summary>
        private static async Task<(bool, string, IList<HierarchyObject>)> SendLdapPreviewRequest(LdapDomain domain, LdapSyncDefinition sync, string sessionId)
        {
            var request = XMLBuilder.BuildLdapGetPreviewRequest(domain, sync, sessionId);

            var (res, analyzer) = await ServerConnector.Instance.SendMessageAsync(request, 180).ConfigureAwait(false);
            if (res)
            {
                if (analyzer.TypeOfMessage == MessageTypes.GetLdapGroupRulesPreviewReturn)
                {
                    var data = analyzer.GetPreviewData();
                    return (true, string.Empty, data);
                }

                if (analyzer.TypeOfMessage == MessageTypes.ErrorEncountered)
                {
                    return (false, analyzer.GetErrorMessage(), null);
                }
                
                return (false, "There was problem generating preview", null);
            }

            return (false, "There was problem during connecting with BravaTia Server", null);
        }

        /// <summary>
        /// A user depth of 0 means unlimited, so any group depth is allowed. Otherwise the group
        /// depth is forced to the user depth when it is 0 or larger. For example, user 5 and group
        /// 8 gives 5, while user 5 and group 3 stays 3.
        /// </summary>
        private void ForceSearchDepthValidity()
        {
            if(numUserDepth.Value != 0)
            {
                if (numGroupDepth.Value == 0 || numGroupDepth.Value > numUserDepth.Value)
                {
                    // This fires numGroupDepth_ValueChanged, which runs this method again. That
                    // pass finds the two depths equal and does nothing.
                    numGroupDepth.Value = numUserDepth.Value;
                    MessageBox.Show($"Group depth set to {numUserDepth.Value} since it must be equal or smaller than user depth", "warning", MessageBoxButtons.OK);
                }
            }            
        }

        private void numUserDepth_ValueChanged(object sender, EventArgs e)
        {
            ForceSearchDepthValidity();
        }

        private void numGroupDepth_ValueChanged(object sender, EventArgs e)
        {
            ForceSearchDepthValidity();
        }

        private void radioButtonSyncComputers_CheckedChanged(object sender, EventArgs e)
        {
            // Computer syncs use neither the username attribute nor the licensed-users filter.
            cmbUserNameAttribute.Enabled = !(radioButtonSyncComputers.Checked);
            chkSyncOnlyUsersInDB.Enabled = !(radioButtonSyncComputers.Checked);
        }

        private void chkEnabled_CheckedChanged(object sender, EventArgs e)
        {
            // Tests the stored definition's SyncType. Setting Checked back to false fires this
            // handler again, and that pass does nothing.
            if (chkEnabled.Checked == true &&
                _sync.SyncType != LdapSyncType.NoGroups &&
                _hasAdvancedLicense == false)
            {
                MessageBox.Show("License for Ldap groups synchronization has expired. You can not enable this synchronization definition", "Compliance message",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                chkEnabled.Checked = false;
            }
        }

        private void rbtNoGroup_CheckedChanged(object sender, EventArgs e)
        {
            SetPreviewButton();
        }

        private void txtName_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps focus in the empty name box, unless the user is pressing Cancel.
            if (this.txtName.TextLength == 0 && !this.btnCancel.Selected)
            {
                messageControl.Show("Please enter synchronization name", MessageControlType.Error, 2000);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Mirrors the name into the selected node of treeViewDomains, found by control names in
        /// ldapConfigControl. Renaming any of those controls breaks this lookup.
        /// </summary>
        private void txtName_TextChanged(object sender, EventArgs e)
        {
             
           ((TreeView)ldapConfigControl.Controls["pnlLdapConfigMain"].Controls["splitContainerLdap"].Controls[0].Controls["treeViewDomains"]).SelectedNode.Text = ((Control) sender).Text;
        }


        private void txtFixedGroupName_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ValidateFixedGroupName();
        }

        /// <summary>
        /// Fails only when the Flat rule has an empty name and Cancel is not selected. In every
        /// other case the error mark is cleared.
        /// </summary>
        private bool ValidateFixedGroupName()
        {
            var isValid = true;

            if (rbtFlatGroup.Checked && txtFixedGroupName.TextLength == 0 && !this.btnCancel.Selected)
            {
                errorProviderSync.SetError(txtFixedGroupName, "The group name can not be empty");
                isValid = false;
            }
            else
            {
                errorProviderSync.SetError(txtFixedGroupName, string.Empty);
            }

            return isValid;
        }

        private void txtFixedGroupName_TextChanged(object sender, EventArgs e)
        {
            ValidateFixedGroupName();
        }

        /// <summary>
        /// Works like ValidateFixedGroupName, but for the attribute rule and its combo.
        /// </summary>
        private bool ValidateGroupAttribute()
        {
            var isValid = true;

            if (rbtAttributeGroup.Checked && cmbGroupAttributeSync.Text.Length == 0 && !this.btnCancel.Selected)
            {
                errorProviderSync.SetError(cmbGroupAttributeSync, "The attribute can not be empty");
                isValid = false;
            }
            else
            {
                errorProviderSync.SetError(cmbGroupAttributeSync, string.Empty);
            }

            return isValid;
        }

        private void cmbGroupAttributeSync_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ValidateGroupAttribute();
        }

        private void cmbGroupAttributeSync_TextChanged(object sender, EventArgs e)
        {
            ValidateGroupAttribute();
        }

        private bool ValidateSync()
        {
            // The && stops after the first failure. Only one rule radio can be checked, so at most
            // one of these can fail.
            var isValid = ValidateFixedGroupName() &&
                          ValidateGroupAttribute();

            return isValid;
        }

        private void numUserDepth_Leave(object sender, EventArgs e)
        {
            NumericUpDownAvoidEmptyValue((NumericUpDown)sender);
        }

        private void numGroupDepth_Leave(object sender, EventArgs e)
        {
            NumericUpDownAvoidEmptyValue((NumericUpDown)sender);
        }

        private void txtSyncTimeInterval_Leave(object sender, EventArgs e)
        {
            NumericUpDownAvoidEmptyValue((NumericUpDown)sender);
        }

        /// <summary>
        /// An emptied edit box falls back to Minimum: 0 for the depths and 1 for the interval. For
        /// the interval, setting the text runs ChangedIntervalValue_TextChanged, which accepts 1.
        /// </summary>
        private void NumericUpDownAvoidEmptyValue(NumericUpDown upDownControl)
        {
            if (upDownControl.Controls[1].Text == string.Empty)
            {
                upDownControl.Controls[1].Text = upDownControl.Minimum.ToString();
                upDownControl.Value = upDownControl.Minimum;
            }
        }

        /// <summary>
        /// Shared by three help buttons, told apart by control Name. Wiring another control to it
        /// without adding its name here throws.
        /// </summary>
        private void ShowToolTip(object sender, EventArgs e)
        {
            var control = (Control)sender;
            string toolTipIndex;
            switch (control.Name)
            {
                case "btnHelpNoGroups":
                    toolTipIndex = "81";
                    break;
                case "btnByInterval":
                    toolTipIndex = "82";
                    break;
                case "btnHelpByTime":
                    toolTipIndex = "83";
                    break;

                default:
                    throw new Exception("Info message not defined for this control");
            }

            ConfigurationForm.Instance._tipForm.ShowToolTip(toolTipIndex, control);
        }

        /// <summary>
        /// Fires on both check and uncheck, so it covers switching either way. InitUIwithSync also
        /// calls it with null arguments.
        /// </summary>
        private void rbtByInterval_CheckedChanged(object sender, EventArgs e)
        {
            this.cmbStartFrom.Enabled = this.txtSyncTimeInterval.Enabled = rbtByInterval.Checked;
            this.chkSaturday.Enabled = this.chkFriday.Enabled = this.chkThursday.Enabled = this.chkWednesday.Enabled = this.chkTuesday.Enabled = this.chkMonday.Enabled = this.chkSunday.Enabled = this.cmbAtTime.Enabled = !rbtByInterval.Checked;

            if (rbtByInterval.Checked)
            {
                // Saturday is checked before the others are cleared, so the "at least one day"
                // warning in ChkDay_CheckedChanged does not fire as the day boxes are cleared.
                this.chkSaturday.Checked = true;
                this.chkSunday.Checked = this.chkMonday.Checked = this.chkTuesday.Checked = this.chkWednesday.Checked = this.chkThursday.Checked = this.chkFriday.Checked = false;
                this.cmbAtTime.SelectedIndex = 0;
            }
            else
            {
                // In time mode the interval fields are disabled and reset to 00:00 and 24 hours.
                this.cmbStartFrom.SelectedIndex = 0;
                this.txtSyncTimeInterval.Value = 24;
            }
        }

        private void chkSetDefaultGroupForRule_CheckedChanged(object sender, EventArgs e)
        {
            this.chkSetDefaultGroup.Checked = ((CheckBox) sender).Checked;
        }

        /// <summary>
        /// Rechecks the day choice once focus leaves the day boxes entirely, without going to
        /// another day box and without pressing Cancel.
        /// </summary>
        private void ChkSaturday_LostFocus(object sender, EventArgs e)
        {
            if (!btnCancel.Selected &&
                !this.chkSunday.Focused &&
                !this.chkMonday.Focused &&
                !this.chkTuesday.Focused &&
                !this.chkWednesday.Focused &&
                !this.chkThursday.Focused &&
                !this.chkFriday.Focused &&
                !this.chkSaturday.Focused)
            {
                this.ChkDay_CheckedChanged(sender, e);
            }
        }

        private void ChkDay_CheckedChanged(object sender, EventArgs e)
        {
            // The LostFocus handler is detached while the message box and the refocus run, so they
            // cannot trigger it again. It is attached again at the end.
            chkSaturday.LostFocus -= this.ChkSaturday_LostFocus;
            if (!this.chkSunday.Checked && !this.chkMonday.Checked && !this.chkTuesday.Checked && !this.chkWednesday.Checked
                && !this.chkThursday.Checked && !this.chkFriday.Checked && !this.chkSaturday.Checked)
            {
                MessageBox.Show(@"Start day wasn't selected, please select at least 1 day", @"Invalid value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ((Control)this.chkSaturday).Focus();

            }
            chkSaturday.LostFocus += this.ChkSaturday_LostFocus;
        }

        /// <summary>
        /// Blocks decimal points and minus signs so the interval is typed as a positive whole
        /// number. Other keys pass through to the range check in ChangedIntervalValue_TextChanged.
        /// </summary>
        private void TxtSyncTimeInterval_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '.' || e.KeyChar == '-')
            {
                messageControl.Show("Illegal key. Ignored", MessageControlType.Error, 2000);
                e.Handled = true;
            }
        }
    }
}
