/*
 * Maps LicenseProcurement to its table. Each row holds the terms of one license grant: policy,
 * issue, start and expiry dates, quantity, signatures, serial number, borrow and overdraft
 * settings, plus free-text vendor, asset, distribution and user info. Each row belongs to a
 * License through LICENSE_ID, which is the other side of License.Procurements.
 */
using FluentNHibernate.Mapping;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Properties;

namespace BravaTia.Server.DAL.Mappings
{
    public class LicenseProcurementMap : ClassMap<LicenseProcurement>
    {
        public LicenseProcurementMap()
        {
            Table(Tables.JALDEREN_LICENSE_PROCUREMENT);
            LazyLoad();
            Id(x => x.ID).GeneratedBy.Native("GEN_LICENSE_PROCUREMENT_ID");
            Map(x => x.Policy, "POLICY");
            Map(x => x.Issued, "ISSUED");
            Map(x => x.StartDate, "START_DATE");
            Map(x => x.ExpirationDate, "EXPIRATION_DATE");
            Map(x => x.Quantity, "QUANTITY");
            Map(x => x.VendorInfo, "VENDOR_INFO");
            Map(x => x.Notice, "NOTICE");
            Map(x => x.DateFromUTC, "DATE_FROM_UTC");
            Map(x => x.DateToUTC, "DATE_TO_UTC");
            Map(x => x.Sign, "SIGN");
            Map(x => x.Sign2, "SIGN2");
            Map(x => x.Issuer, "ISSUER");
            Map(x => x.SN, "SN");
            Map(x => x.Borrow, "BORROW");
            Map(x => x.Overdraft, "OVERDRAFT");
            Map(x => x.AssetInfo, "ASSET_INFO");
            Map(x => x.DistInfo, "DIST_INFO");
            Map(x => x.UserInfo, "USER_INFO");
            // ProcurementStatus decides how the STATUS column is read and written.
            Map(x => x.Status, "STATUS")
                .CustomType<ProcurementStatus>();
            // Component details can be long, so they are stored as a StringClob in an
            // nvarchar(max) column.
            Map(x => x.ComponentsInfo).Column("COMPONENTS_INFO").CustomType("StringClob").CustomSqlType("nvarchar(max)");
            // Fetch.Join loads the license in the same select when a procurement is fetched
            // directly. Laziness.Proxy lets other query paths leave it as an uninitialised proxy.
            // A missing license row throws.
            References(x => x.ParentLicense, "LICENSE_ID")
                .Fetch.Join().NotFound.Exception().Cascade.None().LazyLoad(Laziness.Proxy);
        }
    }
}
