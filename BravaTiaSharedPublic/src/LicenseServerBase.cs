/*
 * Declares a license server's settings twice: as an interface and as a plain property class that
 * implements it. LMHosts lists the server's host:port entries as LMHostBase objects. Clone gives a
 * copy whose host list can be changed apart from the original's, but an edit to a host object
 * shows in both copies.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.Shared.Public
{
    /// <summary>
    /// Configuration of one license server as plug-ins see it. Char flags hold '0'/'1'.
    /// </summary>
    public interface ILicenseServerBase
    {
        int ID { get; set; }
        string Description { get; set; }
        char Enabled { get; set; }
        char HasLicenseFile { get; set; }
        char IsTriad { get; set; }
        string ClusterName { get; set; }
        string VendorName { get; set; }
        string LicenseManagerType { get; set; }
        int SampleRate { get; set; }
        char ServerSideSampling { get; set; }
        char ConfigurationIsDirty { get; set; }
        char RelatedServersExist { get; set; }
        char IsTokenEnabled { get; set; }
        string StatusDescription { get; set; }
        DateTime StatusDateUTC { get; set; }
        string TimeZone { get; set; }
        char ShowAllocations { get; set; }
        /// <summary>
        /// IsModified is the only bool flag here; every other yes/no field is a char.
        /// </summary>
        bool IsModified { get; set; }
        List<LMHostBase> LMHosts { get; set; }
    }

    public class LicenseServerBase : ILicenseServerBase, ICloneable
    {
        public int ID { get; set; }
        public string Description { get; set; }
        public char Enabled { get; set; }
        public char HasLicenseFile { get; set; }
        public char IsTriad { get; set; }
        public string ClusterName { get; set; }
        public string VendorName { get; set; }
        public string LicenseManagerType { get; set; }
        public int SampleRate { get; set; }
        public char ServerSideSampling { get; set; }
        public char ConfigurationIsDirty { get; set; }
        public char RelatedServersExist { get; set; }
        public char IsTokenEnabled { get; set; }
        public string StatusDescription { get; set; }
        public DateTime StatusDateUTC { get; set; }
        public string TimeZone { get; set; }
        public char ShowAllocations { get; set; }
        public bool IsModified { get; set; }
        /// <summary>
        /// Starts empty rather than null, but a caller may still assign null, and Clone keeps that
        /// null.
        /// </summary>
        public List<LMHostBase> LMHosts { get; set; } = new List<LMHostBase>();

        /// <summary>
        /// Copies the fields and the host list (the hosts themselves are shared).
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies each value field and each string reference. Without the next
            // line the clone would share the list, so adding or removing a host in one copy would
            // change the other.
            var clone = (LicenseServerBase)MemberwiseClone();
            clone.LMHosts = LMHosts == null ? null : new List<LMHostBase>(LMHosts);
            return clone;
        }
    }

    /// <summary>
    /// One host:port of a license server. Members are virtual: the server maps a lazily loaded
    /// subclass (LMHost) with NHibernate.
    /// </summary>
    public class LMHostBase
    {
        public virtual int ID { get; set; }
        public virtual string Hostname { get; set; }
        public virtual int Port { get; set; }
        /// <summary>
        /// No check or encoding is applied here; the text is stored exactly as it is set.
        /// </summary>
        public virtual string LoginPassword { get; set; }
    }
}
