/*
 * Connects to an LDAP domain described by stored configuration and turns directory objects into
 * sync entities for a sync logic object. Connect builds the domain and sync definition and records
 * a console alert if the connection check fails. The other methods read those fields and the
 * stored sync definition, so Connect has to run first. GetLdapEntities walks the directory tree
 * recursively from the start path, passing each node to the sync logic. GetActiveUsers looks up
 * the named users and prunes their group chains before adding them. GetLdapEntity fetches a single
 * object by its stored unique id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.LDAP.Dto;
using BravaTia.Server.Logic.LDAP.SyncLogic;
using BravaTia.Shared.Enums;
using SeltaNo.Shared.Ldap;
using BravaTia.Shared.VO.LDAP;
using LdapEntity = BravaTia.Server.DAL.Domain.LdapEntity;

namespace BravaTia.Server.Logic.LDAP
{
    class LdapEntityKeyComparer : IEqualityComparer<LdapEntity>
    {
        public bool Equals(LdapEntity a, LdapEntity b)
        {

            return a.LdapUniqueId.Equals(b.LdapUniqueId);
        }

        public int GetHashCode(LdapEntity obj)
        {
            return obj.LdapUniqueId.GetHashCode();
        }
    }

    class LdapBasicSyncEntitiyComparer : IEqualityComparer<LdapSyncEntity>
    {
        public bool Equals(LdapSyncEntity x, LdapSyncEntity y)
        {
            // Two sync entities are equal when their paths match ignoring case and they belong to
            // the same sync definition. The hash uses only the path, so entries with equal paths
            // under different definitions share a hash but still compare unequal.
            return x.Path.Equals(y.Path, StringComparison.OrdinalIgnoreCase) && x.LdapSyncDef.Id == y.LdapSyncDef.Id;
        }

        public int GetHashCode(LdapSyncEntity obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Path);
        }
    }

    class LdapConnector
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LdapConnector));
        /// <summary>
        /// Holds each container path descended into during one scan, and is emptied at the start of
        /// every GetLdapEntities call.
        /// </summary>
        private readonly HashSet<string> _uniqueContainersScanned = new HashSet<string>();

        private SimpleSync _syncLogic;
        private ConfigLdapSyncDef _syncDef;
        /// <summary>
        /// Starts at 1 for the root entry. It goes up before a container's children are scanned and
        /// back down afterwards, so it always gives the nesting level of the entry being handled.
        /// </summary>
        private int _currentScanDepth = 1;
        private long _scannedObjectNumber;
        private LdapDomain _ldapDomain;
        private LdapSyncDefinition _ldapSyncDefinition;


        /// <summary>
        /// Fills _ldapDomain and _ldapSyncDefinition, which every later LdapService call reuses.
        /// The SSL flag is stored as the character '1', and the users-only flag as the integer 1.
        /// </summary>
        internal bool Connect(ConfigLdapSyncDef sync, ConfigLdapDomain domain)
        {
            _ldapDomain = new LdapDomain
            {
                DomainName = domain.DomainName,
                LdapOverSSL = domain.LdapOverSSL == '1',
                Password = domain.GetPassword(),
                ServerType = (LDAPServers)domain.LdapServerType,
                User = domain.Username
            };
            _syncDef = sync;

            _ldapSyncDefinition = new LdapSyncDefinition
            {
                FlatFixGroupName = sync.FlatFixGroupName,
                GroupAttribute = sync.GroupAttribute,
                GroupAttributePattern = sync.GroupAttributePattern,
                GroupSyncDepth = sync.GroupSyncDepth,
                BravatiaUsersOnly = sync.BravatiaUsersOnly == 1,
                UsernameAttribute = sync.UsernameAttribute,
                Name = sync.Name,
                RecentSyncUtc = sync.RecentSyncUtc,
                SyncType = (LdapSyncType)sync.SyncType,
                StartNodePath = sync.StartNodePath,
                UserMembershipFilter = sync.UserMembershipFilter,
                UserSyncDepth = sync.UserSyncDepth,
            };
            var success = new LdapService(Logger, _ldapDomain, _ldapSyncDefinition).CheckConnection(sync.StartPath);
            // A failed check is only recorded as an alert here; the caller gets false and decides
            // whether to stop.
            if (!success)
            {
                var consoleAlertRepository = new ConsoleAlertRepository("none");

                var title = "Failed to connect to LDAP at path:" + sync.StartPath + ", user:" + domain.Username + " ";
                var consoleAlert = new ConsoleAlert
                {
                    AlertTitle = title,
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Severity = "Alert",
                    Source = AlertSource.LDAP
                };
                consoleAlertRepository.Add(consoleAlert);
            }

            return success;
        }

        internal SyncScanResult GetLdapEntities(ConfigLdapSyncDef ldapSyncDef, SimpleSync syncLogic)
        {
            var scannedGroupsStack = new Stack<string>();
            _syncLogic = syncLogic;
            _syncDef = ldapSyncDef;

            // The field is readonly and initialised at declaration, so the null check never skips
            // the clear.
            _uniqueContainersScanned?.Clear();
            _scannedObjectNumber = 0;
            Stopwatch sw = Stopwatch.StartNew();
            // The tree is fetched with no sync definition attached, so the filtering settings do
            // not shape the tree itself.
            var tree = new LdapService(Logger, _ldapDomain, (LdapSyncDefinition)null).GetTree(ldapSyncDef.StartPath);
            ScanLdapDirectory(null, tree, scannedGroupsStack);
            sw.Stop();

            Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] {_scannedObjectNumber} LDAP objects scanned and make {_syncLogic.EntitiesList.Count} LDAP entities. elapsed: {sw.Elapsed }");
            
            return new SyncScanResult(_syncLogic.EntitiesList, _syncLogic.RequiredDirectoryEntryProperties);
        }

        private void ScanLdapDirectory(ILdapData parent, TreeNode entry, Stack<string> scannedGroupsStack)
        {
            try
            {
                _scannedObjectNumber++;
                // Sleeps for 1 ms on every 1000th object (the 1000th, 2000th and so on) and yields
                // with Sleep(0) otherwise, so a long scan gives up the CPU now and then.
                Thread.Sleep(_scannedObjectNumber % 1000 == 0 ? 1 : 0);

                // The stack holds the paths of the current entry's ancestor containers. If an
                // entry reappears among its own ancestors, nested group membership has formed a
                // loop, and descending again would recurse without end.
                if (scannedGroupsStack.Contains(entry.Path))
                {
                    Logger.WarnFormat("Entry {0} previosly scanned and found part of loop. should not scan again ", entry.Name);
                    return;
                }

                var type = _syncLogic.HandleEntry(parent, entry, _currentScanDepth);
                if (type != null)
                {
                    // Only container-like types are descended into; any other non-null type is
                    // handled by HandleEntry alone.
                    if (type == LdapEntityType.Group || type == LdapEntityType.OrganizationalUnit || type == LdapEntityType.Container || type == LdapEntityType.Domain)
                    {
                        // A depth limit of 0 means unlimited. With a limit of 2, the root (depth
                        // 1) and its child containers (depth 2) are descended into. A container at
                        // depth 3 is still handled but its children are not scanned.
                        if (_syncDef.UserSyncDepth == 0 || _currentScanDepth <= _syncDef.UserSyncDepth)
                        {
                            _uniqueContainersScanned.Add(entry.Path);
                            scannedGroupsStack.Push(entry.Path);
                            _currentScanDepth++;
                            foreach (var child in entry.Children)
                                ScanLdapDirectory(entry, child, scannedGroupsStack);
                            // PopContainer is called in both branches, so each container
                            // HandleEntry accepted is popped whether or not its children were
                            // scanned.
                            _syncLogic.PopContainer(entry);
                            if (scannedGroupsStack.Count > 0)
                            {
                                scannedGroupsStack.Pop();
                            }

                            _currentScanDepth--;
                        }
                        else
                        {
                            Logger.DebugFormat("Stop scanning subtree of directory [{1}] since depth limit {0} reached", _currentScanDepth, entry.Name);
                            _syncLogic.PopContainer(entry);
                        }
                    }
                }
                else
                {
                    Logger.DebugFormat("Will not scan the subtree of entry {0} since its type is null", entry.Name);
                }
            }
            catch (Exception ex)
            {
                var error = "Error scanning root directory:[" + entry?.Path + "]. occurred at entry [" + entry?.Name + "]";
                Logger.Error(error, ex);
            }
        }

        public async Task<SyncScanResult> GetActiveUsers(IList<LdapSyncEntityDto> dbSyncEntities, string[] activeUsers, bool isPreview)
        {
            // The logic is built even for organizational-only syncs so that the result still
            // carries its entity list and required properties.
            var logic = SyncLogicFactory.CreateLogic(_syncDef, dbSyncEntities, isPreview);

            // Organizational syncs take no users, so LDAP is not queried.
            if (_syncDef.ObjectsTypeToSync == LdapObjectsTypeToSync.Organizational)
            {
                return new SyncScanResult(logic.EntitiesList, logic.RequiredDirectoryEntryProperties);
            }

            var ldapService = new LdapService(Logger, _ldapDomain, _ldapSyncDefinition);
            Stopwatch sw = Stopwatch.StartNew();
            var ldapElements = await ldapService.FindUsers(activeUsers).ConfigureAwait(false);
            sw.Stop();
            Logger.Info($"[{_syncDef.Id},{_syncDef.Name}] Loaded from LDAP {ldapElements.Count} users. elapsed:{sw.Elapsed}");
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] users data: {string.Join("|", ldapElements)}");
            }

            var syncDefSyncType = (LdapSyncType)_syncDef.SyncType;
            foreach (var ldapElement in ldapElements)
            {
                if (_ldapSyncDefinition.ShouldConsiderGroups())
                {
                    // When the start node is not the directory root, only group chains that reach
                    // the start node are kept. A user left with no groups lies outside the scope
                    // and is skipped.
                    if (!IsRootPath(_ldapSyncDefinition.StartNodePath))
                    {
                        FilterGroupsByStartNodePath(ldapElement, DistinguishedName.ExtractDnFromUri(_ldapSyncDefinition.StartNodePath));
                        if (ldapElement.Groups.Count == 0)
                        {
                            Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] {ldapElement.Name} {ldapElement.Path} {ldapElement.Url} is not handled because of start Node Path {_ldapSyncDefinition.StartNodePath}");
                            continue;
                        }
                    }

                    // Narrows the chains to one group kind for the direct-membership or
                    // policy-membership filters. Users left with no matching group are skipped.
                    if (_syncDef.UserMembershipFilter !=LdapSyncUserMembership.UsersAllMembership)
                    {
                        FilterGroupsByUserMembershipFilter(ldapElement, syncDefSyncType);
                        if (ldapElement.Groups.Count == 0)
                        {
                            Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] {ldapElement.Name} is not handled because of user membership filter");
                            continue;
                        }
                    }
                }

                // Depth has to be computed after the filters, because pruning groups can change
                // the shortest chain.
                CalculateAndSaveDepth(ldapElement);

                // With UserSyncDepth 2, a user whose shortest group chain gives depth 3 passes (3
                // < 3 is false). One at depth 4 is skipped.
                if (_syncDef.UserSyncDepth != 0 && _syncDef.UserSyncDepth + 1 < ldapElement.Depth)
                {
                    Logger.Debug($"[{_syncDef.Id},{_syncDef.Name}] {ldapElement.Name} is not handled because of object depth {ldapElement.Depth} more then UserSyncDepth {_syncDef.UserSyncDepth}");
                    continue;
                }

                logic.AddSyncEntity(ldapElement);
            }

            return new SyncScanResult(logic.EntitiesList, logic.RequiredDirectoryEntryProperties);
        }

        public SyncScanResult GetLdapEntity(LdapSyncEntityDto dbEntity)
        {
            var logic = SyncLogicFactory.CreateLogic(_syncDef, new List<LdapSyncEntityDto> { dbEntity }, false);
            var ldapService = new LdapService(Logger, _ldapDomain, _ldapSyncDefinition);
            // Slashes are trimmed from both ends of the stored unique id before it is used as a
            // lookup path.
            var adjustedPath = dbEntity.Entity.LdapUniqueId?.Trim('/');
            // Blocks on the asynchronous lookup so that this method can stay synchronous.
            var ldapElement = ldapService.FindObject(adjustedPath).GetAwaiter().GetResult();
            if (ldapElement != null)
            {
                logic.AddSyncEntity(ldapElement);
            }
            else
            {
                Logger.Warn($"cannot find entity {dbEntity.Entity.Id} by path {adjustedPath} in ldap server");
            }

            return new SyncScanResult(logic.EntitiesList, logic.RequiredDirectoryEntryProperties);
        }

        private void FilterGroupsByUserMembershipFilter(LdapElement ldapElement, LdapSyncType syncDefSyncType)
        {
            // Direct membership keeps plain groups; any other non-all filter keeps policy groups.
            var supportedLdapGroup = _syncDef.UserMembershipFilter == LdapSyncUserMembership.UsersDirectMembership ? LdapEntityType.Group : LdapEntityType.PolicyGroup;
            ldapElement.Groups = ldapElement.Groups.Where(g => g.GetLdapEntityType(syncDefSyncType) == supportedLdapGroup).ToList();
        }

        /// <summary>
        /// An element with no groups has depth 1; otherwise its depth is one more than the smallest
        /// depth among its groups. For example, a user in group A, which has no groups, and in
        /// group B, whose parent C has no groups: A=1, C=1, B=2, so the user gets 1+min(1,2)=2.
        /// </summary>
        private static void CalculateAndSaveDepth(LdapElement element)
        {
            if (element.Groups.Count == 0)
            {
                element.Depth = 1;
                return;
            }

            foreach (var ldapElement in element.Groups)
            {
                CalculateAndSaveDepth(ldapElement);
            }

            element.Depth = element.Groups.Min(g => g.Depth) + 1;
        }

        /// <summary>
        /// Rebuilds each element's group list, depth first, keeping only branches that lead to the
        /// start node. A group that is the start node, compared ignoring slashes and case, has its
        /// own groups cleared so the chain ends there. Any other group survives only if some
        /// descendant matched.
        /// </summary>
        private static void FilterGroupsByStartNodePath(LdapElement element, string startNodePath)
        {
            var filteredGroups = new List<LdapElement>();
            foreach (var group in element.Groups ?? new List<LdapElement>(0))
            {
                if (!string.IsNullOrEmpty(group.Path) && group.Path.Trim('/').Equals(startNodePath, StringComparison.OrdinalIgnoreCase))
                {
                    group.Groups = new List<LdapElement>(0);
                    filteredGroups.Add(group);
                    continue;
                }

                FilterGroupsByStartNodePath(group, startNodePath);
                if (group.Groups.Count != 0)
                {
                    filteredGroups.Add(group);
                }
            }

            element.Groups = filteredGroups;
        }

        private static bool IsRootPath(string path)
        {
            // Returns true when the path is not an absolute URI or has an empty path part. A URI
            // with only a host counts as root; one carrying a distinguished name after the host
            // does not.
            return !Uri.TryCreate(path, UriKind.Absolute, out var dnUri) || string.IsNullOrEmpty(dnUri.AbsolutePath.Trim('/'));
        }
    }
}
