/*
 * Looks up users, computers, single objects and browsable trees in an LDAP directory that uses
 * eDirectory-style attributes such as groupMembership. Every public operation opens its own bound
 * connection through MakeConnection and disposes it before returning. Name lookups turn each batch
 * of names into one OR filter, search with LoadElements, and map each entry through Map.
 * FillGroups then resolves groups recursively, using a per-call cache keyed by DN. Tree browsing
 * returns TreeNode objects whose child loaders are closures that open new connections later and
 * share a visited set, so cyclic memberships end.
 */
using BravaTia.Shared.VO.LDAP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using log4net.Util;
using BravaTia.Shared.Enums;

namespace SeltaNo.Shared.Ldap
{
    /// <summary>
    /// Only configuration read in the constructor is kept between calls; no connection outlives a
    /// single method or tree callback.
    /// </summary>
    internal class LdapEDirectory : ILdapService
    {
        /// <summary>
        /// Used as the search attribute when no sync definition supplies UsernameAttribute.
        /// </summary>
        private const string DefaultElementFieldName = "cn";
        private readonly log4net.ILog _log;
        private readonly LdapDomain _domain;
        private readonly string _elementFieldName;
        private readonly string _syncStartNode;
        private readonly bool _shouldConsiderGroups;
        /// <summary>
        /// Only GroupMemberOnly changes behaviour, by narrowing the LoadElements search base to the
        /// sync start node.
        /// </summary>
        private LdapSyncUserMembership _ldapSyncUserMembership;
        /// <summary>
        /// Number of names combined into one OR filter, and so into one search request.
        /// </summary>
        private const int BatchSize = 500;
        /// <summary>
        /// Number of group base searches started together in each EnsureGroupsLoaded round.
        /// </summary>
        private const int ParallelFactor = 5;
        /// <summary>
        /// Applied only to the tree searches in GetTreeNodes and GetChildContainers; the other
        /// requests use the connection's default timeout.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(30);
        /// <summary>
        /// A null syncDefinition gives the defaults: "cn" as the name attribute, AllUsersInSubtree,
        /// no start node, and groups considered.
        /// </summary>
        public LdapEDirectory(log4net.ILog log, LdapDomain domain, LdapSyncDefinition syncDefinition)
        {
            _log = log;
            this._domain = domain;
            _elementFieldName = syncDefinition?.UsernameAttribute ?? DefaultElementFieldName;
            _ldapSyncUserMembership = syncDefinition?.UserMembershipFilter ?? LdapSyncUserMembership.AllUsersInSubtree;
            _syncStartNode = syncDefinition?.StartPath;
            _shouldConsiderGroups = syncDefinition?.ShouldConsiderGroups() ?? true;
        }

