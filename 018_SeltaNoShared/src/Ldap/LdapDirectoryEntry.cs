/*
 * Reads an LDAP or Active Directory server through System.DirectoryServices to check a connection,
 * look up users, computers or a single object, and build a container tree that expands on demand.
 * Name lookups build one filter, search from the domain root or a configured start node, then fill
 * each result's Groups. To do that, the parent DNs, member group DNs and primary group SIDs are
 * loaded in parallel into one shared, case-insensitive cache, and memberships are then walked
 * recursively with a visited set that stops at cycles. Tree nodes carry delegates that run a new
 * search only when a caller asks for children, attributes or container checks. Every
 * DirectoryEntry is created in BuildDirectoryEntry with the domain's user and password.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using log4net;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared.Utils;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;

namespace SeltaNo.Shared.Ldap
{
    /// <summary>
    /// Ldap wrapper using <see cref="System.DirectoryServices"/> for ldap sync
    /// </summary>
    internal class LdapDirectoryEntry : ILdapService
    {
        #region Privates
        /// <summary>
        /// Used as the username attribute when no sync definition supplies one.
        /// </summary>
        private const string DefaultUserAttribute = "sAMAccountName";
        private const string ComputerNameAttribute = "name";
        private readonly ILog _log;
        private readonly LdapDomain _domain;
        private readonly string _userNameAttribute;
        /// <summary>
        /// When this is ActiveUsersOnly, user and computer searches start at _syncStartNode instead
        /// of the domain root.
        /// </summary>
        private readonly LdapSyncUserMembership _ldapSyncUserMembership;
        private readonly string _syncStartNode;
        /// <summary>
        /// When false, FillGroups returns at once and leaves each element's Groups untouched.
        /// </summary>
        private readonly bool _shouldConsiderGroups;
        private readonly LdapMapper _mapper = new LdapMapper();

        /// <summary>
        /// The user object classes passed to LdapFilters.MakeFilter for username searches.
        /// </summary>
        private static readonly string[] UserObjectClasses =
        {
            "user", "organizationalPerson", "inetOrgPerson", "person"
        };

        #endregion

        /// <summary>
        /// With no sync definition, the defaults are sAMAccountName, AllLdapUsers, a null start
        /// node, and groups considered.
        /// </summary>
        public LdapDirectoryEntry(ILog log, LdapDomain domain, LdapSyncDefinition ldapSyncDefinition = null)
        {
            _log = log;
            _domain = domain;
            _userNameAttribute = ldapSyncDefinition?.UsernameAttribute ?? DefaultUserAttribute;
            _ldapSyncUserMembership = ldapSyncDefinition?.UserMembershipFilter ?? LdapSyncUserMembership.AllLdapUsers;
            _syncStartNode = ldapSyncDefinition?.StartPath;
            _shouldConsiderGroups = ldapSyncDefinition?.ShouldConsiderGroups() ?? true;
        }

        /// <summary>
        /// Returns true only if the entry for the path can be bound; any exception is logged
        /// together with the configured user, and false is returned. A null path is treated as an
        /// empty string before it reaches BuildPath.
        /// </summary>
        public bool CheckConnection(string path = null)
        {
            path = path ?? string.Empty;
            try
            {
                using (var entry = GetDirectoryEntry(path))
                {
                    entry.Bind();
                    return true;
                }
            }
            catch (Exception e)
            {
                _log.ErrorExt($"Failed to connect to path:\r\n [{path}] ,\r\n with user:\r\n[{_domain.User}]", e);
            }

            return false;
        }

        /// <summary>
        /// Get tree from ldap/ad for user tree building
        /// </summary>
        /// <param name="path">root path where to get tree from</param>
        /// <returns>complete tree from <see cref="path"/> to deepest node</returns>
        public TreeNode GetTree(string path)
        {
            // The root entry is not disposed here because the returned node's children delegate
            // reads its Path later. The visited set passed here is shared by every non-forced
            // expansion from the root.
            var visitedNodes = new HashSet<string>();
            var entry = GetDirectoryEntry(path);
            return MapTreeNode(entry, visitedNodes);
        }

        public Task<List<LdapElement>> FindComputers(string[] computerNames)
        {
            return LoadLdapObjects(computerNames, new[] { "computer" }, ComputerNameAttribute);
        }

        public async Task<LdapElement> FindObject(string dbEntityPath)
        {
            // Returns null when the path cannot be bound; otherwise the single element goes
            // through the same group filling as a name search.
            var foundObject = SafeGetDirectoryEntry(dbEntityPath);

            if (foundObject == null)
            {
                return null;
            }

            await FillGroups(new List<LdapElement> { foundObject }).ConfigureAwait(false);

            return foundObject;
        }
        
        public Task<List<LdapElement>> FindUsers(string[] usernames)
        {
            return LoadLdapObjects(usernames, UserObjectClasses, _userNameAttribute);
        }

        #region Privates

        /// <summary>
        /// Binds eagerly, so an unreachable or missing path throws here rather than at the first
        /// search. The caller owns and must dispose the returned entry.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string path)
        {
            var fullPath = LdapSyncDefinition.BuildPath(_domain, path);
            var directoryEntry = BuildDirectoryEntry(fullPath);
            directoryEntry.Bind(); //to check if directory entry can be found

            return directoryEntry;
        }

        /// <summary>
        /// Any failure, including a failed bind, is logged at debug level and turned into null. The
        /// lambda reassigns the captured path, so the operation label shows the path as given,
        /// while the catch message shows the built full path once BuildPath has run.
        /// </summary>
        private LdapElement SafeGetDirectoryEntry(string path)
        {
            try
            {
                return _log.LogOperation(() =>
                {
                    path = LdapSyncDefinition.BuildPath(_domain, path);
                    using (var entry = BuildDirectoryEntry(path))
                    {
                        entry.Bind(); //to check if directory entry can be found

                        return new LdapElement
                        {
                            Url = entry.Path,
                            Path = DirectoryEntryExt.GetLdapPath(entry),
                            Name = entry.Name,
                            Properties = _mapper.ConvertToDictionary(entry.Properties)
                        };
                    }
                }, $"load ldap object by path {path}", r => r != null ? "ok" : "null");
            }
            catch (Exception e)
            {
                _log.Debug($"failed to load from ldap by path: {path}", e);
                return null;
            }
        }

        private DirectoryEntry BuildDirectoryEntry(string path)
        {
            // SSL adds SecureSocketsLayer to Secure.
            var authenticationTypes = _domain.LdapOverSSL
                ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer
                : AuthenticationTypes.Secure;

            // Non-OpenLDAP servers always get explicit authentication types. When SSL is off this
            // is AuthenticationTypes.Secure.
            if (_domain.ServerType != LDAPServers.OpenLDAP)
            {
                return new DirectoryEntry(path, _domain.User, _domain.Password, authenticationTypes);
            }

            // For OpenLDAP without SSL, the three-argument constructor is used, so no explicit
            // authentication type is passed and the library default applies.
            return !_domain.LdapOverSSL
                ? new DirectoryEntry(path, _domain.User, _domain.Password)
                : new DirectoryEntry(path, _domain.User, _domain.Password, authenticationTypes);
        }

        /// <summary>
        /// Empty name or class lists return an empty list without contacting the server. Otherwise,
        /// for example two usernames and the four user classes, a single filter drives one search,
        /// and then FillGroups runs over all the hits.
        /// </summary>
        private async Task<List<LdapElement>> LoadLdapObjects(IReadOnlyCollection<string> elementValues,
            IReadOnlyCollection<string> objectClasses, string searchField)
        {
            if (elementValues.Count == 0 || objectClasses.Count == 0)
            {
                return new List<LdapElement>(0);
            }

            var filter = LdapFilters.MakeFilter(elementValues, objectClasses, searchField);
            // A null start node makes GetDirectoryEntry bind BuildPath's result for a null path,
            // which is used here as the domain-level base.
            var startNode = _ldapSyncUserMembership == LdapSyncUserMembership.ActiveUsersOnly ? _syncStartNode : null;
            var result = _log.LogOperation(() => LoadLdapElementsByFilter(searchField, filter, startNode), $"Load objects by filter: {filter}", r => $"count: {r.Count}");
            await _log.LogAsyncOperation(() => FillGroups(result), "fill groups for active users").ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// A PageSize of 1000 turns on paged results, so FindAll can return more entries than fit
        /// in one server page. Name takes the first value of nameField; when that attribute is
        /// missing or its first value is null, it falls back to the name extracted from the result
        /// URI.
        /// </summary>
        private List<LdapElement> LoadLdapElementsByFilter(string nameField, string filter, string startNode = null)
        {
            using (var searcher = new DirectorySearcher(GetDirectoryEntry(startNode), filter) { PageSize = 1000 })
                return searcher.FindAll()
                    .Cast<SearchResult>()
                    .Select(e =>
                    {
                        var propertyDictionary = _mapper.ConvertToDictionary(e.Properties);
                        var element = new LdapElement
                        {
                            Url = e.Path,
                            Properties = propertyDictionary,
                            Path = DistinguishedName.ExtractPathFromUri(e.Path),
                            Name = propertyDictionary.TryGetValue(nameField, out var value)
                                ? value?.FirstOrDefault() ?? DistinguishedName.ExtractName(e.Path)
                                : DistinguishedName.ExtractName(e.Path),
                        };

                        return element;
                    }).ToList();
        }

        /// <summary>
        /// Loads every group the elements refer to in one batch first, then resolves each element's
        /// group hierarchy from that cache.
        /// </summary>
        private async Task FillGroups(List<LdapElement> elements)
        {
            if (!_shouldConsiderGroups)
            {
                _log.Debug("groups are not required in this sync type");
                return;
            }

            // The set holds each element's own parent DNs plus every member group DN and all of
            // that group's parent DNs, deduplicated before loading.
            var paths = elements.SelectMany(e =>
            {
                var parentDns = e.GetGroups().SelectMany(DistinguishedName.GetCurrentAndParentsDn);
                return DistinguishedName.GetParentsDn(e.Path).Concat(parentDns);
            }).ToHashSet();

            // Primary groups are identified by SID rather than DN, so they are collected
            // separately and loaded through an objectSid filter.
            var primaryGroupSids = elements
                .Select(e => e.TryGetPrimaryGroup())
                .Where(g => g != null)
                .Distinct()
                .ToArray();

            // Keys are either group DNs or primary-group RIDs; both kinds share this dictionary,
            // and matching ignores case.
            var ldapGroups = new ConcurrentDictionary<string, LdapElement>(StringComparer.OrdinalIgnoreCase);

            await EnsureGroupsLoaded(paths, primaryGroupSids, ldapGroups).ConfigureAwait(false);

            // Shared across all elements, so a group reached from several elements is expanded
            // only once.
            var visitedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in elements)
            {
                element.Groups = await GetGroups(ldapGroups, element, visitedGroups).ConfigureAwait(false);
            }
        }

        private Task EnsureGroupsLoaded(IEnumerable<string> groupPaths, SecurityIdentifier[] primaryGroupSids, ConcurrentDictionary<string, LdapElement> ldapGroups)
        {
            // Both loads run concurrently on the thread pool and write into the same concurrent
            // dictionary.
            return Task.WhenAll(LoadGroupsByDn(ldapGroups, groupPaths.ToArray()), LoadPrimaryGroups(ldapGroups, primaryGroupSids));
        }

        private Task LoadGroupsByDn(ConcurrentDictionary<string, LdapElement> ldapGroups, string[] groupPathToLoad)
        {
            return Task.Run(() =>
            {
                // Keys already in the cache are skipped; if none remain, no LDAP query is made.
                groupPathToLoad = groupPathToLoad
                    .Where(p => !ldapGroups.ContainsKey(p))
                    .Distinct()
                    .ToArray();

                if (groupPathToLoad.Length == 0)
                    return;
                
                var filter = LdapFilters.MakeStringFilter(groupPathToLoad, "distinguishedName");
                // Found groups are indexed by their DN so that each requested path can be matched
                // ignoring case.
                var foundGroups = _log.LogOperation(() => LoadLdapElementsByFilter(ComputerNameAttribute, filter), $"load groups by filter {filter}",
                    r => $"count: {r.Count}")?.ToDictionary(e => e.GetDn(), e => e, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, LdapElement>(StringComparer.OrdinalIgnoreCase);

                foreach (var group in groupPathToLoad)
                {
                    // DNs with no matching entry are stored as null, so they are not queried
                    // again; GetGroups filters out these null entries.
                    ldapGroups.TryAdd(group, foundGroups.GetValueOrDefault(group));
                }
            });
        }

        private Task LoadPrimaryGroups(ConcurrentDictionary<string, LdapElement> ldapGroups, SecurityIdentifier[] primaryGroupIds)
        {
            return Task.Run(() =>
            {
                // SIDs whose RID is already cached are dropped before the filter is built.
                primaryGroupIds = primaryGroupIds
                    .Where(g => !ldapGroups.ContainsKey(g.GetObjectRid()))
                    .Distinct()
                    .ToArray();
                if (primaryGroupIds.Length == 0)
                    return;

                var filter = LdapFilters.MakeBinaryFilter(primaryGroupIds.Select(g => g.GetByteValue()), "objectSid");

                // Results are keyed by the RID of their own objectSid, so they can be matched
                // against the requested SIDs.
                var foundGroups = _log.LogOperation(() => LoadLdapElementsByFilter(ComputerNameAttribute, filter), $"load groups by filter {filter}",
                    r => $"count: {r.Count}")?.ToDictionary(e => e.GetSidValue("objectSid").GetObjectRid(), e => e, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, LdapElement>(StringComparer.OrdinalIgnoreCase);

                foreach (var group in primaryGroupIds)
                {
                    var rid = group.GetObjectRid();
                    var primaryGroup = foundGroups.GetValueOrDefault(rid);
                    if (primaryGroup != null)
                    {
                        // GetOrAdd keeps any instance already cached under the group's path, so
                        // the path key and the RID key point to the same object.
                        var val = ldapGroups.GetOrAdd(primaryGroup.Path, _ => primaryGroup);
                        ldapGroups.TryAdd(rid, val);
                    }
                }
            });
        }

        /// <summary>
        /// Gathers an element's parent DN, its member groups and its primary group RID, loads
        /// whatever is still missing, and returns clones of the non-null cached groups. It recurses
        /// into groups not yet visited. On any exception it logs and returns null, so an element's
        /// Groups can end up null.
        /// </summary>
        private async Task<List<LdapElement>> GetGroups(ConcurrentDictionary<string, LdapElement> groups, ILdapData element, ISet<string> visitedGroups)
        {
            try
            {
                var parentDn = DistinguishedName.GetParentDn(element.Path);
                // An element at the top of the tree has no parent DN and gets an empty group list
                // without any lookup.
                if (string.IsNullOrEmpty(parentDn))
                    return new List<LdapElement>(0);

                var groupPaths = new HashSet<string> { parentDn };

                var primaryGroupSid = _shouldConsiderGroups ? element.TryGetPrimaryGroup() : null;


                groupPaths = groupPaths
                    .Concat(element.GetGroups())
                    .Concat(new[] { primaryGroupSid?.GetObjectRid() }.Where(r => !string.IsNullOrEmpty(r)))
                    .ToHashSet();

                var primaryGroupIds = new[] { primaryGroupSid }.Where(g => g != null).ToArray();

                await EnsureGroupsLoaded(groupPaths, primaryGroupIds, groups).ConfigureAwait(false);

                var result = groupPaths
                    .Where(p => groups.TryGetValue(p, out var by) && by != null)
                    .Select(g => groups[g])
                    .ToList();


                // Each group is marked as visited before recursing, so a cycle such as A member of
                // B and B member of A stops after one pass.
                foreach (var newGroup in result.Where(el => !visitedGroups.Contains(el.Path)))
                {
                    visitedGroups.Add(newGroup.Path);
                    newGroup.Groups = await GetGroups(groups, newGroup, visitedGroups).ConfigureAwait(false);
                }

                return result.Select(r => r.Clone()).ToList();
            }
            catch (Exception e)
            {
                _log.Error("failed to load groups for element " + element?.Path, e);
                return null;
            }
        }

        /// <summary>
        /// The node keeps delegates instead of loaded children. Passing force=true gives a fresh
        /// case-insensitive visited set, so nodes already seen can be listed again. Otherwise the
        /// set passed in is reused, and a repeat visit returns an empty list.
        /// </summary>
        private TreeNode MapTreeNode(DirectoryEntry directoryEntry, HashSet<string> visitedNodes)
        {
            var path = directoryEntry.Path;
            var ldapPath = directoryEntry.GetLdapPath();
            var dn = directoryEntry.GetDn();
            var properties = directoryEntry.Properties;
            var newTreeNode = new TreeNode(ldapPath, directoryEntry.Name, path,
                directoryEntry.SchemaClassName,
                force => GetTreeNodes(directoryEntry.Path, force ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : visitedNodes),
                name => _mapper.GetAttributeValues(properties, name),
                isG => HasChildContainer(isG, path, dn),
                isG => GetChildContainers(isG, path, dn)
            );

            return newTreeNode;
        }

        /// <summary>
        /// Used for search hits. Name and schema class stay null, and the LDAP path and DN are
        /// parsed from the result URI.
        /// </summary>
        private TreeNode MapTreeNode(SearchResult entry, HashSet<string> visitedNodes)
        {
            var path = entry.Path;
            var ldapPath = DistinguishedName.ExtractPathFromUri(path);
            var dn = DistinguishedName.ExtractDnFromUri(path);
            var properties = entry.Properties;
            var newTreeNode = new TreeNode(ldapPath, null, path,
                null,
                force => GetTreeNodes(entry.Path, force ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : visitedNodes),
                name => _mapper.GetAttributeValues(properties, name),
                isG => HasChildContainer(isG, path, dn),
                isG => GetChildContainers(isG, path, dn)
            );

            return newTreeNode;
        }

        /// <summary>
        /// The visited check and the add happen under a lock on the set, because one set can be
        /// shared by several nodes' delegates. A path seen before is logged as a circle and yields
        /// no children.
        /// </summary>
        private IList<TreeNode> GetTreeNodes(string path, HashSet<string> visitedNodes)
        {
            using (var directoryEntry = BuildDirectoryEntry(path))
            {
                lock (visitedNodes)
                {
                    if (visitedNodes.Contains(directoryEntry.Path))
                    {
                        _log.Warn("found a circle with: " + directoryEntry.Path);
                        return new List<TreeNode>();
                    }

                    visitedNodes.Add(directoryEntry.Path);
                }

                // Groups list their members through a subtree search from the domain root that
                // uses the group's RID and DN. Other entries list their direct children only.
                var isGroup = directoryEntry.SchemaClassName == "group"; //be fast use string comparison directly
                var rid = directoryEntry.GetRid();
                var dn = directoryEntry.GetDn();
                var children = GetChildren(isGroup, path, dn, rid);

                return children;
            }
        }

        #region group helpers

        /// <summary>
        /// Only answers whether any match exists. It loads no properties, reads one result per page
        /// and stops at the first hit. Outside groups, every child that is not a user, computer or
        /// person class counts as a container.
        /// </summary>
        private bool HasChildContainer(bool isGroup, string path, string dn)
        {
            using (var directoryEntry = isGroup ? GetDirectoryEntry("") : BuildDirectoryEntry(path))
            {
                var filterExpression = isGroup
                    ? LdapFilters.OnlyContainersInGroup(dn)
                    : "(&(!(objectClass=user))(!(objectClass=computer))(!(objectClass=organizationalPerson))(!(objectClass=person))(!(objectClass=inetOrgPerson)))";
                var searchScope = isGroup ? SearchScope.Subtree : SearchScope.OneLevel;
                var directorySearch = new DirectorySearcher(directoryEntry, filterExpression, new string[0], searchScope) { PageSize = 1 };

                var searchResult = directorySearch.FindOne();
                return searchResult != null;
            }
        }

        /// <summary>
        /// Uses the same filter and scope as HasChildContainer but returns every match as a node,
        /// loading only cn, ou, name and ObjectClass.
        /// </summary>
        private IList<TreeNode> GetChildContainers(bool isGroup, string path, string dn)
        {
            using (var directoryEntry = isGroup ? GetDirectoryEntry("") : BuildDirectoryEntry(path))
            {
                var propertiesToLoad = new[] { "cn", "ou", ComputerNameAttribute, "ObjectClass" };
                var filterExpression = isGroup
                    ? LdapFilters.OnlyContainersInGroup(dn)
                    : "(&(!(objectClass=user))(!(objectClass=computer))(!(objectClass=organizationalPerson))(!(objectClass=person))(!(objectClass=inetOrgPerson)))";
                var searchScope = isGroup ? SearchScope.Subtree : SearchScope.OneLevel;
                var directorySearch = new DirectorySearcher(directoryEntry, filterExpression, propertiesToLoad, searchScope) { PageSize = 1000 };


                using (var searchResult = directorySearch.FindAll())
                    return searchResult
                        .Cast<SearchResult>()
                        .Select(child =>
                        {
                            //the visited nodes set MUST be newer shared between nodes in a given path, because there are false positives:
                            //childA/childC
                            //childB/childC
                            //should be accepted even if, childC is shared between 2 children
                            return MapTreeNode(child, new HashSet<string>());
                        })
                        .ToList();
            }
        }

        /// <summary>
        /// For non-groups the filter is null, so DirectorySearcher uses its default filter and
        /// returns every direct child of the path.
        /// </summary>
        private IList<TreeNode> GetChildren(bool isGroup, string path, string dn, string rid)
        {
            //first read from the domain level if required then access children (groups) using the actual dn
            using (var directoryEntry = isGroup ? GetDirectoryEntry("") : BuildDirectoryEntry(path))
            {
                // ChildrenOfGroup takes the RID as well as the DN, so the group's membership can
                // be matched by both.
                var filterExpression = isGroup ? LdapFilters.ChildrenOfGroup(rid, dn) : null;
                var searchScope = isGroup ? SearchScope.Subtree : SearchScope.OneLevel;
                var directorySearch = new DirectorySearcher(directoryEntry, filterExpression, new string[0], searchScope) { PageSize = 1000 };

                using (var searchResult = directorySearch.FindAll())
                    return searchResult
                        .Cast<SearchResult>()
                        .Select(child =>
                        {
                            //the visited nodes set MUST be newer shared between nodes in a given path, because there are false positives:
                            //childA/childC
                            //childB/childC
                            //should be accepted even if, childC is shared between 2 children
                            return MapTreeNode(child, new HashSet<string>());
                        })
                        .ToList();
            }
        }
        #endregion

        #endregion
    }
}
