/*
 * XML-serializable tree node: Name becomes an attribute, Children nest as HierarchyObject
 * elements, and the Parent back-link is never serialized.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BravaTia.Shared.VO.LDAP
{
    [XmlRoot("HierarchyObject")]
    public class HierarchyObject
    {
        [XmlAttribute("Name")]
        public string Name;
        [XmlIgnore]
        public HierarchyObject Parent;
        [XmlElement("HierarchyObject")]
        public List<HierarchyObject> Children;
    }
}