        /// <summary>
        /// Returns true only if the bind succeeds and, when a path is given, a base search on it
        /// returns at least one entry; any exception is logged and gives false.
        /// </summary>
        public bool CheckConnection(string path = null)
        {
            try
            {
                using (var connection = MakeConnection(_domain))
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        var request = new SearchRequest(path, (string)null, SearchScope.Base);
                        var response = (SearchResponse)connection.SendRequest(request);
                        return response != null && response.ResultCode == ResultCode.Success
                            && response.Entries.Count > 0;
                    }
                    // Without a path, a completed Bind inside MakeConnection is the whole check.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorExt($"Error checking {_domain.ServerType} domain: {_domain.DomainName} for user: {_domain.User}", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the root node at path, or null when the base search is null or not Success;
        /// deeper levels load only when the node's callbacks run.
        /// </summary>
        public TreeNode GetTree(string path)
        {
            // One visited set is shared by every node under this root, so a group reached twice
            // through membership is expanded only once.
            var visitedNodes = new ConcurrentDictionary<string, object>();
            using (var connection = MakeConnection(_domain))
            {
                var request = new SearchRequest(path, (string)null, SearchScope.Base);
                var response = (SearchResponse)connection.SendRequest(request);
                return response != null && response.ResultCode == ResultCode.Success
                    ? MapTreeNode(_domain, visitedNodes, response.Entries[0])
                    : null;
            }

        }

        public async Task<List<LdapElement>> FindUsers(string[] usernames)
        {
            using var oLdapConnection = MakeConnection(_domain);

            var result = new List<LdapElement>(usernames.Length);
            // For example, 1,200 names give three searches of 500, 500 and 200 names, and the
            // results are appended in batch order.
            foreach (var batch in usernames.Batch(BatchSize))
            {
                result.AddRange(await LoadElements(
                    MakeFilter(batch, Array.Empty<string>(), _elementFieldName),
                    oLdapConnection).ConfigureAwait(false));
            }

            // Groups are resolved once over all batches, so the group cache and visited set are
            // shared by every user found.
            await FillGroups(result, oLdapConnection).ConfigureAwait(false);

            return result;
        }

        public async Task<List<LdapElement>> FindComputers(string[] computerNames)
        {
            using var oLdapConnection = MakeConnection(_domain);

            var result = new List<LdapElement>(computerNames.Length);
            foreach (var batch in computerNames.Batch(BatchSize))
            {
                // The filter requires objectClass=computer and any of the names, e.g.
                // "(&(|(objectClass=computer))(|(cn=pc1)(cn=pc2)))".
                result.AddRange(await LoadElements(
                    MakeFilter(batch, new[] { "computer"}, _elementFieldName),
                    oLdapConnection).ConfigureAwait(false));
            }

            await FillGroups(result, oLdapConnection).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Any failure, from bind through group resolution, is logged as a warning and gives null
        /// instead of an exception.
        /// </summary>
        public async Task<LdapElement> FindObject(string dbEntityPath)
        {
            try
            {
                using var oLdapConnection = MakeConnection(_domain);

                var request = new SearchRequest
                {
                    DistinguishedName = dbEntityPath,
                    SizeLimit = 1,
                    Scope = SearchScope.Base
                };
                var response = await oLdapConnection.SearchAsync(request).ConfigureAwait(false);

                if (response == null || response.ResultCode != ResultCode.Success)
                {
                    // Callers of FindObject never see this exception; the catch below turns it
                    // into a logged null.
                    throw new ApplicationException();
                }

                var result = response.Entries
                    .Cast<SearchResultEntry>()
                    .Select(Map)
                    .FirstOrDefault();

                await FillGroups(new List<LdapElement> { result }, oLdapConnection).ConfigureAwait(false);

                return result;
            }
            catch (Exception ex)
            {
                _log.Warn("failed to load " + dbEntityPath, ex);
                return null;
            }
        }

        private async Task<IEnumerable<LdapElement>> LoadElements(string filter, LdapConnection oLdapConnection)
        {
            // With GroupMemberOnly the search is rooted at the DN taken from the start path;
            // otherwise the base is null and the subtree search is not limited to a start node.
            string startNode = _ldapSyncUserMembership == LdapSyncUserMembership.GroupMemberOnly
                ? DistinguishedName.ExtractDnFromUri(_syncStartNode)
                : null;

            var request = new SearchRequest(
                startNode,
                filter, SearchScope.Subtree);
            var response = await oLdapConnection.SearchAsync(request).ConfigureAwait(false);
            if (response == null || response.ResultCode != ResultCode.Success)
            {
                // This is not caught here, so FindUsers and FindComputers throw to their caller.
                throw new ApplicationException();
            }

            return response.Entries
                .Cast<SearchResultEntry>()
                .Select(Map);
        }

        /// <summary>
        /// Url, Name and Path all come from the entry's DN; Properties holds every returned
        /// attribute as string arrays.
        /// </summary>
        private LdapElement Map(SearchResultEntry element)
        {
            return new LdapElement
            {
                Url = MakeUrl(element.DistinguishedName, _domain),
                Name = ExtractName(_domain, element.DistinguishedName),
                Path = element.DistinguishedName,
                Properties = MapAttributes(element.Attributes)
            };
        }

        private async Task FillGroups(List<LdapElement> elements, LdapConnection oLdapConnection)
        {
            // When groups are not considered, every element keeps an unset Groups, which reads as
            // an empty list.
            if (!_shouldConsiderGroups)
            {
                _log.Debug("groups are not required in this sync type");
                return;
            }

            var groupsFromMembers = elements.SelectMany(e => e.GetValues("groupMembership"));
            // Candidates are the DNs returned by GetParentsDn for each element plus its
            // groupMembership values, so containers and groups are fetched together up front.
            var groupPaths = elements.SelectMany(e => e.Path.GetParentsDn()).Concat(groupsFromMembers).ToHashSet();

            var ldapGroups = new ConcurrentDictionary<string, LdapElement>(StringComparer.OrdinalIgnoreCase);

            await EnsureGroupsLoaded(groupPaths, ldapGroups, oLdapConnection).ConfigureAwait(false);

            // Shared across all elements, so each cached group gets its own Groups filled the
            // first time any element reaches it.
            var visitedNodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // assign groups to users
            foreach (var userElement in elements)
            {
                userElement.Groups = await GetGroups(userElement, ldapGroups, oLdapConnection, visitedNodes).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetches each uncached DN with a base search and stores the mapped entry; DNs that return
        /// no entry are not stored, so a later call searches for them again.
        /// </summary>
        private async Task EnsureGroupsLoaded(
            IEnumerable<string> groupPaths,
            ConcurrentDictionary<string, LdapElement> ldapGroups,
            LdapConnection oLdapConnection)
        {
            var keysToLoad = groupPaths
                .Where(p => !ldapGroups.ContainsKey(p))
                .Distinct()
                .ToArray();

            if (keysToLoad.Length == 0)
            {
                return;
            }

            // Each batch waits for all its searches before the next starts; with ParallelFactor 5,
            // twelve DNs take three rounds of 5, 5 and 2.
            foreach (var batch in keysToLoad.Batch(ParallelFactor))
            {
                var searchTasks = batch.Select(g => oLdapConnection.SearchAsync(new SearchRequest
                {
                    SizeLimit = 1,
                    Scope = SearchScope.Base,
                    DistinguishedName = g
                }));

                // FirstOrDefault() yields null when a base search comes back with no entry, so an
                // unreadable group is skipped.
                var searchResponses = (await Task.WhenAll(searchTasks).ConfigureAwait(false))
                    .Select(s => s.Entries.Cast<SearchResultEntry>().FirstOrDefault())
                    .Where(r => r != null);

                foreach (var searchResultEntry in searchResponses)
                {
                    // Stored under the DN the server returns; the cache ignores case, so a request
                    // that differs only in case still finds it.
                    ldapGroups.TryAdd(searchResultEntry.DistinguishedName, Map(searchResultEntry));
                }
            }
        }

        /// <summary>
        /// An element's groups are its groupMembership DNs plus its direct parent DN, kept only if
        /// they were found in ldapGroups.
        /// </summary>
        private async Task<List<LdapElement>> GetGroups(
            ILdapData element,
            ConcurrentDictionary<string, LdapElement> ldapGroups,
            LdapConnection oLdapConnection,
            HashSet<string> visitedGroups)
        {
            var groupMembership = element.GetValues("groupMembership");

            var groups = groupMembership.Concat(new string[] { element.Path.GetParentDn() }).ToHashSet(); // Get parent groups and group membership
            if (groups.Count == 0)
            {
                return new List<LdapElement>(0);
            }

            await EnsureGroupsLoaded(groups, ldapGroups, oLdapConnection).ConfigureAwait(false);

            var result = groups
                .Where(p => ldapGroups.TryGetValue(p, out var g) && g != null)
                .Select(g => ldapGroups[g])
                .ToList();

            // A group is marked visited before its recursion starts, so in a cycle such as A in B
            // and B in A each group is expanded once and the recursion ends.
            foreach (var group in result.Where(el => !visitedGroups.Contains(el.Path)))
            {
                visitedGroups.Add(group.Path);
                group.Groups = await GetGroups(group, ldapGroups, oLdapConnection, visitedGroups).ConfigureAwait(false);
            }

            // Clones are returned, but each clone keeps the cached group's Groups and Properties
            // references rather than copies.
            return result.Select(r => r.Clone()).ToList();
        }

        /// <summary>
        /// Both sets: "(&amp;(|(objectClass=computer))(|(cn=a)(cn=b)))"; names only:
        /// "(|(cn=a)(cn=b))"; classes only: "(|(objectClass=computer))". All values, and the field
        /// name, pass through EscapeLdapFilter.
        /// </summary>
        private static string MakeFilter(IEnumerable<string> elementValues, IEnumerable<string> objectClasses, string searchField)
        {
            var schemaFilter = string.Join("", objectClasses.Select(c => $"(objectClass={LdapFilters.EscapeLdapFilter(c)})"));
            var nameFilter = string.Join(
                "",
                elementValues.Select(e => $"({LdapFilters.EscapeLdapFilter(searchField)}={LdapFilters.EscapeLdapFilter(e)})"));

            if (!string.IsNullOrEmpty(schemaFilter) && !string.IsNullOrEmpty(nameFilter))
            {
                return $"(&(|{schemaFilter})(|{nameFilter}))";
            }

            // When both sets are empty, nameFilter is empty too and the result is "(|)".
            if (string.IsNullOrEmpty(schemaFilter))
            {
                return $"(|{nameFilter})";
            }
            return $"(|{schemaFilter})";
        }

        /// <summary>
        /// Keys ignore case, so later lookups of "ObjectClass" or "objectclass" find the same
        /// attribute.
        /// </summary>
        private static IDictionary<string, string[]> MapAttributes(SearchResultAttributeCollection attributeCollection)
        {
            var attributes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            // A null AttributeNames collection is treated as empty, giving an empty dictionary.
            foreach (var attributeName in (attributeCollection.AttributeNames ?? new System.Collections.ArrayList()).Cast<string>())
            {
                // Every value is asked for as a string, so binary attributes also come back as
                // text.
                var attributeValues = attributeCollection[attributeName].GetValues(typeof(string)).Select(a => a.ToString()).ToArray();
                attributes.Add(attributeName, attributeValues);
            }

            return attributes;
        }

        /// <summary>
        /// Loads the children of one node; a group's children are the entries whose groupMembership
        /// names it, and a container's children are its direct entries.
        /// </summary>
        private IList<TreeNode> GetTreeNodes(bool isGroup, string path, LdapDomain domain, ConcurrentDictionary<string, object> visitedNodes)
        {
            using (var connection = MakeConnection(domain))
            {
                // A path already in visitedNodes gives no children; this stops endless expansion
                // through groups that contain each other.
                if (!visitedNodes.TryAdd(path, new object()))
                {
                    return new List<TreeNode>();
                }

                // Group members can be anywhere, so the group search runs over the subtree from an
                // empty base; containers use OneLevel under their own path.
                var request = isGroup
                    ? new SearchRequest(string.Empty, LdapFilters.EDirectoryChildrenOfGroup(path),
                        SearchScope.Subtree)
                    : new SearchRequest(path, (string)null, SearchScope.OneLevel);
                // The cast assumes a search request always yields a SearchResponse; results other
                // than Success give an empty list.
                var response = (SearchResponse)connection.SendRequest(request, RequestTimeout);

                var results = new List<TreeNode>();
                if (response != null && response.ResultCode == ResultCode.Success)
                {
                    foreach (SearchResultEntry directoryResponseEntry in response.Entries)
                    {
                        results.Add(MapTreeNode(domain, visitedNodes, directoryResponseEntry));
                    }
                }

                return results;
            }
        }

        private TreeNode MapTreeNode(LdapDomain domain, ConcurrentDictionary<string, object> visitedNodes, SearchResultEntry directoryResponseEntry)
        {
            string childPath = directoryResponseEntry.DistinguishedName;
            string childUrl = MakeUrl(childPath, domain);
            string childName = ExtractName(domain, childPath);
            IDictionary<string, string[]> attributes = MapAttributes(directoryResponseEntry.Attributes);
            // The attribute dictionary ignores case, so "ObjectClass" matches objectClass; an
            // entry is a group if any class equals groupOfNames in any case.
            var isGroup = attributes.GetValueOrDefault("ObjectClass", null)?.Any(v =>
                v.Equals("groupOfNames", StringComparison.OrdinalIgnoreCase)) ?? false;
            // The child loader uses the shared visited set, unless force is true, in which case it
            // uses a fresh case-insensitive set and can expand paths already seen.
            return new TreeNode(
                childPath,
                childName,
                childUrl, null,
                (bool force) => GetTreeNodes(isGroup, childPath, domain, force ? new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase) : visitedNodes),
                attributeName => GetAttributeValue(attributes, attributeName),
                (_) => HasChildContainer(childPath, domain),
                (_) => GetChildContainers(childPath, domain)
            );
        }

        /// <summary>
        /// Each container child gets its own fresh visited set, so container browsing does not
        /// share cycle state with member expansion.
        /// </summary>
        private IList<TreeNode> GetChildContainers(string path, LdapDomain domain)
        {
            using (var connection = MakeConnection(domain))
            {
                var request = new SearchRequest(path, LdapFilters.OnlyContainer, SearchScope.OneLevel);
                var response = (SearchResponse)connection.SendRequest(request, RequestTimeout);
                var results = new List<TreeNode>();
                if (response != null && response.ResultCode == ResultCode.Success)
                {
                    foreach (SearchResultEntry directoryResponseEntry in response.Entries)
                    {
                        results.Add(MapTreeNode(domain, new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase), directoryResponseEntry));
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Asks only for attribute types and one result per page, which keeps the response small
        /// when all the caller needs is whether one container exists.
        /// </summary>
        private static bool HasChildContainer(string path, LdapDomain domain)
        {
            using (var connection = MakeConnection(domain))
            {
                var request = new SearchRequest(path, LdapFilters.OnlyContainer, SearchScope.OneLevel)
                {
                    TypesOnly = true
                };

                var pageControl = new PageResultRequestControl(1);
                request.Controls.Add(pageControl);
                var response = (SearchResponse)connection.SendRequest(request);
                if (response != null && response.ResultCode == ResultCode.Success)
                {
                    return response.Entries.Count > 0;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns the text before the first comma, e.g. "cn=u1,ou=staff,o=org" gives "cn=u1"; an
        /// empty path gives the domain name and a path without a comma is returned whole.
        /// </summary>
        private static string ExtractName(LdapDomain domain, string childPath)
        {
            if (string.IsNullOrEmpty(childPath))
            {
                return domain.DomainName;
            }

            int nameLastIndex = childPath.IndexOf(",", StringComparison.OrdinalIgnoreCase);
            if (nameLastIndex != -1)
            {
                return childPath.Substring(0, nameLastIndex);
            }
            return childPath;
        }

        /// <summary>
        /// A missing attribute gives an empty array, never null, so TreeNode callers can iterate
        /// directly.
        /// </summary>
        private static string[] GetAttributeValue(IDictionary<string, string[]> attributes, string attributeName)
        {
            if (!attributes.TryGetValue(attributeName, out string[] result))
            {
                return Array.Empty<string>();
            }

            return result;
        }

        private static string MakeUrl(string path, LdapDomain domain)
        {
            const string protocol = "LDAP";
            string ssl = domain.LdapOverSSL ? "S" : "";
            var baseUrl = $"{protocol}{ssl}://{domain.DomainName}";
            if (!string.IsNullOrEmpty(path))
            {
                return $"{baseUrl}/{path}";
            }

            return baseUrl;
        }

        private static LdapConnection MakeConnection(LdapDomain domain)
        {
            var networkCredential = new NetworkCredential(domain.User, domain.Password);

            // The server name is treated as a fully qualified DNS host name, and the connection
            // uses TCP rather than UDP.
            var connection = new LdapConnection(new LdapDirectoryIdentifier(domain.DomainName, true, false), networkCredential);

            if (domain.LdapOverSSL)// ssl
            {
                connection.SessionOptions.SecureSocketLayer = true;
                connection.AuthType = AuthType.Negotiate;
            }

            // This check runs after the SSL block, so any server type other than MicrosoftAD ends
            // up with Basic authentication even when SSL chose Negotiate.
            if (domain.ServerType != LDAPServers.MicrosoftAD)// e-directory
            {
                connection.AuthType = AuthType.Basic;
            }

            // The protocol version is set before Bind; a failed bind throws out of MakeConnection
            // to each caller.
            connection.SessionOptions.ProtocolVersion = 3;
            connection.Bind();

            return connection;
        }
    }
}
