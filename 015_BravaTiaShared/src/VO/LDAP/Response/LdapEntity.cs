/*
 * Defines XML-serializable records for directory sync results: LdapEntity for one synced object,
 * LdapRelation for an entity tied to a named sync and domain, LdapSync for one sync job with its
 * last and next run, and SyncName for a name and id pair. Fields map to XML attributes through
 * their XmlAttribute names, which follow no single casing style. Each date is kept as a
 * SlimDateTime marked XmlIgnore and reaches the serializer through a string property that converts
 * in both directions.
 */
using BravaTia.Shared.VO;
using System.Xml.Serialization;

namespace BravaTia.Shared.VO.LDAP.Response
{
    public class LdapEntity
    {
        [XmlAttribute("entity_id")]
        public int EntityID;

        [XmlAttribute("entity_path")]
        public string LdapPath;

        [XmlAttribute("editable")]
        public string Editable;

        [XmlAttribute("name")]
        public string Name;

        /// <summary>
        /// XmlSerializer reads and writes this string: the getter formats LatestSyncDate, and the
        /// setter builds a new SlimDateTime from the attribute text.
        /// </summary>
        [XmlAttribute("latest_sync_date")]
        public string SyncDate
        {
            get
            {
                return LatestSyncDate.StringFormatted;
            }
            set
            {
                LatestSyncDate = new SlimDateTime(value);
            }
        }

        [XmlIgnore]
        public SlimDateTime LatestSyncDate;

        [XmlAttribute("bravatia_type")]
        public string BravatiaType;

        [XmlAttribute("ignored")]
        public string Ignored;

        [XmlAttribute("bravatia_object_id")]
        public string BravatiaObjectId;

    }

    /// <summary>
    /// XmlRoot makes the element name "LdapSyncEntity" rather than the class name when this type is
    /// the root of a serialized document.
    /// </summary>
    [XmlRoot("LdapSyncEntity")]
    public class LdapRelation
    {
        [XmlAttribute("domain_name")]
        public string DomainName;

        [XmlAttribute("sync_name")]
        public string SyncName;

        [XmlAttribute("sync_id")]
        public string SyncId;

        /// <summary>
        /// Path is stored in the attribute named "id".
        /// </summary>
        [XmlAttribute("id")]
        public string Path;

        [XmlAttribute("editable")]
        public string Editable;

        [XmlAttribute("name")]
        public string EntityName;

        [XmlAttribute("parentGroup")]
        public string ParentGroupName;

        [XmlAttribute("recentSyncDate")]
        public string SyncDate
        {
            get
            {
                return LatestSyncDate.StringFormatted;
            }
            set
            {
                LatestSyncDate = new SlimDateTime(value);
            }
        }

        [XmlIgnore]
        public SlimDateTime LatestSyncDate;



        [XmlAttribute("ignored")]
        public string Ignored;
    }

    [XmlRoot("LdapSync")]
    public class LdapSync
    {
        [XmlAttribute("syncID")]
        public string SyncID;

        [XmlAttribute("editable")]
        public string Editable;

        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("startNode")]
        public string StartNode;

        [XmlAttribute("domain")]
        public string Domain;

        [XmlAttribute("latestSyncDate")]
        public string SyncDate
        {
            get
            {
                // Unlike the other date wrappers, this getter checks LatestSyncDate for null and
                // returns an empty string in that case.
                if (LatestSyncDate != null)
                    return LatestSyncDate.StringFormatted;
                else
                    return "";
            }
            set
            {
                LatestSyncDate = new SlimDateTime(value);
            }
        }

        [XmlIgnore]
        public SlimDateTime LatestSyncDate;

        /// <summary>
        /// Same pattern for the next scheduled run: NextSyncDate holds the value and this string
        /// carries it to and from the nextSyncDate attribute.
        /// </summary>
        [XmlAttribute("nextSyncDate")]
        public string NextSync
        {
            get
            {
                return NextSyncDate.StringFormatted;
            }
            set
            {
                NextSyncDate = new SlimDateTime(value);
            }
        }

        [XmlIgnore]
        public SlimDateTime NextSyncDate;

        [XmlAttribute("objectType")]
        public string ObjectType;

        [XmlAttribute("syncType")]
        public string SyncType;

        [XmlAttribute("enabled")]
        public string Enabled;

        [XmlAttribute("setDefaultGroup")]
        public string SetDefaultGroup;

        [XmlAttribute("DuringReset")]
        public string DuringReset;

    }

    /// <summary>
    /// The root element is named "Sync"; SyncId here is an int, while LdapSync.SyncID and
    /// LdapRelation.SyncId are strings.
    /// </summary>
    [XmlRoot("Sync")]
    public class SyncName
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("id")]
        public int SyncId;
    }
}
