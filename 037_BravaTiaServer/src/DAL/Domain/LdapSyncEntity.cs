/*
 * Represents one synced LDAP path in a tree of sync entities, linked to its definition, its parent
 * and children, and the LdapEntity it maps to. The static and instance helpers switch
 * RelationBuiltInBravaTia between '0' and '1' through an NHibernate session, and call Update only
 * when the flag actually changes.
 */
using System;
using System.Collections.Generic;
using log4net;
using NHibernate;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    public class LdapSyncEntity
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LdapSyncEntity));

        private string _path;

        #region Constructors

        public LdapSyncEntity()
        {
            ChildSyncEntities = new List<LdapSyncEntity>();
            // A new entity starts with its relation flag at '0'.
            RelationBuiltInBravaTia = '0';
        }

        #endregion

        #region Public Properties
        
        public virtual string Path
        {
            get { return _path; }
            // Every assigned value goes through Truncate(250) before it is stored.
            set { _path = value.Truncate(250); }
        }
        
        public virtual ConfigLdapSyncDef LdapSyncDef { get; set; }
        
        public virtual LdapSyncEntity ParentLdapSyncEntity { get; set; }
        
        public virtual LdapEntity Entity { get; set; }
        
        public virtual IList<LdapSyncEntity> ChildSyncEntities { get; set; }
        
        public virtual char ShouldBeSync { get; set; }

        public virtual DateTime LastSyncDate { get; set; }

        public virtual char RelationBuiltInBravaTia { get; set; }
        #endregion

        public static void UpdateRelationBuilt(ISession session, string path)
        {
            // Looks the entity up through session.Load, with the path as its identifier.
            // NHibernate's Load can return a proxy and throws when no row exists for that
            // identifier.
            var ldapSyncEntity = session.Load<LdapSyncEntity>(path);
            if (ldapSyncEntity.RelationBuiltInBravaTia == '0')
            {
                _logger.DebugFormat("updating [{0}] that a relation is now created.", ldapSyncEntity.Path);
                ldapSyncEntity.RelationBuiltInBravaTia = '1';
                session.Update(ldapSyncEntity);
            }
        }


        /// <summary>
        /// Instance form of the reset below, for an entity that is already loaded; it passes itself
        /// to the given session.
        /// </summary>
        protected internal virtual void UpdateRelationMissing(ISession session)
        {
            if (RelationBuiltInBravaTia == '1')
            {
                _logger.DebugFormat("updating [{0}] that relation is now deleted.", Path);
                RelationBuiltInBravaTia = '0';
                session.Update(this);
            }
        }

        public static void UpdateRelationMissing(ISession session, string path)
        {
            var ldapSyncEntity = session.Load<LdapSyncEntity>(path);
            // With the null-conditional check, a null result compares unequal to '1', so nothing
            // is updated.
            if (ldapSyncEntity?.RelationBuiltInBravaTia == '1')
            {
                _logger.DebugFormat("updating [{0}] that relation is now deleted.", ldapSyncEntity.Path);
                ldapSyncEntity.RelationBuiltInBravaTia = '0';
                session.Update(ldapSyncEntity);
            }
        }

        public override string ToString()
        {
            return string.Format("Path:{0}, LastSyncDate:{1}, ShouldBeSync:{2}, RelationBuiltInBravaTia:{3} ", Path, LastSyncDate, ShouldBeSync, RelationBuiltInBravaTia);
        }
    }
}
