/*
 * Holds one LDAP domain's connection settings and its list of sync definitions. Init copies
 * another instance's settings onto this one and, when asked, merges its sync definition list by
 * Id. Matching definitions are updated in place, definitions no longer received are detached and
 * removed, and new ones are stamped with a creation time and appended. Stored sync data is reset
 * through ConfigLdapSyncDefRepository for definitions that are removed or whose username attribute
 * changed.
 */
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.LDAP;
using BravaTia.Shared;
using BravaTia.Shared.Public;

namespace BravaTia.Server.DAL.Domain
{
    public class ConfigLdapDomain
    {
        public ConfigLdapDomain()
        {
            LdapSyncDefs = new List<ConfigLdapSyncDef>();
        }

        public virtual int Id { get; set; }

        public virtual IList<ConfigLdapSyncDef> LdapSyncDefs { get; set; }

        public virtual string Username { get; set; }

        public virtual string Password { get; set; }
        
        public virtual string DomainName { get; set; }
        
        public virtual int LdapServerType { get; set; }
        
        public virtual char LdapOverSSL { get; set; }

        /// <summary>
        /// Returns an empty string when no password is stored; otherwise the stored value is passed
        /// to cTripleDES.Decrypt, so Password holds the encrypted form.
        /// </summary>
        protected internal virtual string GetPassword()
        {
            var password = "";

            if (!string.IsNullOrEmpty(Password))
            {
                password = cTripleDES.Decrypt(Password);
            }
            
            return password;
        }

        public virtual void Init(ConfigLdapDomain configLdapDomain, bool initSyncDefs)
        {
            DomainName = configLdapDomain.DomainName;
            LdapOverSSL = configLdapDomain.LdapOverSSL;
            LdapServerType = configLdapDomain.LdapServerType;
            Password = configLdapDomain.Password;
            Username = configLdapDomain.Username;

            var syncDefsToBeRemoved = new List<int>();
            var syncIdsUpdated = new List<int>();
            // Uses the non-short-circuit &, so both operands are evaluated. The merge runs only
            // when the received list is non-null and initSyncDefs is true; in every other case
            // LdapSyncDefs is set to null.
            if (configLdapDomain.LdapSyncDefs != null & initSyncDefs)
            {
                var configLdapSyncDefRepository = new ConfigLdapSyncDefRepository("none");
                foreach (var syncDef in LdapSyncDefs)
                {
                    // SingleOrDefault throws if the received list holds two definitions with the
                    // same Id.
                    var receivedCriteria = configLdapDomain.LdapSyncDefs.Where(sd => sd.Id == syncDef.Id).SingleOrDefault();
                    if (receivedCriteria != null)
                    {
                        var isChangeSyncDefData = false;
                        // Passes false for the sync-date flag, so the existing RecentSyncUtc is
                        // kept. The out flag comes back true when the username attribute changed.
                        syncDef.Init(receivedCriteria, false, out isChangeSyncDefData);
                        if (isChangeSyncDefData)
                        {
                            configLdapSyncDefRepository.ResetSyncData(syncDef.Id);
                        }
                        syncIdsUpdated.Add(syncDef.Id);
                    }
                    else
                    {
                        // Removal waits for a later loop, because the list being enumerated cannot
                        // change inside this foreach. The back-reference to the domain is cleared
                        // now.
                        syncDef.LdapDomain = null;
                        syncDefsToBeRemoved.Add(syncDef.Id);
                    }
                }

                // Received definitions whose Id was not matched are new. For example, with
                // existing Ids 1 and 2 and received Ids 2 and 3: 2 is updated, 1 is removed and 3
                // is added.
                var syncDefsToBeAdded = configLdapDomain.LdapSyncDefs.Where(syncDef => !syncIdsUpdated.Contains(syncDef.Id)).ToList();

                foreach (var syncID in syncDefsToBeRemoved)
                {
                    var removedSyncDef = LdapSyncDefs.Where(sd => sd.Id == syncID).SingleOrDefault();
                    if (removedSyncDef != null)
                    {
                        configLdapSyncDefRepository.ResetSyncData(removedSyncDef.Id);
                        LdapSyncDefs.Remove(removedSyncDef);
                    }
                }

                foreach (var syncDef in syncDefsToBeAdded)
                {
                    // New definitions get the current UTC time as their creation time before they
                    // join the list.
                    syncDef.CreatedUtc = System.DateTime.UtcNow;
                    LdapSyncDefs.Add(syncDef);
                }
            }
            else
            {
                LdapSyncDefs = null;
            }
        }
    }
}
