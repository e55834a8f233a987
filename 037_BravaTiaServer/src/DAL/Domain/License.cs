/*
 * Models a license feature on a license server, along with two comparers: one orders by nullable
 * sort order and one matches licenses by name. Several string properties apply Truncate in their
 * getters, so the backing fields keep whatever was assigned while readers see the capped value.
 * SetUnmanagedLicenseObsolete ends a license's validity and passes the same session to the
 * procurement and license repositories to update related rows. ToLicenseHeader projects the
 * license into a lighter header object.
 */
using System;
using System.Collections.Generic;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// Orders nullable sort orders with null counted as 100, so a license without a sort order
    /// falls after those with smaller values. For example, null versus 5 gives 100 - 5 = 95, which
    /// places 5 first. Two nulls compare as 0.
    /// </summary>
    public class LicenseSortComparer : IComparer<int?>
    {
        public int Compare(int? sortOrderA, int? sortOrderB)
        {
            if (sortOrderA == null)
                sortOrderA = 100;

            if (sortOrderB == null)
                sortOrderB = 100;

            return sortOrderA.Value - sortOrderB.Value;
        }
    }

    /// <summary>
    /// Treats two licenses as equal when their Name getters match ordinally, so equality uses the
    /// capped name, not the raw field. The hash comes from the same Name value, which keeps Equals
    /// and GetHashCode consistent.
    /// </summary>
    public class LicenseNameEqualityComparer: IEqualityComparer<License>
    {
        public bool Equals(License x, License y)
        {
            return x.Name.Equals(y.Name, StringComparison.Ordinal);
        }

        public int GetHashCode(License lic)
        {
            return lic.Name.GetHashCode();
        }
    }

    public class License
    {
        public virtual int ID { get; set; }
        public const string ALL_VERSIONS = "AllVersions";
        private string _vendor;
        private string _name;
        private string _additionalKey;
        private string _version;
        private string _hostIDs;
        private string _vendorString;

        public virtual string Vendor
        {
            get { return _vendor.Truncate(100); }
            set { _vendor = value; }
        }

        public virtual string Name
        {
            get { return _name.Truncate(100); }
            set { _name = value; }
        }
        public virtual int Quantity { get; set; }
        public virtual DateTime DateFromUTC { get; set; }
        public virtual DateTime? DateToUTC { get; set; }
        public virtual int? PackageID { get; set; }
        public virtual char ShowInStatistics { get; set; }
        public virtual char JALDERENLicensed { get; set; }
        public virtual LicenseServer ParentServer { get; set; }
        public virtual LicenseTypes LicenseType { get; set; }
        public virtual string AdditionalKey
        {
            get { return _additionalKey.Truncate(250); }
            set { _additionalKey = value; }
        }

        public virtual string Version
        {
            get { return _version.Truncate(139); }
            set { _version = value; }
        }

        public virtual string HostIDs
        {
            get { return _hostIDs.Truncate(500); }
            set { _hostIDs = value; }
        }

        public virtual string VendorString
        {
            get { return _vendorString.Truncate(1000); }
            set { _vendorString = value; }
        }

        public virtual int? SortOrder { get; set; }
        public virtual int? BaseQuantity { get; set; }
        public virtual FLEXlmDupGroup? DupGroup { get; set; }
        public virtual CheckoutPolicySource? DupGroupSource { get; set; }

        public virtual char? IsTokenBased { get; set; }

        public virtual int? NumOfTokens { get; set; }

        public virtual char RequiresActiveAgent { get; set; }
        public virtual LicenseCreationSource CreationSource { get; set; }
        public virtual FeatureDescription DescriptionObj { get; set; }
        
        public virtual IList<LicenseInUseHS> UsedLicenses { get; set; }

        public virtual IList<LicenseProcurement> Procurements { get; set; }

        /// <summary>
        /// New licenses default to JALDERENLicensed '1' and RequiresActiveAgent '0'.
        /// ShowInStatistics is left as the default char '\0'.
        /// </summary>
        public License()
        {
            JALDERENLicensed = '1';
            RequiresActiveAgent = '0';
        }

        /// <summary>
        /// The ID part is built outside the try, so it is always returned. If reading Name, Version
        /// or ParentServer throws, the text built so far is returned instead of the exception.
        /// </summary>
        public override string ToString()
        {
            var result = string.Format("Feature ID:{0} ", ID);
            try
            {
                result += string.Format("Name:{0} ", Name);
                result += string.Format("Version:{0} ", Version);
                result += string.Format("Parent Server:[{0}]", ParentServer);
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// DateToUTC is assigned before the repository calls, which receive this instance.
        /// Procurements and quantities are then marked obsolete, and open unmanaged usage for this
        /// ID is closed, all through the caller's session.
        /// </summary>
        protected internal virtual void SetUnmanagedLicenseObsolete(NHibernate.ISession session, DateTime obsoletionDate, LicenseObsoleteReason reason)
        {
            DateToUTC = obsoletionDate;

            var customer = SessionProducer.CustomerOfSession(session);

            var licenseRepository = new LicenseRepository(customer);
            var procurementRepository = new LicenseProcurementRepository(customer);

            procurementRepository.SetObsoleteProcurements(this, session);
            licenseRepository.SetObsoleteLicenseQuantities(this, session);

            licenseRepository.CloseUnmanagedUsageWhenLicenseObsoletes(session, ID);
        }

        /// <summary>
        /// ParentServer is dereferenced for its ID, description and LM type, so it must be loaded
        /// and non-null before this is called.
        /// </summary>
        public virtual LicenseHeader ToLicenseHeader()
        {
            return new LicenseHeader
            {
                ID = ID,
                DupGroup = DupGroup,
                Name = Name,
                ParentServerHeader = new ParentServerHeader
                {
                    ID = ParentServer.ID,
                    ParentServerDescription = ParentServer.Description,
                    ParentServerLmType = ParentServer.LmType
                },
                Vendor = Vendor,
                Version = Version
            };
        }
    }
}
