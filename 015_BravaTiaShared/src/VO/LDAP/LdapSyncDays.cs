/*
 * Holds one weekday of a weekday-based sync schedule, can be cloned, and writes itself as an
 * ADSYNCDAYS XML element; equality looks only at WeekDay.
 */
using System;
using System.Xml;

namespace BravaTia.Shared.VO.LDAP
{
    public class LdapSyncDays : ICloneable
    {
        public int Id { get; set; }
        public string WeekDay { get; set; }

        public LdapSyncDays(int id, string weekDay)
        {
            Id = id;
            WeekDay = weekDay;
        }

        public LdapSyncDays(string weekDay)
        {
            WeekDay = weekDay;
        }

        public LdapSyncDays()
        {

        }

        public object Clone()
        {
            // Init copies both Id and WeekDay, so the WeekDay passed to the constructor is simply
            // overwritten with the same value.
            var ldapDayToCopyFrom = new LdapSyncDays(WeekDay);
            ldapDayToCopyFrom.Init(this);
            return ldapDayToCopyFrom;
        }

        private void Init(LdapSyncDays ldapSyncDays)
        {
            this.Id = ldapSyncDays.Id;
            this.WeekDay = ldapSyncDays.WeekDay;
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("ADSYNCDAYS");
            // Only WeekDay is written; Id is left out of this element.
            root.SetAttribute("WeekDay", WeekDay);

            return root;
        }

        /// <summary>
        /// Two entries with the same WeekDay are equal whatever their Id, so List.Contains and
        /// similar lookups match by day name alone.
        /// </summary>
        public override bool Equals(object ldapSyncDays)
        {
            return this.WeekDay == ((LdapSyncDays)ldapSyncDays).WeekDay;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
