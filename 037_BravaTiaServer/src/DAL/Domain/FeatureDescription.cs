/*
 * Describes a licensed feature by name, version and vendor, with an optional parent package. Value
 * equality lets two distinct objects for the same feature match. Equals and GetHashCode both key
 * on Feature, FeatureVersion and Vendor, and Equals also compares IsPackage and the Package chain.
 */
using System;
using BravaTia.Server.DAL.Repositories;

namespace BravaTia.Server.DAL.Domain
{
    public class FeatureDescription : IEquatable<FeatureDescription>
    {
        private string _featureVersion;

        public virtual string Feature { get; set; }
        public virtual string Description { get; set; }
        public virtual string Vendor { get; set; }
        public virtual int? ID { get; set; }
        public virtual char? IsPackage { get; set; }

        public virtual string FeatureVersion
        {
            get { return _featureVersion; }
            set
            {
                // Oracle stores empty strings as NULL. So when the session's database is Oracle, a
                // null or empty version becomes one space; otherwise it becomes an empty string.
                _featureVersion = !String.IsNullOrEmpty(value) ? value : (SessionProducer.Instance.DBType == "Oracle" ? " " : String.Empty);
            }
        }

        public virtual char? IsFixed { get; set; }
        public virtual FeatureDescription Package { get; set; }

        public override string ToString()
        {
            return string.Format("ID: {4}, Feature: {0}, Vendor: {1}, Version: {2}, Description: {3}", Feature, Vendor, FeatureVersion, Description, ID);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FeatureDescription))
            {
                return false;
            }

            var item = obj as FeatureDescription;
            return Equals(item);
        }

        public virtual bool Equals(FeatureDescription other)
        {
            if (Package == null && other.Package != null || Package != null && other.Package == null)
            {
                return false;
            }

            bool result = true;
            result = result && Feature.Equals(other.Feature);
            // Versions match when both are null, empty or whitespace, or when the strings are
            // equal. So " " and "" count as the same version.
            result = result && ((String.IsNullOrWhiteSpace(FeatureVersion)) && String.IsNullOrWhiteSpace(other.FeatureVersion) || FeatureVersion == other.FeatureVersion);
            result = result && Vendor.Equals(other.Vendor);
            result = result && IsPackage == other.IsPackage;
            if (result && Package != null && other.Package != null)
            {
                // Recurses up the package chain, so two features are equal only if their packages
                // are equal too.
                result = result && Package.Equals(other.Package);
            }

            return result;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // FNV-style hash over Feature, FeatureVersion and Vendor, where a null or empty
                // string contributes 0. IsPackage and Package are left out, so records that differ
                // only there share a hash and Equals tells them apart.
                return (int)((((2166136261 * 16777619) ^ (String.IsNullOrEmpty(Feature) ? 0 : (uint)Feature.GetHashCode())) * 16777619 ^ (String.IsNullOrEmpty(FeatureVersion) ? 0 : (uint)FeatureVersion.GetHashCode())) * 16777619 ^ (String.IsNullOrEmpty(Vendor) ? 0 : (uint)Vendor.GetHashCode()));
            }
        }
    }
}
