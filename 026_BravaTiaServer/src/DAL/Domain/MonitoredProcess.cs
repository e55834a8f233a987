/*
 * Describes a monitored process: idle-tracking thresholds, CPU, user and IO rates, a license
 * release method, and lists of features and unreleased products. GetXmlElement turns it into one
 * MONITORED_PROCESSES element. Every scalar setting it writes becomes an attribute, and each child
 * item's own element is nested beneath, so one call produces the whole subtree for an XML
 * document. Data contract serialization is separate and includes only the members marked
 * DataMember.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    [DataContract]
    public class MonitoredProcess
    {
        [DataMember]
        public virtual int ID { get; set; }
        [DataMember]
        public virtual string ProcName { get; set; }
        [DataMember]
        public virtual string ProcDesc { get; set; }
        /// <summary>
        /// Not marked DataMember, so data contract serialization leaves it out, as it does every
        /// other unmarked member.
        /// </summary>
        public virtual string Vendor { get; set; }
        public virtual char Enabled { get; set; }
        public virtual IList<MonitoredProcFeature> ProcFeatures { get; set; }
        public virtual IList<MonitoredProcUnreleased> ProcUnreleased { get; set; }
        [DataMember]
        public virtual char TrackIdleTimes { get; set; }
        public virtual string Frequency { get; set; }
        [DataMember]
        public virtual int MinInacivityTimeInMinutes { get; set; }
        public virtual LicenseReleaseMethod ReleaseMethod { get; set; }
        [DataMember]
        public virtual int CycleTimeInSeconds { get; set; }
        public virtual int MinIdleTimeInMinutes { get; set; }
        public virtual int ReleaseThreshold { get; set; }
        [DataMember]
        public virtual double CpuRate { get; set; }
        [DataMember]
        public virtual double UserRate { get; set; }
        [DataMember]
        public virtual double IoRate { get; set; }
        public virtual char ShutIdleSessions { get; set; }
        [DataMember]
        public virtual char ConsiderCPU { get; set; }
        public virtual char IsDeleted { get; set; }
        public virtual char IsFake { get; set; }

        /// <summary>
        /// Values come from ToString with trimming only for id. CpuRate, UserRate and IoRate
        /// therefore use the current culture's number format, char flags become one-character
        /// strings, and ReleaseMethod becomes its enum member name. ProcDesc, ProcName and Vendor
        /// must be non-null. Frequency and MinInacivityTimeInMinutes are not written.
        /// </summary>
        public virtual XmlElement GetXmlElement(XmlDocument doc)
        {
            var xmlElement = doc.CreateElement("MONITORED_PROCESSES");

            xmlElement.SetAttribute("id", ID.ToString().Trim());
            xmlElement.SetAttribute("consider_cpu", ConsiderCPU.ToString());
            xmlElement.SetAttribute("cpu_rate", CpuRate.ToString());
            xmlElement.SetAttribute("cycle_time_in_seconds", CycleTimeInSeconds.ToString());
            xmlElement.SetAttribute("enabled", Enabled.ToString());
            xmlElement.SetAttribute("io_rate", IoRate.ToString());
            xmlElement.SetAttribute("min_idle_time_in_minutes", MinIdleTimeInMinutes.ToString());
            xmlElement.SetAttribute("proc_desc", ProcDesc.ToString());
            xmlElement.SetAttribute("proc_name", ProcName.ToString());
            xmlElement.SetAttribute("release_method", ReleaseMethod.ToString());
            xmlElement.SetAttribute("release_threshold", ReleaseThreshold.ToString());
            xmlElement.SetAttribute("shut_idle_sessions", ShutIdleSessions.ToString());
            xmlElement.SetAttribute("track_idle_times", TrackIdleTimes.ToString());
            xmlElement.SetAttribute("user_rate", UserRate.ToString());
            xmlElement.SetAttribute("vendor", Vendor.ToString());
            xmlElement.SetAttribute("faked", IsFake.ToString());
            xmlElement.SetAttribute("deleted", IsDeleted.ToString());

            // Feature elements are appended before unreleased-product elements. A null list is
            // skipped, so either list may be absent.
            if (ProcFeatures != null)
            {
                foreach (var feature in ProcFeatures)
                {
                    var procFeature = feature.GetXmlElement(doc);
                    xmlElement.AppendChild(procFeature);
                }
            }

            if (ProcUnreleased != null)
            {
                foreach (var unreleased in ProcUnreleased)
                {
                    var procUnreleased = unreleased.GetXmlElement(doc);
                    xmlElement.AppendChild(procUnreleased);
                }
            }

            return xmlElement;
        }
    }
}
