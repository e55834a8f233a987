/*
 * Describes one directory sync job: where in the directory it starts, which objects and groups it
 * brings over, and whether it runs every SyncInterval hours or on selected weekdays. The
 * constructor fills in defaults through Init(), Clone copies every property through
 * Init(LdapSyncDefinition), and GetXmlElement writes the same set as an ADSYNCCONFIG element. That
 * element gets one ADSYNCCONFIGDAY child per scheduled day. A new property has to be added to both
 * the copy method and the XML writer to survive cloning and saving.
 */
using System;
using System.Xml;
using System.Web;
using BravaTia.Shared.VO;
using System.Collections.Generic;

namespace BravaTia.Shared.VO.LDAP
{
    public class LdapSyncDefinition : ICloneable
    {
        public Int32 Id { get; set; }
        public String Name { get; set; }
        public String StartNodePath { get; set; }
        public Int32 SyncInterval { get; set; } // In hours
        public Boolean BravatiaUsersOnly { get; set; }
        public String UsernameAttribute { get; set; }
        public DateTime? RecentSyncUtc { get; set; }
        public LdapSyncType SyncType { get; set; }
        public Boolean Enabled { get; set; }
        public Int32 UserSyncDepth { get; set; }
        public Int32 GroupSyncDepth { get; set; }
        public Boolean SetDefaultGroup { get; set; }
        public LdapSyncUserMembership UserMembershipFilter { get; set; }
        public String FlatFixGroupName { get; set; }
        public String GroupAttribute { get; set; }
        public String GroupAttributePattern { get; set; }
        public LdapObjectsTypeToSync ObjectTypesToSync { get; set; }
        public Boolean StartNodeBecomesGroup { get; set; }
        public bool ByInterval { get; set; }
        public string StartFrom { get; set; }
        /// <summary>
        /// When ByInterval is false, IsDaysError requires at least one entry here; GetXmlElement
        /// writes whatever entries are present in either mode.
        /// </summary>
        public IList<LdapSyncDays> LdapSyncDays { get; set; }

        public LdapSyncDefinition()
        {
            this.Init();
        }


        public string StartPath
        {
            get
            {
                var uri = new Uri(this.StartNodePath);
                return HttpUtility.UrlDecode(uri.AbsolutePath.Trim('/'));
            }
        }

        /// <summary>
        /// Groups are left out only when the membership filter is UsersFromOUs and the sync type is
        /// NoGroup, AttributeGroup or FlatFixGroup. For example, UsersFromOUs with NoGroup gives
        /// false, while UsersFromOUs with any other sync type, or any other filter, gives true.
        /// </summary>
        public bool ShouldConsiderGroups()
        {
            var syncWithGroups = SyncType == LdapSyncType.NoGroup || SyncType == LdapSyncType.AttributeGroup || SyncType == LdapSyncType.FlatFixGroup;
            return !(UserMembershipFilter == LdapSyncUserMembership.UsersFromOUs && syncWithGroups);
        }

        /// <summary>
        /// Defaults are a 24-hour interval schedule, enabled, users only, NoGroup, start node
        /// turned into a group. UserMembershipFilter and both depths keep the zero values of their
        /// types.
        /// </summary>
        private void Init()
        {
            this.SyncInterval = 24;
            this.Enabled = true;
            this.UsernameAttribute = null;
            this.ObjectTypesToSync = LdapObjectsTypeToSync.Users;
            this.SyncType = LdapSyncType.NoGroup;
            this.StartNodeBecomesGroup = true;
            this.SetDefaultGroup = false;
            this.BravatiaUsersOnly = true;
            this.ByInterval = true;
            this.StartFrom = "00";
        }

        public Object Clone()
        {
            // The copy first receives the constructor defaults, and then Init(this) overwrites
            // every property.
            var ldapSyncCopyFrom = new LdapSyncDefinition();
            ldapSyncCopyFrom.Init(this);

            return ldapSyncCopyFrom;
        }

