/*
 * Describes one LDAP sync definition: where in the directory to start, which objects to sync, how
 * users and groups are named, and when to run. Both constructors share a private Init that fills
 * in defaults. The public Init copies a received definition's settings onto this one and reports,
 * through an out flag, whether the username attribute changed, so the caller can reset stored sync
 * data. Equality and hashing use Id alone.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.VO.LDAP;

namespace BravaTia.Server.DAL.Domain
{
    public class ConfigLdapSyncDef
    {

        #region Constructors

        public ConfigLdapSyncDef()
        {
            Init();
        }

        /// <summary>
        /// Applies the defaults first, then links the definition to the given parent domain.
        /// </summary>
        private ConfigLdapSyncDef(ConfigLdapDomain parentDomain)
        {
            Init();
            LdapDomain = parentDomain;
        }

        /// <summary>
        /// Gives a new definition empty lists, an empty start path, the enabled flag, "name" as the
        /// username attribute, the current UTC time as its creation time, and a reset flag of '0'.
        /// </summary>
        private void Init()
        {
            SyncEntities = new List<LdapSyncEntity>();
            LdapSyncDays = new List<ConfigLdapSyncDays>();
            StartNodePath = "";
            Enabled = "1";
            UsernameAttribute = "name";
            CreatedUtc = System.DateTime.UtcNow;
            DuringReset = '0';
        }
        #endregion

        #region Public Properties

        public virtual string StartPath
        {
            get
            {
                var uri = new Uri(StartNodePath);
                return System.Web.HttpUtility.UrlDecode(uri.AbsolutePath.Trim('/'));
            }
        }

        #region Id
        
        /// <summary>
        /// Also the only value that Equals and GetHashCode look at.
        /// </summary>
        public virtual int Id { get; set; }

        #endregion

        #region LdapSyncDays
        
        public virtual IList<ConfigLdapSyncDays> LdapSyncDays { get; set; }
        
        #endregion

        #region Name
        
        public virtual  string Name { get; set; }

        #endregion

        #region LdapDomain
        
        public virtual ConfigLdapDomain LdapDomain { get; set; }

        #endregion

        #region SyncEntities
        
        public virtual IList<LdapSyncEntity> SyncEntities { get; set; }

        #endregion

        #region StartNodePath
        
        public virtual string StartNodePath { get; set; }

        #endregion

        #region SyncInterval
        
        public virtual int SyncInterval { get; set; }

        #endregion

        #region BravatiaUsersOnly

        public virtual int BravatiaUsersOnly { get; set; }

        #endregion

        #region UsernameAttribute
        
        public virtual string UsernameAttribute { get; set; }

        #endregion

        #region RecentSyncUtc
        
        /// <summary>
        /// Null until a sync time is recorded; the public Init overwrites it only when
        /// shouldUpdateSyncDate is true.
        /// </summary>
        public virtual DateTime? RecentSyncUtc { get; set; }

        #endregion

        #region CreatedUtc
        
        public virtual DateTime CreatedUtc { get; set; }

        #endregion

        #region SyncType
        
        public virtual int SyncType { get; set; }

        #endregion

        #region Enabled

        public virtual string Enabled { get; set; }

        #endregion

        #region UserSyncDepth
        
        public virtual int UserSyncDepth { get; set; }

        #endregion

        #region GroupSyncDepth
        
        public virtual int GroupSyncDepth { get; set; }

        #endregion

        #region UserMembershipFilter
        
        public virtual LdapSyncUserMembership UserMembershipFilter { get; set; }

        #endregion

        #region FlatFixGroupName
        
        public virtual string FlatFixGroupName { get; set; }

        #endregion

        #region GroupAttribute
        
        public virtual string GroupAttribute { get; set; }

        #endregion

        #region GroupAttributePattern
        
        public virtual string GroupAttributePattern { get; set; }

        #endregion

        #region CreateGroupFromStartNode
        
        public virtual char CreateGroupFromStartNode { get; set; }

        #endregion

        #region ObjectsTypeToSync
        
        public virtual LdapObjectsTypeToSync ObjectsTypeToSync { get; set; }

        #endregion

        #region SetDefaultGroup
        
        public virtual char SetDefaultGroup { get; set; }

        #endregion

        #region DuringReset
        
        public virtual char DuringReset { get; set; }

        #endregion

        #region ByInterval
        
        public virtual char ByInterval { get; set; }

        #endregion

        #region StartFrom
        
        public virtual string StartFrom { get; set; }
        
        #endregion

        #region NextRunTime
        
        public virtual DateTime? NextRunTime { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Casts with no type or null check, so comparing with null or with another type throws.
        /// Any two definitions with the same Id are equal, including two unsaved ones with Id 0.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Id == ((ConfigLdapSyncDef)obj).Id;
        }

        /// <summary>
        /// Agrees with Equals by hashing on Id alone, so Id must not change while the object sits
        /// in a hashed collection.
        /// </summary>
        public override int GetHashCode()
        {
            return Id;
        }

        /// <summary>
        /// Id, LdapDomain, SyncEntities, CreatedUtc and NextRunTime are never copied; RecentSyncUtc
        /// is copied only when shouldUpdateSyncDate is true, and every other setting is
        /// overwritten.
        /// </summary>
        public virtual void Init(ConfigLdapSyncDef configLdapSyncDef, bool shouldUpdateSyncDate, out bool requireResetData)
        {
            requireResetData = false;
            Name = configLdapSyncDef.Name;
            StartNodePath = configLdapSyncDef.StartNodePath;
            SyncInterval = configLdapSyncDef.SyncInterval;
            BravatiaUsersOnly = configLdapSyncDef.BravatiaUsersOnly;
            // Compares before overwriting: "name" against a received "sAMAccountName" sets the
            // flag. The comparison is case-sensitive, and it throws if this instance's
            // UsernameAttribute is null.
            if(UsernameAttribute.Equals(configLdapSyncDef.UsernameAttribute) == false)
            {
                requireResetData = true;
            }
            UsernameAttribute = configLdapSyncDef.UsernameAttribute;
            if(shouldUpdateSyncDate)
            {
                RecentSyncUtc = configLdapSyncDef.RecentSyncUtc;
            }
            SyncType = configLdapSyncDef.SyncType;
            Enabled = configLdapSyncDef.Enabled;
            UserSyncDepth = configLdapSyncDef.UserSyncDepth;
            GroupSyncDepth = configLdapSyncDef.GroupSyncDepth;
            UserMembershipFilter = configLdapSyncDef.UserMembershipFilter;
            FlatFixGroupName = configLdapSyncDef.FlatFixGroupName;
            GroupAttribute = configLdapSyncDef.GroupAttribute;
            GroupAttributePattern = configLdapSyncDef.GroupAttributePattern;
            CreateGroupFromStartNode = configLdapSyncDef.CreateGroupFromStartNode;
            ObjectsTypeToSync = configLdapSyncDef.ObjectsTypeToSync;
            SetDefaultGroup = configLdapSyncDef.SetDefaultGroup;
            DuringReset = configLdapSyncDef.DuringReset;
            ByInterval = configLdapSyncDef.ByInterval;
            StartFrom = configLdapSyncDef.StartFrom;
            // Assigns the source's list reference, so both definitions share one day list
            // afterwards.
            LdapSyncDays = configLdapSyncDef.LdapSyncDays;
        }
    }
}
