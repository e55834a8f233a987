/*
 * Maps the License inventory entity, one row per licensed feature, to its table. The row holds the
 * vendor, quantities, validity dates, checkout-policy data and token settings. Each license joins
 * in its parent server and its feature lookup row eagerly. It can lazily reach the open usages and
 * the procurement records that point at it. The constructor also imports three response types into
 * NHibernate's query namespace.
 */
using System;
using FluentNHibernate.Mapping;
using BravaTia.Shared.Public.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;
using BravaTia.Server.VO;

namespace BravaTia.Server.DAL.Mappings
{
    public class LicenseMap : ClassMap<License>
    {
        public LicenseMap()
        {
            // With these imports, HQL queries can name these response types without their
            // namespace, for example in select new projections that build them from License rows.
            ImportType<ProductResponse>();
            ImportType<VendorResponse>();
            ImportType<LicenseUsageResponse>();
            
            Table(Tables.JALDEREN_LICENSE_INVENTORY);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_ID");
            Map(x => x.Vendor, "VENDOR");
            Map(x => x.Name, "NAME");
            Map(x => x.Quantity, "QUANTITY");
            Map(x => x.DateFromUTC, "DATE_FROM_UTC");
            Map(x => x.DateToUTC, "DATE_TO_UTC");
            Map(x => x.PackageID, "PACKAGE_ID").Nullable();
            Map(x => x.ShowInStatistics, "SHOW_IN_STATISTICS");
            Map(x => x.JALDERENLicensed, "JALDEREN_LICENSED");
            Map(x => x.LicenseType, "LICENSE_TYPE");
            Map(x => x.Version, "VERSION");
            Map(x => x.AdditionalKey, "ADDITIONAL_KEY");
            Map(x => x.HostIDs, "HOST_IDS");
            Map(x => x.VendorString, "VENDOR_STRING");
            Map(x => x.SortOrder, "SORT_ORDER");
            // The value is stored through the FLEXlmDupGroup custom type and may be null.
            // DupGroupSource below records, through CheckoutPolicySource, where that group came
            // from.
            Map(x => x.DupGroup, "DUP_GROUP")
                .CustomType<FLEXlmDupGroup>()
                .Nullable();
            Map(x => x.DupGroupSource, "DUP_GROUP_SOURCE")
                .CustomType<CheckoutPolicySource>()
                .Nullable();
            Map(x => x.BaseQuantity, "BASE_QUANTITY");
            // The CreationSource enum goes through the LicenseCreationSource custom type, so the
            // SOURCE column holds whatever form that type writes.
            Map(x => x.CreationSource, "SOURCE")
                .CustomType<LicenseCreationSource>();
            Map(x => x.IsTokenBased, "IS_TOKEN_BASED");
            Map(x => x.NumOfTokens, "NUM_OF_TOKENS");
            Map(x => x.RequiresActiveAgent, "REQUIRES_ACTIVE_AGENT");
            
            // This reference is not marked Not.Nullable, so a license may exist without a server.
            // If LICENSE_SERVER_ID is set but its row is missing, loading throws.
            References(x => x.ParentServer, "LICENSE_SERVER_ID")
                .Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.False);
             
            // The feature lookup row is joined in eagerly too. A dangling FEATURE_LUT_ID throws
            // when the license is loaded.
            References(x => x.DescriptionObj, "FEATURE_LUT_ID")
                .Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.False);
            // The SQL filter keeps only usages where both END_TIME_UTC and END_TIME_CANDIDATE are
            // null. A usage with either column set drops out of this bag, even though its
            // LICENSE_ID still points here. Inverse with no cascade means usage rows must be saved
            // on their own.
            HasMany(x => x.UsedLicenses).AsBag().LazyLoad().KeyColumn("LICENSE_ID").Where("END_TIME_UTC IS NULL AND END_TIME_CANDIDATE IS NULL").Inverse();
            // Procurements carry no cascade, so each LicenseProcurement is saved and deleted by
            // itself.
            HasMany(x => x.Procurements).AsBag().LazyLoad().KeyColumn("LICENSE_ID").Inverse();
        }
    }
}
