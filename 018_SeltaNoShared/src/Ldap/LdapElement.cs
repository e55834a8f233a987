/*
 * Holds one directory entry as URL, DN path, display name and a case-insensitive attribute map,
 * with helpers that read objectClass, objectGUID and any attribute as a string array. Groups holds
 * the resolved parent and membership groups, which may in turn carry their own Groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SeltaNo.Shared.Ldap
{
    public class LdapElement : ILdapData
    {
        private const string ObjectClass = "objectClass";
        private IDictionary<string, string[]> _properties;
        private List<LdapElement> _groups;

        public string Url { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The last objectClass value is taken as the entry's class; an entry with no objectClass
        /// gives an empty string.
        /// </summary>
        public string SchemaClass => GetValues(ObjectClass).LastOrDefault() ?? string.Empty;

        /// <summary>
        /// Gives the first objectGUID value that parses as GUID text; when none parses, or the
        /// attribute is missing, the result is null.
        /// </summary>
        public Guid? Guid => GetValues("objectGUID")
                .Where(v => System.Guid.TryParse(v, out _))
                .Select(v => (Guid?)System.Guid.Parse(v))
                .FirstOrDefault();

        public IDictionary<string, string[]> Properties
        {
            // Created on first read with case-insensitive keys, but a dictionary assigned through
            // the setter keeps its own comparer.
            get => _properties ?? (_properties = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase));
            set => _properties = value;
        }
        /// <summary>
        /// Gets or sets the groups.
        /// </summary>
        /// <value>The groups.</value>
        public List<LdapElement> Groups
        {
            // When unset, each read returns a new empty list that is not stored.
            get => _groups ?? new List<LdapElement>(0);
            set => _groups = value;
        }

        public int Depth { get; set; }

        public bool IsSchema(string schemaName)
        {
            return GetValues(ObjectClass).Contains(schemaName, StringComparer.OrdinalIgnoreCase);
        }

        public string[] GetValues(string name)
        {
            if (!Properties.TryGetValue(name, out string[] values))
            {
                return new string[0];
            }
            return values;
        }

        /// <summary>
        /// This is a shallow copy: the clone uses the same Groups list and Properties dictionary as
        /// the source.
        /// </summary>
        public LdapElement Clone()
        {
            return new LdapElement()
            {
                Groups = Groups,
                Depth = Depth,
                Url = Url, Path = Path, Name = Name, Properties = Properties
            };
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // string.Join calls ToString on each group, so nested groups print recursively inside
            // the parentheses.
            sb.Append("Url: " + Url + "; Path:" + Path + "; groups:(" + string.Join(",",Groups) + ")");
            return sb.ToString();
        }
    }

}
