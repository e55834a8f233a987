/*
 * Represents one node of an LDAP directory tree whose data is fetched lazily through delegates
 * supplied by the code that builds it. Name and SchemaClass use values given at construction and
 * otherwise read attributes through the attribute delegate. Children are loaded on demand and held
 * only weakly, so they may be fetched again after garbage collection. The child-container check is
 * computed once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeltaNo.Shared.Ldap
{
    public class TreeNode : ILdapData
    {
        private readonly Func<bool, IList<TreeNode>> _getChildren;

        private readonly Func<string, string[]> _getAttribute;
        private readonly Func<bool, bool> _hasChildContainerFunc;
        private readonly Func<bool, IList<TreeNode>> _getChildrenContainers;
        /// <summary>
        /// Weak, so a loaded subtree can be collected when nothing else holds it. Null means
        /// children were never requested.
        /// </summary>
        private WeakReference _children;

        internal TreeNode(string path, string name ,string url, string schemaClassName, Func<bool, IList<TreeNode>> getChildren, Func<string, string[]> getAttribute, Func<bool, bool> hasChildContainerFunc, Func<bool, IList<TreeNode>> getChildrenContainers)
        {

            _getChildren = getChildren;
            _getAttribute = getAttribute;
            _hasChildContainerFunc = hasChildContainerFunc;
            _getChildrenContainers = getChildrenContainers;
            Path = path;
            Url = url;
            _name = name;
            _schemaClass = schemaClassName;
            _children = null;
        }

        public string Url { get; }

        public string Path { get; }

        private readonly string _name;
        public string Name=> _name??  GetValue("name");

        private readonly string _schemaClass;
        public string SchemaClass => _schemaClass ?? GetValue("ObjectClass") ;

        public IList<TreeNode> Children  
        { 
            get { 
                    // Target is read into a local before IsAlive is checked, so a list that is
                    // still alive cannot be collected between the two steps.
                    var children = (IList<TreeNode>) _children?.Target;
                    if (!(_children?.IsAlive ?? false))
                    {
                        // The flag tells the delegate whether this is a reload after collection
                        // (true) or the first load (false).
                        children = _getChildren(_children!=null);
                        _children = new WeakReference(children);
                    }

                    return children;

                
             } 
        }

        private bool? _hasChildContainer;
        /// <summary>
        /// Computed on first use and then cached. The IsSchema("group") flag lets the delegate
        /// treat group nodes differently.
        /// </summary>
        public bool HasAnyChildContainer => _hasChildContainer ?? (_hasChildContainer = _hasChildContainerFunc(IsSchema("group"))).Value;

        public IList<TreeNode> GetChildrenContainers()
        {
            return _getChildrenContainers(IsSchema("group"));
        }

        public bool IsSchema(string schemaName)
        {
            // Without a class name from construction, this matches against any of the node's
            // ObjectClass values, ignoring case.
            if (string.IsNullOrEmpty(_schemaClass))
            {
                return GetValues("ObjectClass").Contains(schemaName, StringComparer.OrdinalIgnoreCase);
            }
            return _schemaClass.Equals(schemaName, StringComparison.OrdinalIgnoreCase);
        }

        public string[] GetValues(string name)
        {
            return _getAttribute(name);
        }

        public string GetValue(string name)
        {
            return GetValues(name).FirstOrDefault();
        }

        /// <summary>
        /// Takes the first objectGUID value that parses as a GUID, or null when none does.
        /// </summary>
        public Guid? Guid => GetValues("objectGUID").Where(v => System.Guid.TryParse(v, out var _)).Select(v => (Guid?) System.Guid.Parse(v)).FirstOrDefault();
    }
}