        private void Init(LdapSyncDefinition ldapSyncDefinition)
        {
            this.Enabled = ldapSyncDefinition.Enabled;
            this.FlatFixGroupName = ldapSyncDefinition.FlatFixGroupName;
            this.GroupAttribute = ldapSyncDefinition.GroupAttribute;
            this.GroupAttributePattern = ldapSyncDefinition.GroupAttributePattern;
            this.GroupSyncDepth = ldapSyncDefinition.GroupSyncDepth;
            this.Id = ldapSyncDefinition.Id;
            this.Name = ldapSyncDefinition.Name;
            this.BravatiaUsersOnly = ldapSyncDefinition.BravatiaUsersOnly;
            this.RecentSyncUtc = ldapSyncDefinition.RecentSyncUtc;
            this.StartNodePath = ldapSyncDefinition.StartNodePath;
            this.SyncInterval = ldapSyncDefinition.SyncInterval;
            this.SyncType = ldapSyncDefinition.SyncType;
            this.UserMembershipFilter = ldapSyncDefinition.UserMembershipFilter;
            this.UsernameAttribute = ldapSyncDefinition.UsernameAttribute;
            this.UserSyncDepth = ldapSyncDefinition.UserSyncDepth;
            this.ObjectTypesToSync = ldapSyncDefinition.ObjectTypesToSync;
            this.StartNodeBecomesGroup = ldapSyncDefinition.StartNodeBecomesGroup;
            this.SetDefaultGroup = ldapSyncDefinition.SetDefaultGroup;
            this.ByInterval = ldapSyncDefinition.ByInterval;
            this.StartFrom = ldapSyncDefinition.StartFrom;
            // Only the list reference is copied, so adding or removing days on the clone also
            // changes the original's list.
            this.LdapSyncDays = ldapSyncDefinition.LdapSyncDays;
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("ADSYNCCONFIG");
            root.SetAttribute("Enabled", this.Enabled.ToString());
            root.SetAttribute("FlatFixGroupName", this.FlatFixGroupName);
            root.SetAttribute("GroupAttribute", this.GroupAttribute);
            root.SetAttribute("GroupAttributePattern", this.GroupAttributePattern);
            root.SetAttribute("GroupSyncDepth", this.GroupSyncDepth.ToString());
            root.SetAttribute("Id", this.Id.ToString());
            root.SetAttribute("Name", this.Name);
            root.SetAttribute("BravatiaUsersOnly", this.BravatiaUsersOnly.ToString());
            root.SetAttribute("StartNodePath", this.StartNodePath);
            // The attribute name StartNodeIsGroup differs from the property name
            // StartNodeBecomesGroup; anything reading this XML must use the attribute name.
            root.SetAttribute("StartNodeIsGroup", this.StartNodeBecomesGroup.ToString());
            root.SetAttribute("SyncInterval", this.SyncInterval.ToString());
            // Enums are stored as their integer values, so renumbering or reordering enum members
            // changes the meaning of XML that is already saved.
            root.SetAttribute("SyncType", ((int)this.SyncType).ToString());
            root.SetAttribute("ObjectsToSync", ((int)this.ObjectTypesToSync).ToString());
            root.SetAttribute("UserMembershipFilter", ((int)this.UserMembershipFilter).ToString());
            root.SetAttribute("UsernameAttribute", this.UsernameAttribute);
            root.SetAttribute("UserSyncDepth", this.UserSyncDepth.ToString());
            root.SetAttribute("SetDefaultGroup", this.SetDefaultGroup.ToString());
            root.SetAttribute("ByInterval", this.ByInterval.ToString());
            root.SetAttribute("StartFrom", this.StartFrom.ToString());

            if (LdapSyncDays != null)
            {
                foreach (var day in LdapSyncDays)
                {
                    // Each day becomes a child element that carries both Id and WeekDay, unlike
                    // LdapSyncDays.GetXmlElement, which writes WeekDay only.
                    XmlElement x = doc.CreateElement("ADSYNCCONFIGDAY");
                    root.AppendChild(x);
                    x.SetAttribute("Id", day.Id.ToString());
                    x.SetAttribute("WeekDay", day.WeekDay);
                }
            }

            return root;
        }

        public static string BuildPath(LdapDomain domain, string root)
        {
            var path = domain.Protocol + "://" + domain.DomainName;

            if (!String.IsNullOrEmpty(root))
            {
                path += "/" + root;
            }

            return path;
        }

        /// <summary>
        /// True only when weekday scheduling is chosen (ByInterval false) and no days are set (null
        /// or empty list); interval schedules never report an error here.
        /// </summary>
        public bool IsDaysError()
        {
            if (!this.ByInterval)
            {
                if (this.LdapSyncDays == null || this.LdapSyncDays.Count == 0)
                    return true;
            }
            return false;
        }
    }
}
