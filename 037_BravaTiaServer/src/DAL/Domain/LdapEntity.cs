/*
 * Extends the shared LDAP entity with the sync entities that point to it and a sync flag.
 * ShouldBeSync stores the flag as a char, and ShouldSync maps it to and from a bool. AddSyncEntity
 * skips, and logs, any sync entity the basic comparer already finds in the list. DisableEnable
 * writes one flag value to the entity and to each of its sync entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.Server.Logic.LDAP;
using BravaTia.Shared.VO.LDAP;

namespace BravaTia.Server.DAL.Domain
{
    public class LdapEntity : BravaTia.Shared.VO.LDAP.LdapEntity
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LdapEntity));
        private static readonly LdapBasicSyncEntitiyComparer LdapBasicSyncEntityComparer = new LdapBasicSyncEntitiyComparer();

        #region Constructors

        public LdapEntity()
        {
            SyncEntities = new List<LdapSyncEntity>();
            LastSyncDate = DateTime.UtcNow;
        }

        #endregion

        #region Public Properties

      
        public virtual IList<LdapSyncEntity> SyncEntities { get; set; }
        
        public virtual char ShouldBeSync { get; set; }
        
        public virtual bool ShouldSync
        {
            // Only '1' reads as true; any other char, including the default '\0', reads as false.
            get { return ShouldBeSync == '1'; }
            set { ShouldBeSync = value ? '1' : '0'; }
        }
        
        #endregion

        public virtual void AddSyncEntity(LdapSyncEntity syncEntity)
        {
            if (SyncEntities.Contains(syncEntity, LdapBasicSyncEntityComparer) == false)
            {
                SyncEntities.Add(syncEntity);
            }
            else
            {
                Logger.Debug("Entity:" + Name + " already contains SyncEntity: " + syncEntity.Path);
            }
        }

        /// <summary>
        /// Applies the same char to the entity and each of its sync entities, so the two never
        /// disagree right after this call.
        /// </summary>
        protected internal virtual void DisableEnable(char isValid)
        {
            ShouldBeSync = isValid;
            foreach (var syncEntity in SyncEntities)
            {
                syncEntity.ShouldBeSync = isValid;
            }
        }

        /// <summary>
        /// Appends the flag to the base text, e.g. " ShouldBeSync:1 ".
        /// </summary>
        public override string ToString()
        {
            return base.ToString() +
                   string.Format(" ShouldBeSync:{0} ", ShouldBeSync);
        }
    }
}
